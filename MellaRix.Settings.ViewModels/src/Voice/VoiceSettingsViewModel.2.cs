/*
 * Backs the voice-input settings page. It holds the current voice options and turns each user
 * change into a small nested "voice" patch sent through the settings client. It then reloads the
 * returned snapshot through LoadFrom, so the view shows what the client stored. The newline,
 * smart-text and global-voice options roll back a failed write by setting the previous value again
 * while suppressPatch is raised, which updates fields and notifications without writing or
 * tracking. The microphone picker rebuilds its list from the client and opens, switches and closes
 * a meter session around selection changes. Shortcut bindings are migrated from legacy mode
 * strings on load and checked against an attached keyboard view model's enabled IME shortcuts,
 * while a switch to temporary global voice mode waits for a confirmation call before it is
 * persisted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MellaRix.Settings.ViewModels.Base;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.Keyboard;
using MellaRix.Settings.ViewModels.Track;

namespace MellaRix.Settings.ViewModels.Voice
{
    /// <summary>
    /// Instance state lives in plain fields with no locking; setters, commands and LoadFrom all
    /// read and write them directly.
    /// </summary>
    public sealed class VoiceSettingsViewModel : ObservableObject, IMicrophonePickerHost
    {
        /// <summary>
        /// Values written to punctuationPostProcessMode; PunctuationModeDisplayText shows the
        /// keep-all label for any value that is not one of the other two.
        /// </summary>
        public const string ModeKeepAll = "keep_all";
        public const string ModeRemoveTrailing = "remove_trailing";
        public const string ModeSpaceReplace = "space_replace";

        /// <summary>
        /// Legacy shortcut mode strings read from voiceShortcutMode and voiceLongPressShortcutMode;
        /// LegacyToBinding turns each into a modifier and key pair, and none or any other string
        /// into 0 and 0.
        /// </summary>
        public const string ShortcutRightAlt = "right_alt";
        public const string ShortcutRightAltSpace = "right_alt_space";
        public const string ShortcutLeftCtrlWin = "left_ctrl_win";
        public const string ShortcutNone = "none";
        /// <summary>
        /// Values of globalVoiceMode; the GlobalVoiceSelection getter reads every string other than
        /// temporary as continuous.
        /// </summary>
        public const string GlobalVoiceModeContinuous = "continuous";
        public const string GlobalVoiceModeTemporary = "temporary";

        private readonly ISettingsClient client;
        private readonly Action<string, Exception> errorSink;
        private readonly Action<string, string> trackAction;
        private readonly Func<string> entrySourceProvider;
        /// <summary>
        /// Raised while LoadFrom applies a snapshot and while a failed change is rolled back. While
        /// it is set, the punctuation, spacing, smart-text, global-voice and shortcut setters
        /// update fields and notifications but send no patch and report no tracking event.
        /// SendPatch also reports success without calling the client.
        /// </summary>
        private bool suppressPatch;
        private bool spaceBetweenZhAndNum;
        private bool smartTextEnabled;
        private bool globalVoiceShortcutEnabled;
        /// <summary>
        /// Selection that was active before a pending switch to Temporary, used to restore or
        /// report it once the confirmation is answered; reset to Off after each answer.
        /// </summary>
        private GlobalVoiceSelection globalVoiceModeConfirmPrevious = GlobalVoiceSelection.Off;
        /// <summary>
        /// Nothing sets this back to false and LoadFrom ORs it with the stored flag, so the restart
        /// tip is requested at most once per instance.
        /// </summary>
        private bool smartTextRestartTipShown;
        private bool isPunctuationPickerOpen;
        private bool isSpaceAtNewlinePickerOpen;
        private bool isSpacePickerOpen;
        private bool isGlobalVoicePickerOpen;
        private MicrophoneItemViewModel selectedMicrophone;
        /// <summary>
        /// Raised while RefreshMicrophones rebuilds the list, so the selection it restores is not
        /// written back to the client, tracked or treated as a meter switch by the setter.
        /// </summary>
        private bool suppressMicrophonePatch;
        private bool isMicrophonePickerOpen;
        private readonly MicMeterSession micMeter;
        /// <summary>
        /// Defaults to 0, which with the default modifier 2049 is the same pair LegacyToBinding
        /// produces for right_alt.
        /// </summary>
        private int voiceLongPressShortcutKey;
        /// <summary>
        /// Whether either voice shortcut matches an enabled IME shortcut; written into each
        /// ApplyPatchAndReload patch and recomputed by UpdateShortcutConflictState.
        /// </summary>
        private bool hasShortcutConflict;
        /// <summary>
        /// Set by the Request method and cleared by the matching Consume method, so a request is
        /// handed out once even to a reader that checks after the event has fired.
        /// </summary>
        private bool smartTextHighlightPending;
        private bool globalVoiceHighlightPending;
        /// <summary>
        /// Raised by UpdateLongPressShortcut and UpdateHandsFreeShortcut while they set the
        /// shortcut fields; SendShortcutPatch does nothing while it or suppressPatch is set.
        /// </summary>
        private bool _suppressShortcutPatch;
        /// <summary>
        /// Optional source of enabled IME shortcuts for conflict checks, attached by
        /// SetKeyboardReference; with none attached, no shortcut counts as conflicting.
        /// </summary>
        private KeyboardSettingsViewModel keyboardVm;

        private string punctuationMode = ModeKeepAll;
        /// <summary>
        /// 1 selects the blank-line option; the derived properties treat every other value, such as
        /// the 2 set by SelectSpaceAtNewlineNoBlankCommand, as no blank line.
        /// </summary>
        private int spaceAtNewline = 1;
        private string globalVoiceMode = GlobalVoiceModeContinuous;
        private string lastError = string.Empty;

        /// <summary>
        /// Id last chosen or reported for the microphone, kept apart from SelectedMicrophone so
        /// RefreshMicrophones can find the matching item in a rebuilt list.
        /// </summary>
        private string selectedMicrophoneId = string.Empty;

        /// <summary>
        /// 2049 is EXT_RALT (0x0800 = 2048) OR MOD_ALT (1); with key 32 this equals the binding
        /// LegacyToBinding gives right_alt_space.
        /// </summary>
        private int voiceShortcutModifier = 2049;
        private int voiceShortcutKey = 32; // VK_SPACE
        private int voiceLongPressShortcutModifier = 2049;

        /// <summary>
        /// Low modifier bits with the Win32 RegisterHotKey values; they are ORed with the
        /// side-specific bits below, which start at 0x0100 so the two sets never overlap.
        /// </summary>
        private const int MOD_ALT = 1;
        private const int MOD_CONTROL = 2;
        private const int MOD_SHIFT = 4;
        private const int MOD_WIN = 8;

        /// <summary>
        /// One bit per side-specific key, combined with the MOD_ bit of the same key in
        /// LegacyToBinding.
        /// </summary>
        private const int EXT_LCONTROL = 0x0100;
        private const int EXT_LALT = 0x0400;
        private const int EXT_RALT = 0x0800;
        private const int EXT_LWIN = 0x4000;
        private const int EXT_RWIN = 0x8000;

        public VoiceSettingsViewModel(
            ISettingsClient client,
            Action<string, Exception> errorSink = null,
            Action<string, string> trackAction = null,
            Func<string> entrySourceProvider = null)
        {
            // Only the client is required. errorSink and entrySourceProvider are invoked through
            // ?., while trackAction is passed on to the tracker helpers as is.
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.errorSink = errorSink;
            this.trackAction = trackAction;
            this.entrySourceProvider = entrySourceProvider;
            // The callbacks read SelectedMicrophone and the picker flag each time the session
            // invokes them, so the session sees current values rather than the ones at
            // construction.
            micMeter = new MicMeterSession(
                client,
                errorSink,
                () => SelectedMicrophone,
                () => isMicrophonePickerOpen);

            // Each Select command sets the option through its property, so that setter's patch,
            // tracking and rollback run, and then closes the picker it belongs to.
            SelectKeepAllCommand = new RelayCommand(() =>
            {
                PunctuationMode = ModeKeepAll;
                IsPunctuationPickerOpen = false;
            });
            SelectRemoveTrailingCommand = new RelayCommand(() =>
            {
                PunctuationMode = ModeRemoveTrailing;
                IsPunctuationPickerOpen = false;
            });
            SelectSpaceReplaceCommand = new RelayCommand(() =>
            {
                PunctuationMode = ModeSpaceReplace;
                IsPunctuationPickerOpen = false;
            });

            SelectNoSpaceCommand = new RelayCommand(() =>
            {
                SpaceBetweenZhAndNum = false;
                IsSpacePickerOpen = false;
            });
            SelectWithSpaceCommand = new RelayCommand(() =>
            {
                SpaceBetweenZhAndNum = true;
                IsSpacePickerOpen = false;
            });

            SelectSpaceAtNewlineBlankCommand = new RelayCommand(() =>
            {
                SpaceAtNewline = 1;
                IsSpaceAtNewlinePickerOpen = false;
            });
            SelectSpaceAtNewlineNoBlankCommand = new RelayCommand(() =>
            {
                SpaceAtNewline = 2;
                IsSpaceAtNewlinePickerOpen = false;
            });

            SelectGlobalVoiceOffCommand = new RelayCommand(() =>
            {
                GlobalVoiceSelection = GlobalVoiceSelection.Off;
                IsGlobalVoicePickerOpen = false;
            });
            SelectGlobalVoiceContinuousCommand = new RelayCommand(() =>
            {
                GlobalVoiceSelection = GlobalVoiceSelection.Continuous;
                IsGlobalVoicePickerOpen = false;
            });
            SelectGlobalVoiceTemporaryCommand = new RelayCommand(() =>
            {
                GlobalVoiceSelection = GlobalVoiceSelection.Temporary;
                IsGlobalVoicePickerOpen = false;
            });

            // The Open commands toggle their picker, so invoking one while it is open closes it.
            OpenPunctuationPickerCommand = new RelayCommand(() => IsPunctuationPickerOpen = !IsPunctuationPickerOpen);
            OpenSpaceAtNewlinePickerCommand = new RelayCommand(() => IsSpaceAtNewlinePickerOpen = !IsSpaceAtNewlinePickerOpen);
            OpenSpacePickerCommand = new RelayCommand(() => IsSpacePickerOpen = !IsSpacePickerOpen);
            OpenGlobalVoicePickerCommand = new RelayCommand(() => IsGlobalVoicePickerOpen = !IsGlobalVoicePickerOpen);

            // Refreshes first so the meter opens on the selection from the new list; if the picker
            // is already open, setting true changes nothing and the meter is not reopened.
            OpenMicrophonePickerCommand = new RelayCommand(() =>
            {
                RefreshMicrophones();
                IsMicrophonePickerOpen = true;
            });
            // Created after the commands, which only touch it when executed.
            Microphones = new ObservableCollection<MicrophoneItemViewModel>();
        }

        public ObservableCollection<MicrophoneItemViewModel> Microphones { get; }
        public ICommand OpenMicrophonePickerCommand { get; }

        public bool IsMicrophonePickerOpen
        {
            get => isMicrophonePickerOpen;
            set
            {
                // Only a real change opens or closes the meter, so setting the same value twice
                // does not restart it.
                if (!SetProperty(ref isMicrophonePickerOpen, value))
                {
                    return;
                }
                if (value)
                {
                    // An empty id is passed when nothing is selected.
                    micMeter.Open(SelectedMicrophone == null ? string.Empty : SelectedMicrophone.Id);
                }
                else
                {
                    // Closing the panel ends the meter session.
                    foreach (var microphone in Microphones)
                    {
                        // Every item's level is cleared so a reopened picker starts from zero
                        // instead of the last reading.
                        microphone.Amplitude = 0;
                    }
                    micMeter.Close();
                }
            }
        }

        public ISettingsClient Client => client;

        public MicrophoneItemViewModel SelectedMicrophone
        {
            get => selectedMicrophone;
            set
            {
                var previous = selectedMicrophone;
                // An equal value causes no meter switch, patch or tracking.
                if (Equals(previous, value))
                {
                    return;
                }
                // During a list rebuild a null selection is stored directly, skipping the level
                // resets and meter calls.
                if (suppressMicrophonePatch && value == null)
                {
                    SetProperty(ref selectedMicrophone, value);
                    return;
                }
                // Only a user-driven change while the picker is open counts as a meter switch.
                // BeginSwitch runs before the old item is cleared and CommitSwitch runs after the
                // new one is stored, with an empty id when the new one is null.
                var switchInPicker = isMicrophonePickerOpen && !suppressMicrophonePatch;
                if (switchInPicker)
                {
                    micMeter.BeginSwitch();
                }
                // Both the old and the new level start at zero so the new device does not show the
                // previous one's reading.
                if (previous != null)
                {
                    previous.Amplitude = 0;
                }
                if (value != null)
                {
                    value.Amplitude = 0;
                }
                SetProperty(ref selectedMicrophone, value);
                if (!suppressMicrophonePatch && value != null)
                {
                    // The old id is captured for tracking. SendPatch then reloads the client's
                    // snapshot, and LoadFrom replaces selectedMicrophoneId with the stored value
                    // when one is present.
                    var previousId = selectedMicrophoneId;
                    selectedMicrophoneId = value.Id;
                    SendPatch("selectedMicrophoneId", value.Id);
                    // Tracking needs a different id: choosing a new item object that carries the
                    // same id sends the patch but reports nothing.
                    if (!string.Equals(previousId, value.Id, StringComparison.Ordinal))
                    {
                        SettingSwitchTracker.Report(
                            trackAction,
                            "voice_input",
                            "microphone_device",
                            string.Empty,
                            previousId,
                            value.Id);
                    }
                }
                if (switchInPicker)
                {
                    micMeter.CommitSwitch(value == null ? string.Empty : value.Id);
                }
            }
        }

        public ICommand SelectKeepAllCommand { get; }
        public ICommand SelectRemoveTrailingCommand { get; }
        public ICommand SelectSpaceReplaceCommand { get; }

        public ICommand SelectNoSpaceCommand { get; }
        public ICommand SelectWithSpaceCommand { get; }

        public ICommand SelectSpaceAtNewlineBlankCommand { get; }
        public ICommand SelectSpaceAtNewlineNoBlankCommand { get; }

        public ICommand SelectGlobalVoiceOffCommand { get; }
        public ICommand SelectGlobalVoiceContinuousCommand { get; }
        public ICommand SelectGlobalVoiceTemporaryCommand { get; }

        public ICommand OpenPunctuationPickerCommand { get; }
        public ICommand OpenSpaceAtNewlinePickerCommand { get; }
        public ICommand OpenSpacePickerCommand { get; }
        public ICommand OpenGlobalVoicePickerCommand { get; }

        public bool IsPunctuationPickerOpen
        {
            get => isPunctuationPickerOpen;
            set => SetProperty(ref isPunctuationPickerOpen, value);
        }

        public bool IsSpaceAtNewlinePickerOpen
        {
            get => isSpaceAtNewlinePickerOpen;
            set => SetProperty(ref isSpaceAtNewlinePickerOpen, value);
        }

        public bool IsSpacePickerOpen
        {
            get => isSpacePickerOpen;
            set => SetProperty(ref isSpacePickerOpen, value);
        }

        public bool IsGlobalVoicePickerOpen
        {
            get => isGlobalVoicePickerOpen;
            set => SetProperty(ref isGlobalVoicePickerOpen, value);
        }

        /// <summary>
        /// Cleared on each successful client call and set to a user message on failure; the private
        /// setter keeps changes inside this class.
        /// </summary>
        public string LastError
        {
            get => lastError;
            private set => SetProperty(ref lastError, value);
        }

        public string PunctuationMode
        {
            get => punctuationMode;
            set
            {
                var previous = punctuationMode;
                // IsKeepAllSelected, its two siblings and the display text are derived from
                // punctuationMode, so all four are notified on every change.
                if (SetProperty(ref punctuationMode, value))
                {
                    OnPropertyChanged(nameof(IsKeepAllSelected));
                    OnPropertyChanged(nameof(IsRemoveTrailingSelected));
                    OnPropertyChanged(nameof(IsSpaceReplaceSelected));
                    OnPropertyChanged(nameof(PunctuationModeDisplayText));
                    // Outside LoadFrom this writes the change and reloads the snapshot, so a value
                    // the client stores differently replaces the one just set; inside LoadFrom
                    // SendPatch returns at once.
                    SendPatch("punctuationPostProcessMode", value);
                    // Skipped under suppressPatch, so loading a snapshot never reports a switch.
                    if (!suppressPatch)
                    {
                        SettingSwitchTracker.Report(
                            trackAction,
                            "voice_input",
                            "punctuation_display",
                            string.Empty,
                            previous,
                            value);
                    }
                }
            }
        }

        public bool IsKeepAllSelected => punctuationMode == ModeKeepAll;
        public bool IsRemoveTrailingSelected => punctuationMode == ModeRemoveTrailing;
        public bool IsSpaceReplaceSelected => punctuationMode == ModeSpaceReplace;

        public string PunctuationModeDisplayText
        {
            get
            {
                // The two named modes get their own labels; every other value falls to the
                // keep-all label.
                switch (punctuationMode)
                {
                    case ModeSpaceReplace:
                        return "空格代替标点";
                    case ModeRemoveTrailing:
                        return "句末不加标点";
                    default:
                        return "保留所有标点";
                }
            }
        }

        public bool SpaceBetweenZhAndNum
        {
            get => spaceBetweenZhAndNum;
            set
            {
                if (SetProperty(ref spaceBetweenZhAndNum, value))
                {
                    OnPropertyChanged(nameof(IsNoSpaceSelected));
                    OnPropertyChanged(nameof(IsWithSpaceSelected));
                    OnPropertyChanged(nameof(SpaceBetweenZhAndNumDisplayText));
                    SendPatch("enableSpaceBetweenZhAndNum", value);
                    // Runs only after a real change, so the old state is always the opposite of
                    // value; turning spacing on reports 0 then 1.
                    if (!suppressPatch)
                    {
                        SettingSwitchTracker.Report(
                            trackAction,
                            "voice_input",
                            "num_en_display",
                            string.Empty,
                            value ? "0" : "1",
                            value ? "1" : "0");
                    }
                }
            }
        }

        public bool IsNoSpaceSelected => !spaceBetweenZhAndNum;
        public bool IsWithSpaceSelected => spaceBetweenZhAndNum;

        public string SpaceBetweenZhAndNumDisplayText => spaceBetweenZhAndNum ? "前后加空格" : "前后无空格";

        public int SpaceAtNewline
        {
            get => spaceAtNewline;
            set
            {
                // Kept so a failed write can be undone below.
                var previous = spaceAtNewline;
                if (!SetProperty(ref spaceAtNewline, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(IsSpaceAtNewlineBlankSelected));
                OnPropertyChanged(nameof(IsSpaceAtNewlineNoBlankSelected));
                OnPropertyChanged(nameof(SpaceAtNewlineDisplayText));

                // SendPatch returns true under suppressPatch, which ends both the load path and
                // the nested rollback call here without another write.
                if (SendPatch("spaceAtNewline", value))
                {
                    return;
                }

                // On failure the old value is set again with suppressPatch raised, so the setter
                // re-notifies the derived properties but sends nothing. Choosing 2 from 1 and
                // failing leaves 1 shown with LastError set.
                suppressPatch = true;
                try
                {
                    SpaceAtNewline = previous;
                }
                finally
                {
                    suppressPatch = false;
                }
            }
        }

        /// <summary>
        /// The two flags are exact complements, so exactly one of the two picker items is selected.
        /// </summary>
        public bool IsSpaceAtNewlineBlankSelected => spaceAtNewline == 1;
        public bool IsSpaceAtNewlineNoBlankSelected => spaceAtNewline != 1;

        public string SpaceAtNewlineDisplayText => spaceAtNewline == 1 ? "分段后空行" : "分段不空行";

        public bool SmartTextEnabled
        {
            get => smartTextEnabled;
            set
            {
                var previous = smartTextEnabled;
                if (!SetProperty(ref smartTextEnabled, value))
                {
                    return;
                }

                // Turning smart text off closes the space-at-newline picker, also when the change
                // comes from a snapshot or a rollback.
                if (!value)
                {
                    IsSpaceAtNewlinePickerOpen = false;
                }

                // Loads and rollbacks stop here, after the field and picker state are updated.
                if (suppressPatch)
                {
                    return;
                }

                // smartTextUserOperated is sent as true with every user change to the switch.
                var voicePatch = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["smartTextEnabled"] = value,
                    ["smartTextUserOperated"] = true
                };

                var patch = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["voice"] = voicePatch
                };

                // ApplyPatchAndReload also adds the current shortcut conflict flag to this patch
                // and reloads the returned snapshot before returning.
                if (ApplyPatchAndReload(patch))
                {
                    SettingSwitchTracker.Report(
                        trackAction,
                        "voice_input",
                        "smart_text",
                        string.Empty,
                        previous ? "1" : "0",
                        value ? "1" : "0",
                        entrySourceProvider?.Invoke());

                    // The restart tip is requested only when turning on, only if it has not been
                    // shown yet, and only when the detector reports that an older version was
                    // loaded. It is marked shown before the event is raised.
                    if (value && !smartTextRestartTipShown && OldVersionLoadedDetector.HasLoadedOldVersion())
                    {
                        MarkSmartTextRestartTipShown();
                        SmartTextRestartTipRequested?.Invoke(this, EventArgs.Empty);
                    }
                    return;
                }

                // The previous value is set under suppressPatch, which sends nothing and, when
                // restoring false, closes the newline picker again.
                suppressPatch = true;
                try
                {
                    SmartTextEnabled = previous;
                }
                finally
                {
                    suppressPatch = false;
                }
            }
        }

        public GlobalVoiceSelection GlobalVoiceSelection
        {
            get
            {
                // With the shortcut disabled the result is Off whatever globalVoiceMode holds, so
                // the mode survives a trip through Off.
                if (!globalVoiceShortcutEnabled)
                {
                    return GlobalVoiceSelection.Off;
                }

                return globalVoiceMode == GlobalVoiceModeTemporary
                    ? GlobalVoiceSelection.Temporary
                    : GlobalVoiceSelection.Continuous;
            }
            set
            {
                // Derived from the two fields rather than stored, so it reflects any snapshot
                // loaded since the last change.
                var previous = GlobalVoiceSelection;
                if (previous == value)
                {
                    return;
                }

                // Rollback path: only the fields and notifications change, with no confirmation or
                // patch.
                if (suppressPatch)
                {
                    SetGlobalVoiceSelectionFields(value, notify: true);
                    return;
                }

                // Entering Temporary is held back. The fields show Temporary at once, the prior
                // selection is remembered and GlobalVoiceModeConfirmRequested is raised. Nothing
                // is persisted until ApplyGlobalVoiceTemporarySelection,
                // StayInGlobalVoiceContinuousMode or RevertGlobalVoiceTemporarySelection is
                // called.
                if (value == GlobalVoiceSelection.Temporary && previous != GlobalVoiceSelection.Temporary)
                {
                    globalVoiceModeConfirmPrevious = previous;
                    SetGlobalVoiceSelectionFields(value, notify: true);
                    GlobalVoiceModeConfirmRequested?.Invoke(this, EventArgs.Empty);
                    return;
                }

                // Off and Continuous are persisted at once; ApplyGlobalVoiceSelectionPatch
                // restores previous if the write fails.
                SetGlobalVoiceSelectionFields(value, notify: true);
                ApplyGlobalVoiceSelectionPatch(value, previous);
            }
        }

        public string GlobalVoiceSelectionDisplayText
        {
            get
            {
                // Off and any value without its own case show the off label.
                switch (GlobalVoiceSelection)
                {
                    case GlobalVoiceSelection.Continuous:
                        return "持续模式";
                    case GlobalVoiceSelection.Temporary:
                        return "临时模式";
                    default:
                        return "关闭";
                }
            }
        }

        public bool IsGlobalVoiceOffSelected => GlobalVoiceSelection == GlobalVoiceSelection.Off;
        public bool IsGlobalVoiceContinuousSelected => GlobalVoiceSelection == GlobalVoiceSelection.Continuous;
        public bool IsGlobalVoiceTemporarySelected => GlobalVoiceSelection == GlobalVoiceSelection.Temporary;

        /// <summary>
        /// Raised only from the GlobalVoiceSelection setter when a user change enters Temporary;
        /// the pending state is resolved by one of the three confirmation methods.
        /// </summary>
        public event EventHandler GlobalVoiceModeConfirmRequested;

        /// <summary>
        /// Off when no confirmation is pending, and also when the pending switch started from Off.
        /// </summary>
        public GlobalVoiceSelection GlobalVoiceModeConfirmPrevious => globalVoiceModeConfirmPrevious;

        /// <summary>
        /// Only reports the popup display to tracking; no state changes.
        /// </summary>
        public void ReportGlobalVoiceModeConfirmShown()
        {
            SettingPopupTracker.ReportShow(trackAction, "retain_continuous_mode");
        }

        /// <summary>Cancel/close of the in-app temporary mode confirmation.</summary>
        public void StayInGlobalVoiceContinuousMode()
        {
            SettingPopupTracker.ReportClick(trackAction, "stay_continuous");
            // Beyond tracking, nothing happens once the selection has left Temporary, for example
            // after a snapshot reload.
            if (GlobalVoiceSelection != GlobalVoiceSelection.Temporary)
            {
                return;
            }

            // When the switch started from Off, staying means turning the shortcut on as
            // Continuous, which is persisted and tracked as a change from Off to Continuous.
            if (globalVoiceModeConfirmPrevious == GlobalVoiceSelection.Off)
            {
                SetGlobalVoiceSelectionFields(GlobalVoiceSelection.Continuous, notify: true);
                ApplyGlobalVoiceSelectionPatch(GlobalVoiceSelection.Continuous, GlobalVoiceSelection.Off);
                globalVoiceModeConfirmPrevious = GlobalVoiceSelection.Off;
                return;
            }

            // Here the earlier selection can only be Continuous, because the setter never
            // remembers Temporary and this branch excludes Off; it is restored locally without a
            // write.
            RevertGlobalVoiceTemporarySelection();
        }

        /// <summary>Confirm the in-app temporary mode switch.</summary>
        public void ApplyGlobalVoiceTemporarySelection()
        {
            SettingPopupTracker.ReportClick(trackAction, "still_switch");
            // Persists Temporary only if it is still selected, tracking the switch from the
            // remembered earlier selection.
            if (GlobalVoiceSelection == GlobalVoiceSelection.Temporary)
            {
                ApplyGlobalVoiceSelectionPatch(GlobalVoiceSelection.Temporary, globalVoiceModeConfirmPrevious);
            }

            // The pending marker is cleared whether or not a write happened.
            globalVoiceModeConfirmPrevious = GlobalVoiceSelection.Off;
        }

        public void RevertGlobalVoiceTemporarySelection()
        {
            // Only a pending Temporary is undone; otherwise nothing changes, not even the marker.
            if (GlobalVoiceSelection != GlobalVoiceSelection.Temporary)
            {
                return;
            }

            // No patch is sent here because the setter did not write the Temporary selection when
            // it showed it.
            suppressPatch = true;
            try
            {
                SetGlobalVoiceSelectionFields(globalVoiceModeConfirmPrevious, notify: true);
            }
            finally
            {
                suppressPatch = false;
            }

            globalVoiceModeConfirmPrevious = GlobalVoiceSelection.Off;
        }

        private void SetGlobalVoiceSelectionFields(GlobalVoiceSelection value, bool notify)
        {
            // Off only clears the enabled flag, so globalVoiceMode keeps its last value and a
            // later Continuous or Temporary overwrites it.
            switch (value)
            {
                case GlobalVoiceSelection.Off:
                    globalVoiceShortcutEnabled = false;
                    break;
                case GlobalVoiceSelection.Continuous:
                    globalVoiceShortcutEnabled = true;
                    globalVoiceMode = GlobalVoiceModeContinuous;
                    break;
                case GlobalVoiceSelection.Temporary:
                    globalVoiceShortcutEnabled = true;
                    globalVoiceMode = GlobalVoiceModeTemporary;
                    break;
            }

            // With notify set, every property derived from the two fields is refreshed.
            if (!notify)
            {
                return;
            }

            OnPropertyChanged(nameof(GlobalVoiceSelection));
            OnPropertyChanged(nameof(GlobalVoiceSelectionDisplayText));
            OnPropertyChanged(nameof(IsGlobalVoiceOffSelected));
            OnPropertyChanged(nameof(IsGlobalVoiceContinuousSelected));
            OnPropertyChanged(nameof(IsGlobalVoiceTemporarySelected));
        }

        private void ApplyGlobalVoiceSelectionPatch(GlobalVoiceSelection value, GlobalVoiceSelection previous)
        {
            // Off sends only enableGlobalVoiceShortcut false and no mode, so the stored mode stays
            // as it was.
            var enableGlobal = value != GlobalVoiceSelection.Off;
            var voicePatch = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["enableGlobalVoiceShortcut"] = enableGlobal,
                ["globalVoiceUserOperated"] = true
            };
            if (enableGlobal)
            {
                voicePatch["globalVoiceMode"] =
                    value == GlobalVoiceSelection.Temporary
                        ? GlobalVoiceModeTemporary
                        : GlobalVoiceModeContinuous;
            }

            var patch = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["voice"] = voicePatch
            };

            // On success the switch is tracked with states such as disabled and temporary_mode,
            // plus the optional entry source.
            if (ApplyPatchAndReload(patch))
            {
                SettingSwitchTracker.Report(
                    trackAction,
                    "voice_input",
                    "global_voice_switch",
                    string.Empty,
                    GlobalVoiceSelectionTrackState(previous),
                    GlobalVoiceSelectionTrackState(value),
                    entrySourceProvider?.Invoke());
                return;
            }

            // On failure the previous selection is restored through the setter under
            // suppressPatch, which takes its rollback branch.
            suppressPatch = true;
            try
            {
                GlobalVoiceSelection = previous;
            }
            finally
            {
                suppressPatch = false;
            }
        }

        private static string GlobalVoiceSelectionTrackState(GlobalVoiceSelection selection)
        {
            // Anything other than Continuous or Temporary reports disabled.
            switch (selection)
            {
                case GlobalVoiceSelection.Continuous:
                    return "continuous_mode";
                case GlobalVoiceSelection.Temporary:
                    return "temporary_mode";
                default:
                    return "disabled";
            }
        }

        public event EventHandler SmartTextHighlightRequested;
        public event EventHandler SmartTextRestartTipRequested;

        /// <summary>
        /// The pending flag is set before the event is raised, so a handler may call
        /// ConsumeSmartTextHighlight and get true.
        /// </summary>
        public void RequestSmartTextHighlight()
        {
            smartTextHighlightPending = true;
            SmartTextHighlightRequested?.Invoke(this, EventArgs.Empty);
        }

        private void MarkSmartTextRestartTipShown()
        {
            smartTextRestartTipShown = true;
            // Written with client.ApplyPatch directly: no reload through LoadFrom, no LastError
            // update and no conflict flag added.
            var voicePatch = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["smartTextRestartTipShown"] = true
            };
            var patch = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["voice"] = voicePatch
            };
            try
            {
                client.ApplyPatch(patch);
            }
            catch (Exception)
            {
                // Keep the popup one-shot for this process even if persistence fails.
            }
        }

        /// <summary>
        /// Returns true once per request; later calls return false until another
        /// RequestSmartTextHighlight.
        /// </summary>
        public bool ConsumeSmartTextHighlight()
        {
            if (!smartTextHighlightPending)
            {
                return false;
            }

            smartTextHighlightPending = false;
            return true;
        }

        public event EventHandler GlobalVoiceHighlightRequested;

        public void RequestGlobalVoiceHighlight()
        {
            globalVoiceHighlightPending = true;
            GlobalVoiceHighlightRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Same one-shot handshake as ConsumeSmartTextHighlight, for the global-voice highlight.
        /// </summary>
        public bool ConsumeGlobalVoiceHighlight()
        {
            if (!globalVoiceHighlightPending)
            {
                return false;
            }

            globalVoiceHighlightPending = false;
            return true;
        }

        public void LoadFrom(IDictionary<string, object> snapshot)
        {
            // Null input, or a missing or non-dictionary voice entry, leaves everything as is.
            // Most keys that are absent or of the wrong type keep the current value, but
            // enableGlobalVoiceShortcut and hasShortcutConflict fall back to false.
            if (snapshot == null)
            {
                return;
            }

            var voice = ReadDict(snapshot, "voice");
            if (voice == null)
            {
                return;
            }

            // A key stored as null reads as present with a null value, and a non-string value
            // reads as absent; in both cases the raw value is null.
            var lpMigrate = TryReadString(voice, "voiceLongPressShortcutMode", out var lpRaw);
            var shMigrate = TryReadString(voice, "voiceShortcutMode", out var shRaw);
            var lpMode = lpRaw ?? ShortcutRightAlt;
            var shMode = shRaw ?? ShortcutRightAltSpace;

            // Bindings start from the current fields, so a snapshot without voiceShortcut or
            // voiceLongPressShortcut keeps them, and a missing or unreadable sub-key keeps that
            // single value.
            var lpMod = voiceLongPressShortcutModifier;
            var lpKey = voiceLongPressShortcutKey;
            var shMod = voiceShortcutModifier;
            var shKey = voiceShortcutKey;

            if (TryGetObject(voice, "voiceShortcut", out var vs))
            {
                shMod = ReadInt(vs, "modifierFlags", shMod);
                shKey = ReadInt(vs, "keyCode", shKey);
            }
            if (TryGetObject(voice, "voiceLongPressShortcut", out var lps))
            {
                lpMod = ReadInt(lps, "modifierFlags", lpMod);
                lpKey = ReadInt(lps, "keyCode", lpKey);
            }

            // Legacy explicit non-"null" mode wins over the stored bindings.
            var explicitLp = lpMigrate && lpRaw != null && lpRaw != "null";
            var explicitSh = shMigrate && shRaw != null && shRaw != "null";
            // Example: voiceShortcutMode right_alt_space with a stored voiceShortcut of 16650 and
            // 0 loads as 2049 and 32, and the stored binding is then overwritten.
            if (explicitLp)
            {
                LegacyToBinding(lpMode, out lpMod, out lpKey);
            }
            if (explicitSh)
            {
                LegacyToBinding(shMode, out shMod, out shKey);
            }

            // Assignments go through the setters under suppressPatch, so derived properties are
            // notified but nothing is written back or tracked.
            suppressPatch = true;
            try
            {
                PunctuationMode = ReadString(voice, "punctuationPostProcessMode", punctuationMode);
                SpaceBetweenZhAndNum = ReadBool(voice, "enableSpaceBetweenZhAndNum", spaceBetweenZhAndNum);
                SpaceAtNewline = ReadInt(voice, "spaceAtNewline", spaceAtNewline);
                SmartTextEnabled = ReadBool(voice, "smartTextEnabled", smartTextEnabled);
                smartTextRestartTipShown = smartTextRestartTipShown || ReadBool(voice, "smartTextRestartTipShown", false);
                selectedMicrophoneId = ReadString(voice, "selectedMicrophoneId", selectedMicrophoneId);
                // The global-voice fields are set directly, bypassing the setter's confirmation
                // logic, and the five derived properties are notified by hand.
                globalVoiceShortcutEnabled = ReadBool(voice, "enableGlobalVoiceShortcut", false);
                globalVoiceMode = ReadString(voice, "globalVoiceMode", globalVoiceMode);
                OnPropertyChanged(nameof(GlobalVoiceSelection));
                OnPropertyChanged(nameof(GlobalVoiceSelectionDisplayText));
                OnPropertyChanged(nameof(IsGlobalVoiceOffSelected));
                OnPropertyChanged(nameof(IsGlobalVoiceContinuousSelected));
                OnPropertyChanged(nameof(IsGlobalVoiceTemporarySelected));
                // The shortcut setters only notify here, since SendShortcutPatch returns under
                // suppressPatch.
                VoiceLongPressShortcutModifier = lpMod;
                VoiceLongPressShortcutKey = lpKey;
                VoiceShortcutModifier = shMod;
                VoiceShortcutKey = shKey;
                // This stored flag is replaced by the recomputed value at the end of LoadFrom.
                hasShortcutConflict = ReadBool(voice, "hasShortcutConflict", false);
            }
            finally
            {
                suppressPatch = false;
            }

            // Runs only when at least one legacy mode was converted, after suppressPatch is
            // lowered.
            if (explicitLp || explicitSh)
            {
                ApplyMigrationBack(explicitLp, lpMod, lpKey, explicitSh, shMod, shKey);
            }
            // Recomputes the conflict from the attached keyboard view model without raising
            // notifications or writing the flag.
            UpdateShortcutConflictState(suppressNotification: true);
        }

        private static bool TryReadString(IDictionary<string, object> src, string key, out string value)
        {
            // Returns true when the key exists and holds a string or null, and false when it is
            // missing or holds another type; value is non-null only for a string.
            value = null;
            if (!src.TryGetValue(key, out var raw))
            {
                return false;
            }
            if (raw is null)
            {
                return true; // present, explicitly null
            }
            if (raw is string s)
            {
                value = s;
                return true;
            }
            return false;
        }

        private static void LegacyToBinding(string mode, out int modifierFlags, out int keyCode)
        {
            // Unknown strings and none both map to no modifiers and no key; right_alt and
            // left_ctrl_win yield key code 0 with modifiers only.
            switch (mode)
            {
                case ShortcutRightAlt:
                    // 0x0800 | 1 = 2049.
                    modifierFlags = EXT_RALT | MOD_ALT;
                    keyCode = 0;
                    break;
                case ShortcutRightAltSpace:
                    modifierFlags = EXT_RALT | MOD_ALT;
                    keyCode = 32; // VK_SPACE
                    break;
                case ShortcutLeftCtrlWin:
                    // 0x0100 | 0x4000 | 2 | 8 = 16650.
                    modifierFlags = EXT_LCONTROL | EXT_LWIN | MOD_CONTROL | MOD_WIN;
                    keyCode = 0;
                    break;
                case ShortcutNone:
                default:
                    modifierFlags = 0;
                    keyCode = 0;
                    break;
            }
        }

        // Writes migrated legacy modes back as explicit bindings. Uses client.ApplyPatch
        // directly rather than ApplyPatchAndReload, which would reload through LoadFrom.
        private void ApplyMigrationBack(bool lpMigrate, int lpMod, int lpKey, bool shMigrate, int shMod, int shKey)
        {
            // Only the migrated shortcuts are included. Each gets its binding and has its mode set
            // to the string null, so the next load no longer sees an explicit legacy mode.
            var voicePatch = new Dictionary<string, object>(StringComparer.Ordinal);
            if (lpMigrate)
            {
                voicePatch["voiceLongPressShortcut"] = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["modifierFlags"] = lpMod,
                    ["keyCode"] = lpKey
                };
                voicePatch["voiceLongPressShortcutMode"] = "null";
            }
            if (shMigrate)
            {
                voicePatch["voiceShortcut"] = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["modifierFlags"] = shMod,
                    ["keyCode"] = shKey
                };
                voicePatch["voiceShortcutMode"] = "null";
            }
            var patch = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["voice"] = voicePatch
            };
            // On failure the migrated values stay in memory and a user message is set; the legacy
            // mode stays stored, so the next load migrates it again.
            try
            {
                client.ApplyPatch(patch);
                LastError = string.Empty;
            }
            catch (Exception ex)
            {
                LastError = SettingsErrorMapper.ToUserMessage(ex, "settings.migration failed");
                errorSink?.Invoke("settings.migration failed", ex);
            }
        }

        public void RefreshMicrophones()
        {
            MicrophoneListResult result;
            try
            {
                // On failure the current list and selection are left untouched.
                result = client.GetMicrophoneList();
                LastError = string.Empty;
            }
            catch (Exception ex)
            {
                LastError = SettingsErrorMapper.ToUserMessage(ex, "settings.getMicrophoneList failed");
                errorSink?.Invoke("settings.getMicrophoneList failed", ex);
                return;
            }

            // A selected id from the client replaces the local one only when it is non-empty.
            if (!string.IsNullOrEmpty(result.SelectedMicrophoneId))
            {
                selectedMicrophoneId = result.SelectedMicrophoneId;
            }

            // Remember the current selection and its level before the list is rebuilt.
            var previousSelection = SelectedMicrophone;
            var previousId = previousSelection == null ? null : previousSelection.Id;
            var previousAmplitude = previousSelection == null ? 0.0 : previousSelection.Amplitude;
            // The remembered id's device, else the first device, else none; with B remembered and
            // devices A and C, A is chosen.
            var intendedSelection = result.Devices.FirstOrDefault(device => device.Id == selectedMicrophoneId)
                                    ?? result.Devices.FirstOrDefault();
            var intendedId = intendedSelection == null ? null : intendedSelection.Id;
            // Ordinal comparison; when both ids are null the selection counts as unchanged.
            var selectionChanged = !string.Equals(previousId, intendedId, StringComparison.Ordinal);

            // The meter is switched only if the picker is open, the chosen device will change and
            // the session is not marked Unsupported.
            var restoreMeterAfterRebuild = isMicrophonePickerOpen && selectionChanged && !micMeter.Unsupported;
            if (restoreMeterAfterRebuild)
            {
                micMeter.BeginSwitch();
                if (previousSelection != null)
                {
                    previousSelection.Amplitude = 0;
                }
            }

            // While suppressed, setting SelectedMicrophone below neither patches, tracks nor calls
            // the meter, so the switch here comes only from this method's own BeginSwitch and
            // CommitSwitch.
            suppressMicrophonePatch = true;
            try
            {
                // Items are recreated, so the selected item afterwards is a new object even when
                // its id is unchanged.
                Microphones.Clear();
                foreach (var device in result.Devices)
                {
                    Microphones.Add(new MicrophoneItemViewModel(device.Id, device.Name, device.IsDefault));
                }

                // The same choice as the intended selection, made on the new items.
                var selected = Microphones.FirstOrDefault(m => m.Id == selectedMicrophoneId);
                if (selected == null)
                {
                    selected = Microphones.FirstOrDefault();
                }
                SelectedMicrophone = selected;

                // When the same device is shown again, keep its last known level.
                if (!selectionChanged && selected != null)
                {
                    // Device A at level 0.4 before the refresh and still chosen after it: the new
                    // A item starts at 0.4 rather than 0.
                    selected.Amplitude = previousAmplitude;
                }
            }
            finally
            {
                suppressMicrophonePatch = false;
            }

            if (restoreMeterAfterRebuild)
            {
                // Committed after the suppression is lowered, with an empty id when the list is
                // empty.
                micMeter.CommitSwitch(SelectedMicrophone == null ? string.Empty : SelectedMicrophone.Id);
            }
        }

        public int VoiceShortcutModifier
        {
            get => voiceShortcutModifier;
            set
            {
                // Each of the four shortcut setters sends its own patch, so changing a modifier
                // and then a key writes twice, the first time with the new modifier and the old
                // key.
                if (SetProperty(ref voiceShortcutModifier, value))
                {
                    SendShortcutPatch(isLongPress: false);
                }
            }
        }

        public int VoiceShortcutKey
        {
            get => voiceShortcutKey;
            set
            {
                if (SetProperty(ref voiceShortcutKey, value))
                {
                    SendShortcutPatch(isLongPress: false);
                }
            }
        }

        public int VoiceLongPressShortcutModifier
        {
            get => voiceLongPressShortcutModifier;
            set
            {
                if (SetProperty(ref voiceLongPressShortcutModifier, value))
                {
                    SendShortcutPatch(isLongPress: true);
                }
            }
        }

        public int VoiceLongPressShortcutKey
        {
            get => voiceLongPressShortcutKey;
            set
            {
                if (SetProperty(ref voiceLongPressShortcutKey, value))
                {
                    SendShortcutPatch(isLongPress: true);
                }
            }
        }

        private void SendShortcutPatch(bool isLongPress)
        {
            // Returns without writing during loads, rollbacks and the two Update methods.
            if (suppressPatch || _suppressShortcutPatch)
            {
                return;
            }

            var fieldName = isLongPress ? "voiceLongPressShortcut" : "voiceShortcut";
            var modeFieldName = isLongPress ? "voiceLongPressShortcutMode" : "voiceShortcutMode";
            // Reads the fields rather than a parameter, so the patch carries both current halves
            // of the binding.
            var mods = isLongPress ? voiceLongPressShortcutModifier : voiceShortcutModifier;
            var vk = isLongPress ? voiceLongPressShortcutKey : voiceShortcutKey;

            var shortcutData = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["modifierFlags"] = mods,
                ["keyCode"] = vk
            };

            var voicePatch = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                [fieldName] = shortcutData,
                [modeFieldName] = "null" // clears the legacy mode string
            };

            var patch = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["voice"] = voicePatch
            };

            ApplyPatchAndReload(patch);
        }

        /// <summary>
        /// Sets both halves of the long-press binding and writes one patch even when neither value
        /// changed; SetProperty raises a notification for each field that did change.
        /// </summary>
        public void UpdateLongPressShortcut(int modifierFlags, int keyCode)
        {
            _suppressShortcutPatch = true;
            try
            {
                SetProperty(ref voiceLongPressShortcutModifier, modifierFlags, nameof(VoiceLongPressShortcutModifier));
                SetProperty(ref voiceLongPressShortcutKey, keyCode, nameof(VoiceLongPressShortcutKey));
            }
            finally
            {
                _suppressShortcutPatch = false;
            }

            var shortcutData = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["modifierFlags"] = modifierFlags,
                ["keyCode"] = keyCode
            };
            var voicePatch = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["voiceLongPressShortcut"] = shortcutData,
                ["voiceLongPressShortcutMode"] = "null" // clears the legacy mode string
            };
            var patch = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["voice"] = voicePatch
            };
            // ApplyPatchAndReload checks conflicts against the fields just set, then reloads the
            // snapshot, which may replace them with the stored binding.
            ApplyPatchAndReload(patch);
        }

        /// <summary>
        /// Same sequence as UpdateLongPressShortcut, for the hands-free binding stored under
        /// voiceShortcut.
        /// </summary>
        public void UpdateHandsFreeShortcut(int modifierFlags, int keyCode)
        {
            _suppressShortcutPatch = true;
            try
            {
                SetProperty(ref voiceShortcutModifier, modifierFlags, nameof(VoiceShortcutModifier));
                SetProperty(ref voiceShortcutKey, keyCode, nameof(VoiceShortcutKey));
            }
            finally
            {
                _suppressShortcutPatch = false;
            }

            var shortcutData = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["modifierFlags"] = modifierFlags,
                ["keyCode"] = keyCode
            };
            var voicePatch = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["voiceShortcut"] = shortcutData,
                ["voiceShortcutMode"] = "null" // clears the legacy mode string
            };
            var patch = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["voice"] = voicePatch
            };
            ApplyPatchAndReload(patch);
        }

        private bool ApplyPatchAndReload(IDictionary<string, object> patch)
        {
            // Returns false without writing under suppressPatch, and also when the client call
            // throws.
            if (suppressPatch)
            {
                return false;
            }

            try
            {
                // Check both voice shortcuts against the enabled IME shortcuts.
                var voiceConflicted = IsShortcutConflicted(voiceShortcutModifier, voiceShortcutKey);
                var longPressConflicted = IsShortcutConflicted(voiceLongPressShortcutModifier, voiceLongPressShortcutKey);
                var combinedConflict = voiceConflicted || longPressConflicted;

                IDictionary<string, object> voiceObj;
                // The caller's voice sub-dictionary is reused and gains hasShortcutConflict; a
                // patch without one gets a new voice entry that holds only the flag.
                if (patch.ContainsKey("voice") && patch["voice"] is IDictionary<string, object> v)
                {
                    voiceObj = v;
                }
                else
                {
                    voiceObj = new Dictionary<string, object>(StringComparer.Ordinal);
                    patch["voice"] = voiceObj;
                }
                // Computed from the fields before the write: a hands-free binding equal to an
                // enabled IME shortcut sends true even if the long-press binding is free.
                voiceObj["hasShortcutConflict"] = combinedConflict;
                hasShortcutConflict = combinedConflict;

                var result = client.ApplyPatch(patch);
                LastError = string.Empty;
                // LoadFrom applies the returned snapshot, so the in-memory state matches what the
                // client stored.
                LoadFrom(result);

                // Notify UI bindings to refresh conflict visuals
                OnPropertyChanged(nameof(HasVoiceShortcutConflict));
                OnPropertyChanged(nameof(HasLongPressShortcutConflict));
                return true;
            }
            catch (Exception ex)
            {
                LastError = SettingsErrorMapper.ToUserMessage(ex, "settings.update failed");
                errorSink?.Invoke("settings.update failed", ex);
                return false;
            }
        }

        public void SetKeyboardReference(KeyboardSettingsViewModel keyboard)
        {
            // Detaches the handler from any earlier keyboard view model before attaching the new
            // one, so one subscription exists at a time; null detaches and makes every conflict
            // check false.
            if (keyboardVm != null)
            {
                keyboardVm.PropertyChanged -= OnKeyboardVmPropertyChanged;
            }

            keyboardVm = keyboard;

            if (keyboardVm != null)
            {
                keyboardVm.PropertyChanged += OnKeyboardVmPropertyChanged;
            }

            // Conflicts are recomputed with notification, which also writes the flag when it
            // changed.
            OnPropertyChanged(nameof(OtherShortcuts));
            UpdateShortcutConflictState();
        }

        private void OnKeyboardVmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these four language and hotkey switches refresh OtherShortcuts and the conflict
            // state; other keyboard changes are ignored.
            if (e.PropertyName == nameof(KeyboardSettingsViewModel.UseShiftToSwitchLanguage) ||
                e.PropertyName == nameof(KeyboardSettingsViewModel.UseCtrlToSwitchLanguage) ||
                e.PropertyName == nameof(KeyboardSettingsViewModel.EnableFullHalfHotkey) ||
                e.PropertyName == nameof(KeyboardSettingsViewModel.EnablePunctuationHotkey))
            {
                OnPropertyChanged(nameof(OtherShortcuts));
                UpdateShortcutConflictState();
            }
        }

        /// <summary>
        /// Both flags need the stored conflict state and a live match for that binding, so only the
        /// colliding shortcut is marked.
        /// </summary>
        public bool HasVoiceShortcutConflict => hasShortcutConflict && IsShortcutConflicted(voiceShortcutModifier, voiceShortcutKey);
        public bool HasLongPressShortcutConflict => hasShortcutConflict && IsShortcutConflicted(voiceLongPressShortcutModifier, voiceLongPressShortcutKey);

        private bool IsShortcutConflicted(int mods, int vk)
        {
            if (keyboardVm == null)
            {
                return false;
            }
            foreach (var sc in keyboardVm.GetEnabledImeShortcuts())
            {
                // Exact match on the pair, with Item1 against the modifier flags and Item2 against
                // the key code; 2049 with 32 does not match 1 with 32.
                if (sc.Item1 == mods && sc.Item2 == vk)
                {
                    return true;
                }
            }
            return false;
        }

        private void UpdateShortcutConflictState(bool suppressNotification = false)
        {
            var mCvh = IsShortcutConflicted(voiceShortcutModifier, voiceShortcutKey);
            var mClh = IsShortcutConflicted(voiceLongPressShortcutModifier, voiceLongPressShortcutKey);
            var newConflict = mCvh || mClh;

            // The flag is written to the client only when the combined value actually changed and
            // notification is enabled, without reload or a LastError update.
            var changed = hasShortcutConflict != newConflict;
            hasShortcutConflict = newConflict;

            if (!suppressNotification)
            {
                OnPropertyChanged(nameof(HasVoiceShortcutConflict));
                OnPropertyChanged(nameof(HasLongPressShortcutConflict));

                if (changed)
                {
                    // Persist the new conflict state as a patch
                    var voicePatch = new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["hasShortcutConflict"] = newConflict
                    };
                    var patch = new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["voice"] = voicePatch
                    };

                    try
                    {
                        client.ApplyPatch(patch);
                    }
                    catch (Exception ex)
                    {
                        errorSink?.Invoke("settings.updateShortcutConflict failed", ex);
                    }
                }
            }
        }

        public IEnumerable<Tuple<int, int>> OtherShortcuts
        {
            get
            {
                // A new list is filled on each read; it is empty when no keyboard view model is
                // attached.
                var list = new List<Tuple<int, int>>();
                if (keyboardVm != null)
                {
                    var kb = keyboardVm.GetEnabledImeShortcuts();
                    foreach (var s in kb)
                    {
                        list.Add(s);
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// Single-field write used by the punctuation, spacing, newline and microphone setters;
        /// unlike ApplyPatchAndReload it adds no conflict flag.
        /// </summary>
        private bool SendPatch(string field, object value)
        {
            if (suppressPatch)
            {
                // Reports success under suppressPatch, so callers such as SpaceAtNewline skip
                // their rollback.
                return true;
            }

            var voicePatch = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                [field] = value
            };

            var patch = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["voice"] = voicePatch
            };

            try
            {
                var result = client.ApplyPatch(patch);
                LastError = string.Empty;
                // The returned snapshot is applied at once, so its values replace the ones the
                // setters just stored.
                LoadFrom(result);
                return true;
            }
            catch (Exception ex)
            {
                LastError = SettingsErrorMapper.ToUserMessage(ex, "settings.update failed");
                errorSink?.Invoke("settings.update failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Null when the key is missing or its value is not a nested dictionary.
        /// </summary>
        private static IDictionary<string, object> ReadDict(IDictionary<string, object> src, string key) =>
            src.TryGetValue(key, out var raw) && raw is IDictionary<string, object> d ? d : null;

        /// <summary>
        /// Falls back when the key is missing or its value is null or not a string.
        /// </summary>
        private static string ReadString(IDictionary<string, object> src, string key, string fallback) =>
            src.TryGetValue(key, out var raw) && raw is string s ? s : fallback;

        /// <summary>
        /// Accepts bool, int or long, with any non-zero number read as true; other types, such as
        /// strings, fall back.
        /// </summary>
        private static bool ReadBool(IDictionary<string, object> src, string key, bool fallback)
        {
            if (src.TryGetValue(key, out var raw))
            {
                if (raw is bool b) return b;
                if (raw is int i) return i != 0;
                if (raw is long l) return l != 0;
            }
            return fallback;
        }

        /// <summary>
        /// Accepts int, long, bool as 1 or 0, double truncated toward zero and numeric strings; 2.9
        /// gives 2 and the string 32 gives 32.
        /// </summary>
        private static int ReadInt(IDictionary<string, object> src, string key, int fallback)
        {
            if (src.TryGetValue(key, out var raw))
            {
                if (raw is int i) return i;
                if (raw is long l) return (int)l;
                if (raw is bool b) return b ? 1 : 0;
                if (raw is double d) return (int)d;
                if (raw is string s && int.TryParse(s, out var parsed)) return parsed;
            }
            return fallback;
        }

        /// <summary>
        /// False for a null source or key, a missing key or a value that is not a nested
        /// dictionary; obj is null in each of those cases.
        /// </summary>
        private static bool TryGetObject(IDictionary<string, object> src, string key, out IDictionary<string, object> obj)
        {
            obj = null;
            if (src == null) return false;
            if (key == null) return false;

            if (!src.TryGetValue(key, out var raw)) return false;

            var nObj = raw as IDictionary<string, object>;
            obj = nObj;
            return (nObj != null);
        }
    }
}
