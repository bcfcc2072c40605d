/*
 * Backs the voice-typing settings page. Each bindable property mirrors one field of the "voice"
 * section of the settings store. A change sends a small patch through ISettingsClient and then
 * reloads the returned snapshot through LoadFrom. While loading or rolling back, the suppressPatch
 * flag is raised so that setters only update fields and raise notifications; a failed write
 * restores the previous value under that flag and sets LastError. Shortcut bindings are
 * modifier-flag/key-code pairs checked against each other and against the keyboard view model's
 * enabled IME shortcuts. Microphone selection drives a MicMeterSession while the picker is open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using MellaRix.Settings.ViewModels.Base;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.Keyboard;
using MellaRix.Settings.ViewModels.Shortcut;
using MellaRix.Settings.ViewModels.Track;

namespace MellaRix.Settings.ViewModels.Voice
{
    /// <summary>
    /// Writes take one of two paths. SendPatch sends a single field and reports success while
    /// suppressed. ApplyPatchAndReload sends a nested patch, adds the recomputed
    /// hasShortcutConflict flag and reports failure while suppressed. Both pass the store's reply
    /// to LoadFrom, so after a successful write the fields hold what the store returned.
    /// </summary>
    public sealed class VoiceSettingsViewModel : ObservableObject, IMicrophonePickerHost
    {
        /// <summary>
        /// Stored values of punctuationPostProcessMode. PunctuationModeDisplayText shows the
        /// keep-all label for any other string read from the store.
        /// </summary>
        public const string ModeKeepAll = "keep_all";
        public const string ModeRemoveTrailing = "remove_trailing";
        public const string ModeSpaceReplace = "space_replace";

        /// <summary>
        /// Legacy string values of voiceShortcutMode and voiceLongPressShortcutMode.
        /// LegacyToBinding turns them into modifier/key pairs; "none" and any unknown string become
        /// 0/0, which the conflict checks treat as an unbound shortcut.
        /// </summary>
        public const string ShortcutRightAlt = "right_alt";
        public const string ShortcutRightAltSpace = "right_alt_space";
        public const string ShortcutLeftCtrlWin = "left_ctrl_win";
        public const string ShortcutNone = "none";

        /// <summary>
        /// Values of globalVoiceMode. Only the temporary string is ever tested, so any other stored
        /// text reads as Continuous while the shortcut is enabled.
        /// </summary>
        public const string GlobalVoiceModeContinuous = "continuous";
        public const string GlobalVoiceModeTemporary = "temporary";

        /// <summary>
        /// The constructor guarantees client is non-null. errorSink and entrySourceProvider may be
        /// null and are always invoked with ?.; trackAction is handed unchanged to the tracking
        /// helpers.
        /// </summary>
        private readonly ISettingsClient client;
        private readonly Action<string, Exception> errorSink;
        private readonly Action<string, string> trackAction;
        private readonly Func<string> entrySourceProvider;

        private string punctuationMode = ModeKeepAll;
        /// <summary>
        /// Raised by LoadFrom and by every rollback. While it is set, setters update the field and
        /// raise notifications but send no patch and report no tracking event, so reloading a
        /// snapshot never writes it back.
        /// </summary>
        private bool suppressPatch;
        private bool spaceBetweenZhAndNum;
        /// <summary>
        /// 1 means a blank line after a paragraph break. Every other value, including the 2 set by
        /// SelectSpaceAtNewlineNoBlankCommand, counts as no blank line.
        /// </summary>
        private int spaceAtNewline = 1;
        private bool smartTextEnabled;
        private string lastError = string.Empty;
        private bool globalVoiceShortcutEnabled;
        private string globalVoiceMode = GlobalVoiceModeContinuous;
        /// <summary>
        /// Holds the selection that was active before a switch to Temporary that still waits for
        /// confirmation. It is reset to Off once the confirmation is resolved.
        /// </summary>
        private GlobalVoiceSelection globalVoiceModeConfirmPrevious = GlobalVoiceSelection.Off;
        private bool globalVoiceModeConfirmPending;

        /// <summary>
        /// Read from the store in LoadFrom and set locally before it is persisted. The restart tip
        /// is therefore requested at most once per instance, even when persisting it fails.
        /// </summary>
        private bool smartTextRestartTipShown;
        private bool isPunctuationPickerOpen;
        private bool isSpaceAtNewlinePickerOpen;
        private bool isSpacePickerOpen;
        private bool isGlobalVoicePickerOpen;
        /// <summary>
        /// Last known device id. RefreshMicrophones uses it to choose which rebuilt item to select,
        /// and it is updated by LoadFrom, by the list result and by user selection.
        /// </summary>
        private string selectedMicrophoneId = string.Empty;
        private MicrophoneItemViewModel selectedMicrophone;
        /// <summary>
        /// Raised while RefreshMicrophones rebuilds the list, so assigning SelectedMicrophone there
        /// neither saves, tracks, nor starts its own meter switch.
        /// </summary>
        private bool suppressMicrophonePatch;
        private bool isMicrophonePickerOpen;
        private readonly MicMeterSession micMeter;

        /// <summary>
        /// 2049 equals EXT_RALT (2048) | MOD_ALT (1), the same flags LegacyToBinding produces for
        /// the right_alt modes. These defaults stay in place until LoadFrom reads a stored binding.
        /// </summary>
        private int voiceShortcutModifier = 2049;
        private int voiceShortcutKey = 0x20;
        private int voiceLongPressShortcutModifier = 2049;
        /// <summary>
        /// A key code of 0 makes the binding modifier-only, as LegacyToBinding produces for
        /// right_alt and left_ctrl_win.
        /// </summary>
        private int voiceLongPressShortcutKey = 0;

        private int manualTextShortcutModifier = MOD_ALT;
        private int manualTextShortcutKey = 0xC0;

        /// <summary>
        /// Covers only the voice and long-press bindings. The manual-text conflict is computed live
        /// by HasManualTextShortcutConflict and is never stored.
        /// </summary>
        private bool hasShortcutConflict;
        /// <summary>
        /// Narrower than suppressPatch: it only stops the shortcut setters from sending their own
        /// patch while a method writes both fields and sends one combined patch itself.
        /// </summary>
        private bool _suppressShortcutPatch;
        private KeyboardSettingsViewModel keyboardVm;
        private string inputMode = "realtime";
        /// <summary>
        /// Loaded from the store. TryApplyInputMode uses it to decide whether re-applying an
        /// unchanged mode still has to be saved.
        /// </summary>
        private bool inputModeUserModified;
        /// <summary>
        /// Pending flags survive until the matching Consume method runs, so a listener that
        /// attaches after the Requested event fired can still pick up the request exactly once.
        /// </summary>
        private bool smartTextHighlightPending;
        private bool globalVoiceHighlightPending;

        private const int MOD_ALT = 0x0001;
        private const int MOD_CONTROL = 0x0002;
        private const int MOD_SHIFT = 0x0004;
        private const int MOD_WIN = 0x0008;
        /// <summary>
        /// Each side-specific flag is one bit above the four generic bits: EXT_LCONTROL =
        /// 2&lt;&lt;7 = 256, EXT_LALT = 1&lt;&lt;10 = 1024, EXT_RALT = 1&lt;&lt;11 = 2048, EXT_LWIN
        /// = 8&lt;&lt;11 = 16384, EXT_RWIN = 8&lt;&lt;12 = 32768. A binding ORs the side bit with
        /// its generic flag; for example left_ctrl_win becomes 256|16384|2|8 = 16650.
        /// </summary>
        private const int EXT_LCONTROL = MOD_CONTROL << 7;
        private const int EXT_LALT = MOD_ALT << 10;
        private const int EXT_RALT = MOD_ALT << 11;
        private const int EXT_LWIN = MOD_WIN << 11;
        private const int EXT_RWIN = MOD_WIN << 12;

        public VoiceSettingsViewModel(ISettingsClient client, Action<string, Exception> errorSink = null, Action<string, string> trackAction = null, Func<string> entrySourceProvider = null)
        {
            // Only client is required. Sinks and the entry-source provider may be omitted.
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.errorSink = errorSink;
            this.trackAction = trackAction;
            this.entrySourceProvider = entrySourceProvider;
            // The lambdas read the current selection and picker state each time the meter asks,
            // rather than values captured at construction.
            micMeter = new MicMeterSession(client, errorSink, () => SelectedMicrophone, () => isMicrophonePickerOpen);
            // Each select command goes through the property setter, so saving and tracking happen
            // as for any user change, and then it closes its picker.
            SelectKeepAllCommand = new RelayCommand(() => { PunctuationMode = ModeKeepAll; IsPunctuationPickerOpen = false; });
            SelectRemoveTrailingCommand = new RelayCommand(() => { PunctuationMode = ModeRemoveTrailing; IsPunctuationPickerOpen = false; });
            SelectSpaceReplaceCommand = new RelayCommand(() => { PunctuationMode = ModeSpaceReplace; IsPunctuationPickerOpen = false; });
            SelectNoSpaceCommand = new RelayCommand(() => { SpaceBetweenZhAndNum = false; IsSpacePickerOpen = false; });
            SelectWithSpaceCommand = new RelayCommand(() => { SpaceBetweenZhAndNum = true; IsSpacePickerOpen = false; });
            SelectSpaceAtNewlineBlankCommand = new RelayCommand(() => { SpaceAtNewline = 1; IsSpaceAtNewlinePickerOpen = false; });
            SelectSpaceAtNewlineNoBlankCommand = new RelayCommand(() => { SpaceAtNewline = 2; IsSpaceAtNewlinePickerOpen = false; });
            SelectGlobalVoiceOffCommand = new RelayCommand(() => { GlobalVoiceSelection = GlobalVoiceSelection.Off; IsGlobalVoicePickerOpen = false; });
            SelectGlobalVoiceContinuousCommand = new RelayCommand(() => { GlobalVoiceSelection = GlobalVoiceSelection.Continuous; IsGlobalVoicePickerOpen = false; });
            SelectGlobalVoiceTemporaryCommand = new RelayCommand(() => { GlobalVoiceSelection = GlobalVoiceSelection.Temporary; IsGlobalVoicePickerOpen = false; });
            // Open commands toggle rather than only open, so a second click closes the picker
            // without a choice.
            OpenPunctuationPickerCommand = new RelayCommand(() => { IsPunctuationPickerOpen = !IsPunctuationPickerOpen; });
            OpenSpaceAtNewlinePickerCommand = new RelayCommand(() => { IsSpaceAtNewlinePickerOpen = !IsSpaceAtNewlinePickerOpen; });
            OpenSpacePickerCommand = new RelayCommand(() => { IsSpacePickerOpen = !IsSpacePickerOpen; });
            OpenGlobalVoicePickerCommand = new RelayCommand(() => { IsGlobalVoicePickerOpen = !IsGlobalVoicePickerOpen; });
            // The list is refreshed first because the IsMicrophonePickerOpen setter opens the
            // meter on SelectedMicrophone, which must already reflect the current devices.
            OpenMicrophonePickerCommand = new RelayCommand(() =>
            {
                RefreshMicrophones();
                IsMicrophonePickerOpen = true;
            });
            Microphones = new ObservableCollection<MicrophoneItemViewModel>();
        }

        public ObservableCollection<MicrophoneItemViewModel> Microphones { get; }

        public ICommand OpenMicrophonePickerCommand { get; }

        public bool IsMicrophonePickerOpen
        {
            get => isMicrophonePickerOpen;
            set
            {
                // SetProperty returns false for an unchanged value, so setting the same state
                // twice never opens or closes the meter twice.
                if (!SetProperty(ref isMicrophonePickerOpen, value)) { return; }
                if (value)
                {
                    // When nothing is selected, the meter is opened with an empty id.
                    micMeter.Open(SelectedMicrophone?.Id ?? string.Empty);
                    return;
                }
                // Every item's level is zeroed on close, so reopening the picker starts from
                // silence instead of stale readings.
                foreach (var mic in Microphones) { mic.Amplitude = 0.0; }
                micMeter.Close();
            }
        }

        public ISettingsClient Client
        {
            get { return client; }
        }

        public MicrophoneItemViewModel SelectedMicrophone
        {
            get => selectedMicrophone;
            set
            {
                var previous = selectedMicrophone;
                // The static object.Equals handles null on either side. Re-assigning the current
                // item returns early without saving or touching the meter.
                if (Equals(previous, value)) { return; }
                // A refresh that finds no devices only clears the selection: no meter switch and
                // no patch.
                if (suppressMicrophonePatch && value == null)
                {
                    SetProperty(ref selectedMicrophone, value);
                    return;
                }
                // The switch is only bracketed here for user-driven changes with the picker open.
                // During RefreshMicrophones the refresh brackets the whole rebuild itself.
                var switching = isMicrophonePickerOpen && !suppressMicrophonePatch;
                if (switching) { micMeter.BeginSwitch(); }
                // Both the old and new items drop to zero so no level is shown until the meter
                // reports from the new device.
                if (previous != null) { previous.Amplitude = 0.0; }
                if (value != null) { value.Amplitude = 0.0; }
                SetProperty(ref selectedMicrophone, value);
                // Only user selections are persisted. A tracking event fires only when the id
                // differs from the previously stored one.
                if (!suppressMicrophonePatch && value != null)
                {
                    var previousDeviceId = selectedMicrophoneId;
                    selectedMicrophoneId = value.Id;
                    // On success SendPatch reloads the snapshot, which re-reads
                    // selectedMicrophoneId from the store.
                    if (!SendPatch("selectedMicrophoneId", value.Id))
                    {
                        selectedMicrophoneId = previousDeviceId;
                        SetProperty(ref selectedMicrophone, previous);
                        value = previous;
                    }
                    else if (!string.Equals(previousDeviceId, value.Id, StringComparison.Ordinal))
                    {
                        SettingSwitchTracker.Report(trackAction, "voice_input", "microphone_device", string.Empty, previousDeviceId, value.Id);
                    }
                }
                // Completes the BeginSwitch above after the selection is stored or restored, so the
                // meter restarts on the selected device id, or on an empty id when cleared.
                if (switching) { micMeter.CommitSwitch(value?.Id ?? string.Empty); }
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
        /// Cleared by every successful client call in this class and set to a mapped, user-facing
        /// message when a call fails.
        /// </summary>
        public string LastError
        {
            get => lastError;
            private set => SetProperty(ref lastError, value);
        }

        public string VoiceDisplayModeForTracking
        {
            // The tracking label depends on both the current mode and whether the user has ever
            // changed it.
            get { return VoiceDisplayTelemetry.Mode(inputMode, inputModeUserModified); }
        }

        public void TrackInputModeEntry()
        {
            VoiceDisplayTelemetry.Switch(trackAction, "voice_input_mode", entrySourceProvider?.Invoke());
        }

        public void TrackInputModeSelection(string mode)
        {
            // The from-state is read from the current inputMode, so it names the old mode only if
            // this is called before TryApplyInputMode. The to-state is normalized the same way
            // TryApplyInputMode normalizes.
            VoiceDisplayTelemetry.Switch(trackAction, "voice_display_mode", entrySourceProvider?.Invoke(), VoiceDisplayModeForTracking, mode == "immersive" ? "immersive" : "realtime");
        }

        public void TrackInputModeTip(string button = null)
        {
            VoiceDisplayTelemetry.Tip(trackAction, "tsf_reset", button);
        }

        public string InputMode
        {
            get { return inputMode; }
            set { TryApplyInputMode(value); }
        }

        public string InputModeDisplayText
        {
            // Derived from IsImmersiveSelected, so any stored mode other than immersive shows the
            // realtime label.
            get { return IsImmersiveSelected ? "沉浸模式" : "实时模式"; }
        }

        public bool TryApplyInputMode(string value)
        {
            // Comparison is ordinal and case-sensitive, so "Immersive" or null normalizes to
            // "realtime".
            var next = value == "immersive" ? "immersive" : "realtime";
            var previous = inputMode;
            var changed = SetProperty(ref inputMode, next);
            // During LoadFrom an unchanged value needs nothing.
            if (!changed && suppressPatch) { return true; }
            // If the user already chose and the value is unchanged, there is nothing to save. An
            // unchanged value that was never user-modified still falls through and is sent, which
            // records inputModeUserModified through SendPatch.
            if (!changed && inputModeUserModified) { return true; }
            OnPropertyChanged(nameof(IsImmersiveSelected));
            OnPropertyChanged(nameof(InputModeDisplayText));
            // SendPatch also returns true while suppressed, so a changed value during LoadFrom is
            // accepted without a write.
            if (SendPatch("inputMode", next)) { return true; }
            // On a failed write the old mode is restored with the same notifications, and false
            // tells the caller the change did not take.
            SetProperty(ref inputMode, previous);
            OnPropertyChanged(nameof(IsImmersiveSelected));
            OnPropertyChanged(nameof(InputModeDisplayText));
            return false;
        }

        public bool IsImmersiveSelected
        {
            get { return inputMode == "immersive"; }
            // Routes through InputMode and so through TryApplyInputMode, ignoring its result.
            set { InputMode = value ? "immersive" : "realtime"; }
        }

        public string PunctuationMode
        {
            get { return punctuationMode; }
            set
            {
                // The old value is captured before SetProperty overwrites it, so tracking can
                // report before and after.
                var before = punctuationMode;
                if (SetProperty(ref punctuationMode, value))
                {
                    OnPropertyChanged(nameof(IsKeepAllSelected));
                    OnPropertyChanged(nameof(IsRemoveTrailingSelected));
                    OnPropertyChanged(nameof(IsSpaceReplaceSelected));
                    OnPropertyChanged(nameof(PunctuationModeDisplayText));
                    // SendPatch returns immediately while suppressed. On success its reload sets
                    // PunctuationMode to the same value, which SetProperty ignores.
                    if (!SendPatch("punctuationPostProcessMode", value))
                    {
                        suppressPatch = true;
                        try { PunctuationMode = before; }
                        finally { suppressPatch = false; }
                    }
                    else if (!suppressPatch)
                    {
                        SettingSwitchTracker.Report(trackAction, "voice_input", "punctuation_display", string.Empty, before, value);
                    }
                }
            }
        }

        public bool IsKeepAllSelected
        {
            get { return punctuationMode == ModeKeepAll; }
        }

        public bool IsRemoveTrailingSelected
        {
            get { return punctuationMode == ModeRemoveTrailing; }
        }

        public bool IsSpaceReplaceSelected
        {
            get { return punctuationMode == ModeSpaceReplace; }
        }

        public string PunctuationModeDisplayText
        {
            get
            {
                switch (punctuationMode)
                {
                    case ModeRemoveTrailing: return "句末不加标点";
                    case ModeSpaceReplace: return "空格代替标点";
                    default: return "保留所有标点";
                }
            }
        }

        public bool SpaceBetweenZhAndNum
        {
            get { return spaceBetweenZhAndNum; }
            set
            {
                if (SetProperty(ref spaceBetweenZhAndNum, value))
                {
                    OnPropertyChanged(nameof(IsNoSpaceSelected));
                    OnPropertyChanged(nameof(IsWithSpaceSelected));
                    OnPropertyChanged(nameof(SpaceBetweenZhAndNumDisplayText));
                    if (!SendPatch("enableSpaceBetweenZhAndNum", value))
                    {
                        suppressPatch = true;
                        try { SpaceBetweenZhAndNum = !value; }
                        finally { suppressPatch = false; }
                    }
                    else if (!suppressPatch)
                    {
                        // The setter only runs past SetProperty on a real change, so the
                        // before-state is the negation of value. For example, turning spacing on
                        // reports "0" to "1".
                        SettingSwitchTracker.Report(trackAction, "voice_input", "num_en_display", string.Empty, value ? "0" : "1", value ? "1" : "0");
                    }
                }
            }
        }

        public bool IsNoSpaceSelected
        {
            get { return !spaceBetweenZhAndNum; }
        }

        public bool IsWithSpaceSelected
        {
            get { return spaceBetweenZhAndNum; }
        }

        public string SpaceBetweenZhAndNumDisplayText
        {
            get { return spaceBetweenZhAndNum ? "前后加空格" : "前后无空格"; }
        }

        public int SpaceAtNewline
        {
            get { return spaceAtNewline; }
            set
            {
                var before = spaceAtNewline;
                // Unlike PunctuationMode, this setter checks suppressPatch itself before writing;
                // like it, it rolls back when the write fails.
                if (!SetProperty(ref spaceAtNewline, value)) { return; }
                OnPropertyChanged(nameof(IsSpaceAtNewlineBlankSelected));
                OnPropertyChanged(nameof(IsSpaceAtNewlineNoBlankSelected));
                OnPropertyChanged(nameof(SpaceAtNewlineDisplayText));
                if (suppressPatch) { return; }
                if (SendPatch("spaceAtNewline", value))
                {
                    // 1 maps to blank_line and every other value to no_blank_line. For example,
                    // changing 1 to 2 reports blank_line to no_blank_line.
                    SettingSwitchTracker.Report(trackAction, "smart_text", "segment_mode", string.Empty, before == 1 ? "blank_line" : "no_blank_line", value == 1 ? "blank_line" : "no_blank_line", entrySourceProvider?.Invoke());
                }
                else
                {
                    // The rollback re-enters this setter with suppressPatch raised. The second
                    // pass restores the field and notifications, then returns before SendPatch, so
                    // nothing is written or tracked.
                    suppressPatch = true;
                    try { SpaceAtNewline = before; }
                    finally { suppressPatch = false; }
                }
            }
        }

        public bool IsSpaceAtNewlineBlankSelected
        {
            get { return spaceAtNewline == 1; }
        }

        public bool IsSpaceAtNewlineNoBlankSelected
        {
            // True for any value except 1, matching SpaceAtNewlineDisplayText.
            get { return spaceAtNewline != 1; }
        }

        public string SpaceAtNewlineDisplayText
        {
            get { return spaceAtNewline == 1 ? "分段后空行" : "分段不空行"; }
        }

        public bool SmartTextEnabled
        {
            get { return smartTextEnabled; }
            set
            {
                var before = smartTextEnabled;
                // Loading or a rollback stops here, after the field and its notification are
                // updated.
                if (!SetProperty(ref smartTextEnabled, value)) { return; }
                if (suppressPatch) { return; }

                // smartTextUserOperated is sent with every user toggle, marking the value as an
                // explicit choice.
                var voice = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["smartTextEnabled"] = value,
                    ["smartTextUserOperated"] = true
                };
                var patch = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["voice"] = voice
                };
                // ApplyPatchAndReload also adds the recomputed hasShortcutConflict flag to this
                // patch and reloads the reply.
                if (ApplyPatchAndReload(patch))
                {
                    SettingSwitchTracker.Report(trackAction, "smart_text", "auto_smart_text", string.Empty, before ? "on" : "off", value ? "on" : "off", entrySourceProvider?.Invoke());
                    // The restart tip is requested only when enabling, only once, and only when
                    // OldVersionLoadedDetector.HasLoadedOldVersion returns true.
                    if (value && !smartTextRestartTipShown && OldVersionLoadedDetector.HasLoadedOldVersion())
                    {
                        // The shown flag is set before the event is raised, so a handler that
                        // toggles the setting again cannot request the tip a second time.
                        MarkSmartTextRestartTipShown();
                        SmartTextRestartTipRequested?.Invoke(this, EventArgs.Empty);
                    }
                }
                else
                {
                    // Same rollback pattern as SpaceAtNewline: the re-entered setter returns at
                    // the suppressPatch check after restoring the field.
                    suppressPatch = true;
                    try
                    {
                        SmartTextEnabled = before;
                    }
                    finally
                    {
                        suppressPatch = false;
                    }
                }
            }
        }

        public GlobalVoiceSelection GlobalVoiceSelection
        {
            get
            {
                // While disabled, the result is Off whatever globalVoiceMode holds.
                if (!globalVoiceShortcutEnabled)
                {
                    return GlobalVoiceSelection.Off;
                }

                return globalVoiceMode == GlobalVoiceModeTemporary ? GlobalVoiceSelection.Temporary : GlobalVoiceSelection.Continuous;
            }
            set
            {
                // The before-state is derived from the two fields, so a change of mode alone, such
                // as Continuous to Temporary, is a real change.
                var before = GlobalVoiceSelection;
                if (before == value)
                {
                    return;
                }

                // This path is used by rollbacks: it updates fields and notifications only, with
                // no write and no confirmation request.
                if (suppressPatch)
                {
                    SetGlobalVoiceSelectionFields(value, notify: true);
                    return;
                }

                // Moving into Temporary is shown at once but not saved. The earlier selection is
                // remembered and the host is asked to confirm; ApplyGlobalVoiceTemporarySelection,
                // StayInGlobalVoiceContinuousMode or RevertGlobalVoiceTemporarySelection resolve
                // it.
                if (value == GlobalVoiceSelection.Temporary && before != GlobalVoiceSelection.Temporary)
                {
                    globalVoiceModeConfirmPrevious = before;
                    globalVoiceModeConfirmPending = true;
                    SetGlobalVoiceSelectionFields(value, notify: true);
                    GlobalVoiceModeConfirmRequested?.Invoke(this, EventArgs.Empty);
                    return;
                }

                // Leaving a pending Temporary resolves it, and the remembered selection, which is
                // the saved one, becomes the before-state.
                if (before == GlobalVoiceSelection.Temporary && globalVoiceModeConfirmPending)
                {
                    before = globalVoiceModeConfirmPrevious;
                    globalVoiceModeConfirmPending = false;
                    globalVoiceModeConfirmPrevious = GlobalVoiceSelection.Off;
                }

                // Every other transition is saved immediately, with before used for rollback and
                // tracking.
                SetGlobalVoiceSelectionFields(value, notify: true);
                if (before != value)
                {
                    ApplyGlobalVoiceSelectionPatch(value, before);
                }
            }
        }

        public string GlobalVoiceSelectionDisplayText
        {
            get
            {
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

        public bool IsGlobalVoiceOffSelected
        {
            get { return GlobalVoiceSelection == GlobalVoiceSelection.Off; }
        }

        public bool IsGlobalVoiceContinuousSelected
        {
            get { return GlobalVoiceSelection == GlobalVoiceSelection.Continuous; }
        }

        public bool IsGlobalVoiceTemporarySelected
        {
            get { return GlobalVoiceSelection == GlobalVoiceSelection.Temporary; }
        }

        public event EventHandler GlobalVoiceModeConfirmRequested;

        public GlobalVoiceSelection GlobalVoiceModeConfirmPrevious
        {
            get { return globalVoiceModeConfirmPrevious; }
        }

        public void ReportGlobalVoiceModeConfirmShown()
        {
            // Reports only that the confirmation was shown. It changes no state.
            SettingPopupTracker.ReportShow(trackAction, "retain_continuous_mode");
        }

        public void StayInGlobalVoiceContinuousMode()
        {
            SettingPopupTracker.ReportClick(trackAction, "stay_continuous");
            // Without a pending Temporary selection, only the click is reported.
            if (GlobalVoiceSelection != GlobalVoiceSelection.Temporary)
            {
                return;
            }

            // If the feature was off before, staying means enabling it in Continuous mode. That is
            // saved and tracked as disabled to continuous_mode.
            if (globalVoiceModeConfirmPrevious == GlobalVoiceSelection.Off)
            {
                SetGlobalVoiceSelectionFields(GlobalVoiceSelection.Continuous, notify: true);
                ApplyGlobalVoiceSelectionPatch(GlobalVoiceSelection.Continuous, GlobalVoiceSelection.Off);
                globalVoiceModeConfirmPrevious = GlobalVoiceSelection.Off;
                globalVoiceModeConfirmPending = false;
            }
            else
            {
                // Otherwise the previous selection was Continuous, because the setter never
                // remembers Temporary. Since nothing was saved yet, a local revert is enough.
                RevertGlobalVoiceTemporarySelection();
            }
        }

        public void ApplyGlobalVoiceTemporarySelection()
        {
            SettingPopupTracker.ReportClick(trackAction, "still_switch");
            if (GlobalVoiceSelection == GlobalVoiceSelection.Temporary)
            {
                // Saving with the remembered previous selection makes tracking report the real
                // transition, for example disabled to temporary_mode, and lets a failed write roll
                // back to it.
                ApplyGlobalVoiceSelectionPatch(GlobalVoiceSelection.Temporary, globalVoiceModeConfirmPrevious);
            }

            // Cleared in every case so a later confirmation starts fresh.
            globalVoiceModeConfirmPrevious = GlobalVoiceSelection.Off;
            globalVoiceModeConfirmPending = false;
        }

        public void RevertGlobalVoiceTemporarySelection()
        {
            if (GlobalVoiceSelection != GlobalVoiceSelection.Temporary)
            {
                return;
            }

            // Any re-entrant set of GlobalVoiceSelection triggered by these notifications takes
            // the suppressPatch branch and only updates fields.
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
            globalVoiceModeConfirmPending = false;
        }

        /// <summary>
        /// Off clears only the enabled flag and leaves globalVoiceMode as it was. The getter
        /// ignores the mode while disabled.
        /// </summary>
        private void SetGlobalVoiceSelectionFields(GlobalVoiceSelection value, bool notify)
        {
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

            if (!notify)
            {
                return;
            }

            // Every derived property is raised because all of them read the same two fields.
            OnPropertyChanged(nameof(GlobalVoiceSelection));
            OnPropertyChanged(nameof(GlobalVoiceSelectionDisplayText));
            OnPropertyChanged(nameof(IsGlobalVoiceOffSelected));
            OnPropertyChanged(nameof(IsGlobalVoiceContinuousSelected));
            OnPropertyChanged(nameof(IsGlobalVoiceTemporarySelected));
        }

        private void ApplyGlobalVoiceSelectionPatch(GlobalVoiceSelection value, GlobalVoiceSelection previous)
        {
            var voice = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["enableGlobalVoiceShortcut"] = value != GlobalVoiceSelection.Off,
                ["globalVoiceUserOperated"] = true
            };

            // The mode is written only when enabling. Turning the feature off leaves the stored
            // mode as it is.
            if (value != GlobalVoiceSelection.Off)
            {
                voice["globalVoiceMode"] = value == GlobalVoiceSelection.Temporary
                    ? GlobalVoiceModeTemporary
                    : GlobalVoiceModeContinuous;
            }

            var patch = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["voice"] = voice
            };

            // On success the reply is reloaded before tracking. On failure the previous selection
            // is restored locally under suppressPatch.
            if (ApplyPatchAndReload(patch))
            {
                SettingSwitchTracker.Report(trackAction, "voice_input", "global_voice_switch", string.Empty, GlobalVoiceSelectionTrackState(previous), GlobalVoiceSelectionTrackState(value), entrySourceProvider?.Invoke());
            }
            else
            {
                suppressPatch = true;
                try
                {
                    // The setter recomputes its before-state from the current fields and returns
                    // early if they already equal previous.
                    GlobalVoiceSelection = previous;
                }
                finally
                {
                    suppressPatch = false;
                }
            }
        }

        private static string GlobalVoiceSelectionTrackState(GlobalVoiceSelection selection)
        {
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

        public void RequestSmartTextHighlight()
        {
            smartTextHighlightPending = true;
            SmartTextHighlightRequested?.Invoke(this, EventArgs.Empty);
        }

        private void MarkSmartTextRestartTipShown()
        {
            smartTextRestartTipShown = true;
            var voice = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["smartTextRestartTipShown"] = true
            };
            var patch = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["voice"] = voice
            };
            try
            {
                // Sent directly rather than through ApplyPatchAndReload, so there is no reload, no
                // conflict flag and no LastError update. Any exception is ignored because the
                // local flag is already set.
                client.ApplyPatch(patch);
            }
            catch (Exception)
            {
            }
        }

        public bool ConsumeSmartTextHighlight()
        {
            // Returns true once per request and false after that until the next Request call.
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
            // A null snapshot, or one without a dictionary under "voice", leaves every field
            // unchanged.
            if (snapshot == null)
            {
                return;
            }

            var v = ReadDict(snapshot, "voice");
            if (v == null)
            {
                return;
            }

            string lpMigratedMode;
            // Legacy string modes are read first. When present they take precedence over the
            // binding objects read below.
            var lpMigrated = TryReadString(v, "voiceLongPressShortcutMode", out lpMigratedMode);
            string shMigratedMode;
            var shMigrated = TryReadString(v, "voiceShortcutMode", out shMigratedMode);
            var lpModeValue = lpMigratedMode ?? ShortcutRightAlt;
            var shModeValue = shMigratedMode ?? ShortcutRightAltSpace;
            // Working copies start from the current values, so a missing binding object or field
            // keeps what the view model already has.
            var lpMod = voiceLongPressShortcutModifier;
            var lpKey = voiceLongPressShortcutKey;
            var shMod = voiceShortcutModifier;
            var shKey = voiceShortcutKey;
            IDictionary<string, object> shortcutBinding;
            // Fields are read one by one, so a binding object lacking keyCode still updates
            // modifierFlags.
            if (TryGetObject(v, "voiceShortcut", out shortcutBinding))
            {
                shMod = ReadInt(shortcutBinding, "modifierFlags", shMod);
                shKey = ReadInt(shortcutBinding, "keyCode", shKey);
            }
            IDictionary<string, object> longPressBinding;
            if (TryGetObject(v, "voiceLongPressShortcut", out longPressBinding))
            {
                lpMod = ReadInt(longPressBinding, "modifierFlags", lpMod);
                lpKey = ReadInt(longPressBinding, "keyCode", lpKey);
            }

            var manualMod = manualTextShortcutModifier;
            var manualKey = manualTextShortcutKey;
            IDictionary<string, object> manualBinding;
            if (TryGetObject(v, "manualTextShortcut", out manualBinding))
            {
                manualMod = ReadInt(manualBinding, "modifierFlags", manualMod);
                manualKey = ReadInt(manualBinding, "keyCode", manualKey);
            }

            // Migration happens only when the legacy key holds a real string other than "null";
            // "null" is the marker this class writes once a binding replaces the mode. For
            // example, voiceShortcutMode "left_ctrl_win" yields 16650 and key 0, whatever
            // voiceShortcut holds.
            var doLpMigrate = lpMigrated && lpMigratedMode != null && lpMigratedMode != "null";
            var doShMigrate = shMigrated && shMigratedMode != null && shMigratedMode != "null";
            if (doLpMigrate) { LegacyToBinding(lpModeValue, out lpMod, out lpKey); }
            if (doShMigrate) { LegacyToBinding(shModeValue, out shMod, out shKey); }

            // Every setter below runs under suppressPatch, so loading never writes back or tracks.
            suppressPatch = true;
            try
            {
                PunctuationMode = ReadString(v, "punctuationPostProcessMode", punctuationMode);
                // Unlike the other fields, a missing inputMode falls back to "realtime" rather
                // than the current value. It is applied before inputModeUserModified is read, but
                // under suppressPatch TryApplyInputMode never reads that flag.
                InputMode = ReadString(v, "inputMode", "realtime");
                inputModeUserModified = ReadBool(v, "inputModeUserModified", false);
                SpaceBetweenZhAndNum = ReadBool(v, "enableSpaceBetweenZhAndNum", spaceBetweenZhAndNum);
                SpaceAtNewline = ReadInt(v, "spaceAtNewline", spaceAtNewline);
                SmartTextEnabled = ReadBool(v, "smartTextEnabled", smartTextEnabled);
                smartTextRestartTipShown = smartTextRestartTipShown || ReadBool(v, "smartTextRestartTipShown", false);
                // Only the id is stored here. The selected item follows at the next
                // RefreshMicrophones.
                selectedMicrophoneId = ReadString(v, "selectedMicrophoneId", selectedMicrophoneId);
                // The global voice fields are written directly, bypassing the setter, so a stored
                // Temporary never raises the confirmation. A missing enable key reads as off.
                globalVoiceShortcutEnabled = ReadBool(v, "enableGlobalVoiceShortcut", false);
                globalVoiceMode = ReadString(v, "globalVoiceMode", globalVoiceMode);
                OnPropertyChanged(nameof(GlobalVoiceSelection));
                OnPropertyChanged(nameof(GlobalVoiceSelectionDisplayText));
                OnPropertyChanged(nameof(IsGlobalVoiceOffSelected));
                OnPropertyChanged(nameof(IsGlobalVoiceContinuousSelected));
                OnPropertyChanged(nameof(IsGlobalVoiceTemporarySelected));

                // These setters still raise the conflict notifications, but SendShortcutPatch
                // returns because suppressPatch is set.
                VoiceLongPressShortcutModifier = lpMod;
                VoiceLongPressShortcutKey = lpKey;
                VoiceShortcutModifier = shMod;
                VoiceShortcutKey = shKey;

                // The manual setters return before ApplyManualShortcut while suppressPatch is set.
                ManualTextShortcutModifier = manualMod;
                ManualTextShortcutKey = manualKey;

                // The stored flag is kept only until UpdateShortcutConflictState below recomputes
                // it.
                hasShortcutConflict = ReadBool(v, "hasShortcutConflict", false);
            }
            finally
            {
                suppressPatch = false;
            }

            // The write-back runs after suppressPatch is lowered. It calls the client directly
            // without a reload, so it does not re-enter LoadFrom.
            if (doLpMigrate || doShMigrate)
            {
                ApplyMigrationBack(
                    lpMigrate: doLpMigrate,
                    lpMod: lpMod, lpKey: lpKey,
                    shMigrate: doShMigrate,
                    shMod: shMod, shKey: shKey);
            }

            // The flag is recomputed from the loaded bindings and the current keyboard shortcuts
            // without events or a patch, because LoadFrom also runs inside every successful write.
            UpdateShortcutConflictState(suppressNotification: true);
        }

        /// <summary>
        /// Absent key: false. Key holding null: true with a null value. String: true with the
        /// string. Any other type: false with null. Callers migrate only on a non-null string other
        /// than "null".
        /// </summary>
        private static bool TryReadString(IDictionary<string, object> src, string key, out string value)
        {
            value = null;
            object raw;
            if (!src.TryGetValue(key, out raw))
            {
                return false;
            }
            if (raw == null)
            {
                return true;
            }
            if (raw is string s)
            {
                value = s;
                return true;
            }
            return false;
        }

        /// <summary>
        /// right_alt gives 2049 with key 0, and right_alt_space uses the same flags plus a key
        /// code. left_ctrl_win gives 256|16384|2|8 = 16650 with key 0. none and unknown strings
        /// give 0/0.
        /// </summary>
        private static void LegacyToBinding(string mode, out int modifierFlags, out int keyCode)
        {
            switch (mode)
            {
                case ShortcutRightAlt:
                    modifierFlags = EXT_RALT | MOD_ALT;
                    keyCode = 0;
                    break;
                case ShortcutRightAltSpace:
                    modifierFlags = EXT_RALT | MOD_ALT;
                    keyCode = 0x20;
                    break;
                case ShortcutLeftCtrlWin:
                    modifierFlags = EXT_LCONTROL | EXT_LWIN | MOD_CONTROL | MOD_WIN;
                    keyCode = 0;
                    break;
                default:
                    modifierFlags = 0;
                    keyCode = 0;
                    break;
            }
        }

        /// <summary>
        /// Only the migrated halves are written, each with its new binding and the "null" mode
        /// marker, so the next LoadFrom does not convert again. If the write fails, the legacy mode
        /// stays stored and the conversion repeats on the next load.
        /// </summary>
        private void ApplyMigrationBack(
            bool lpMigrate, int lpMod, int lpKey,
            bool shMigrate, int shMod, int shKey)
        {
            var patchVoice = new Dictionary<string, object>(StringComparer.Ordinal);
            if (lpMigrate)
            {
                patchVoice["voiceLongPressShortcut"] = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["modifierFlags"] = lpMod,
                    ["keyCode"] = lpKey
                };
                patchVoice["voiceLongPressShortcutMode"] = "null";
            }
            if (shMigrate)
            {
                patchVoice["voiceShortcut"] = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["modifierFlags"] = shMod,
                    ["keyCode"] = shKey
                };
                patchVoice["voiceShortcutMode"] = "null";
            }
            var wrapper = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["voice"] = patchVoice
            };
            try
            {
                client.ApplyPatch(wrapper);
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
            MicrophoneListResult listResult;
            try
            {
                // If listing fails, the current list and selection stay as they are.
                listResult = client.GetMicrophoneList();
                LastError = string.Empty;
            }
            catch (Exception ex)
            {
                LastError = SettingsErrorMapper.ToUserMessage(ex, "settings.getMicrophoneList failed");
                errorSink?.Invoke("settings.getMicrophoneList failed", ex);
                return;
            }

            // The store's choice overrides the local id only when it is non-empty.
            if (!string.IsNullOrEmpty(listResult.SelectedMicrophoneId))
            {
                selectedMicrophoneId = listResult.SelectedMicrophoneId;
            }

            var previousSelection = SelectedMicrophone;
            var previousSelectedId = previousSelection?.Id;
            var previousAmplitude = previousSelection?.Amplitude ?? 0.0;
            // The remembered device is used when present, else the first device. For example, with
            // devices [A, B] and remembered id C, A is chosen; with no devices the result is null.
            var selectedDevice = listResult.Devices.FirstOrDefault(device => device.Id == selectedMicrophoneId)
                ?? listResult.Devices.FirstOrDefault();
            var postRefreshSelectedId = selectedDevice?.Id;
            // Ids are compared, not items, because every item is recreated below.
            var selectionChanged = !string.Equals(previousSelectedId, postRefreshSelectedId, StringComparison.Ordinal);
            // The meter switch is bracketed only when the picker is open, the chosen id differs,
            // and the meter has not reported itself unsupported.
            var switching = isMicrophonePickerOpen && selectionChanged && !micMeter.Unsupported;
            if (switching)
            {
                micMeter.BeginSwitch();
                if (previousSelection != null) { previousSelection.Amplitude = 0.0; }
            }

            // SelectedMicrophone is assigned inside this block, so it takes the suppressed path:
            // no patch, no tracking, no meter switch of its own.
            suppressMicrophonePatch = true;
            try
            {
                // The list is rebuilt from scratch, so previous item objects are no longer in
                // Microphones.
                Microphones.Clear();
                foreach (var device in listResult.Devices)
                {
                    Microphones.Add(new MicrophoneItemViewModel(device.Id, device.Name, device.IsDefault));
                }
                var sel = Microphones.FirstOrDefault(m => m.Id == selectedMicrophoneId);
                if (sel == null)
                {
                    sel = Microphones.FirstOrDefault();
                }

                SelectedMicrophone = sel;
                // When the same device stays selected, the new item inherits the old level instead
                // of the zero the setter assigned.
                if (!selectionChanged && sel != null)
                {
                    sel.Amplitude = previousAmplitude;
                }
            }
            finally
            {
                suppressMicrophonePatch = false;
            }

            if (switching)
            {
                // Pairs with the BeginSwitch above. An empty id is passed when the refreshed list
                // is empty.
                micMeter.CommitSwitch(SelectedMicrophone?.Id ?? string.Empty);
            }
        }

        public int VoiceShortcutModifier
        {
            get => voiceShortcutModifier;
            set
            {
                // Each setter sends its own patch holding both fields of the binding, so changing
                // modifier and key through the setters sends two writes; UpdateHandsFreeShortcut
                // writes both with one.
                if (!SetProperty(ref voiceShortcutModifier, value)) return;
                OnVoiceShortcutChanged(isLongPress: false);
            }
        }

        public int VoiceShortcutKey
        {
            get => voiceShortcutKey;
            set
            {
                if (!SetProperty(ref voiceShortcutKey, value)) return;
                OnVoiceShortcutChanged(isLongPress: false);
            }
        }

        public int VoiceLongPressShortcutModifier
        {
            get => voiceLongPressShortcutModifier;
            set
            {
                if (!SetProperty(ref voiceLongPressShortcutModifier, value)) return;
                OnVoiceShortcutChanged(isLongPress: true);
            }
        }

        public int VoiceLongPressShortcutKey
        {
            get => voiceLongPressShortcutKey;
            set
            {
                if (!SetProperty(ref voiceLongPressShortcutKey, value)) return;
                OnVoiceShortcutChanged(isLongPress: true);
            }
        }

        /// <summary>
        /// The manual shortcut's conflict state and its list of other shortcuts both depend on the
        /// voice bindings.
        /// </summary>
        private void OnVoiceShortcutChanged(bool isLongPress)
        {
            OnPropertyChanged(nameof(ManualTextOtherShortcuts));
            OnPropertyChanged(nameof(HasManualTextShortcutConflict));
            SendShortcutPatch(isLongPress);
        }

        private void SendShortcutPatch(bool isLongPress)
        {
            // Either flag stops the write. _suppressShortcutPatch is raised by the Update methods
            // that send their own combined patch.
            if (suppressPatch || _suppressShortcutPatch) return;

            var field = isLongPress ? "voiceLongPressShortcut" : "voiceShortcut";
            var modeField = isLongPress ? "voiceLongPressShortcutMode" : "voiceShortcutMode";
            var modifierFlags = isLongPress ? voiceLongPressShortcutModifier : voiceShortcutModifier;
            var keyCode = isLongPress ? voiceLongPressShortcutKey : voiceShortcutKey;

            var binding = new Dictionary<string, object> { ["modifierFlags"] = modifierFlags, ["keyCode"] = keyCode };
            // Writing "null" to the mode field marks the legacy mode as replaced, so LoadFrom will
            // not migrate it again.
            var voice = new Dictionary<string, object> { [field] = binding, [modeField] = "null" };
            var patch = new Dictionary<string, object> { ["voice"] = voice };
            ApplyPatchAndReload(patch);
        }

        /// <summary>
        /// Both fields are set directly, then one patch carries the pair. Going through the setters
        /// would send a first patch with the new modifier and the old key.
        /// </summary>
        public void UpdateLongPressShortcut(int modifierFlags, int keyCode)
        {
            _suppressShortcutPatch = true;
            try
            {
                SetProperty(ref voiceLongPressShortcutModifier, modifierFlags, nameof(VoiceLongPressShortcutModifier));
                SetProperty(ref voiceLongPressShortcutKey, keyCode, nameof(VoiceLongPressShortcutKey));
            }
            finally { _suppressShortcutPatch = false; }

            // These notifications are raised by hand because writing the fields directly skips
            // OnVoiceShortcutChanged.
            OnPropertyChanged(nameof(ManualTextOtherShortcuts));
            OnPropertyChanged(nameof(HasManualTextShortcutConflict));

            var binding = new Dictionary<string, object>
            {
                ["modifierFlags"] = modifierFlags,
                ["keyCode"] = keyCode
            };
            var voice = new Dictionary<string, object>
            {
                ["voiceLongPressShortcut"] = binding,
                ["voiceLongPressShortcutMode"] = "null"
            };
            var patch = new Dictionary<string, object>
            {
                ["voice"] = voice
            };
            ApplyPatchAndReload(patch);
        }

        /// <summary>
        /// Same single-patch approach as UpdateLongPressShortcut, for the hands-free binding.
        /// </summary>
        public void UpdateHandsFreeShortcut(int modifierFlags, int keyCode)
        {
            _suppressShortcutPatch = true;
            try
            {
                SetProperty(ref voiceShortcutModifier, modifierFlags, nameof(VoiceShortcutModifier));
                SetProperty(ref voiceShortcutKey, keyCode, nameof(VoiceShortcutKey));
            }
            finally { _suppressShortcutPatch = false; }
            OnPropertyChanged(nameof(ManualTextOtherShortcuts));
            OnPropertyChanged(nameof(HasManualTextShortcutConflict));

            var binding = new Dictionary<string, object>
            {
                ["modifierFlags"] = modifierFlags,
                ["keyCode"] = keyCode
            };
            var voice = new Dictionary<string, object>
            {
                ["voiceShortcut"] = binding,
                ["voiceShortcutMode"] = "null"
            };
            var patch = new Dictionary<string, object>
            {
                ["voice"] = voice
            };
            ApplyPatchAndReload(patch);
        }

        // ===== 手动整理快捷键 Alt+` =====

        public int ManualTextShortcutModifier
        {
            get => manualTextShortcutModifier;
            set
            {
                // The old pair is captured before SetProperty overwrites it, for telemetry and for
                // rollback if the write fails.
                var previousMod = manualTextShortcutModifier;
                var previousKey = manualTextShortcutKey;
                if (!SetProperty(ref manualTextShortcutModifier, value)) return;
                // While suppressed, only the field changes; LoadFrom relies on this.
                if (suppressPatch || _suppressShortcutPatch) return;
                ApplyManualShortcut(value, manualTextShortcutKey, previousMod, previousKey);
            }
        }

        public int ManualTextShortcutKey
        {
            get => manualTextShortcutKey;
            set
            {
                var previousMod = manualTextShortcutModifier;
                var previousKey = manualTextShortcutKey;
                if (!SetProperty(ref manualTextShortcutKey, value)) return;
                if (suppressPatch || _suppressShortcutPatch) return;
                ApplyManualShortcut(manualTextShortcutModifier, value, previousMod, previousKey);
            }
        }

        /// <summary>
        /// Computed on every read, so it reflects keyboard and voice changes without a stored flag.
        /// </summary>
        public bool HasManualTextShortcutConflict => IsManualTextShortcutConflicted();

        public void UpdateManualShortcut(int modifierFlags, int keyCode, string actionType = "edit")
        {
            // The current binding becomes the old pair for telemetry and rollback. actionType is
            // forwarded to telemetry and defaults to "edit".
            ApplyManualShortcut(modifierFlags, keyCode, manualTextShortcutModifier, manualTextShortcutKey, actionType);
        }

        public void ReportManualShortcutValidationFailed(string reason)
        {
            ManualTextOrganizeTelemetry.ReportShortcutValidationFailed(trackAction, reason);
        }

        private void ApplyManualShortcut(int modifierFlags, int keyCode, int oldModifier, int oldKey, string actionType = "edit")
        {
            // 临时抑制 Modifier/Key setter 的提交，否则下面显式 ApplyPatchAndReload 会再发一次
            // （不同字段名 manualTextShortcutModifier/Key，setter 会与显式 patch 重复传输）
            _suppressShortcutPatch = true;
            try
            {
                SetProperty(ref manualTextShortcutModifier, modifierFlags, nameof(ManualTextShortcutModifier));
                SetProperty(ref manualTextShortcutKey, keyCode, nameof(ManualTextShortcutKey));
            }
            finally { _suppressShortcutPatch = false; }
            // OtherShortcuts includes the manual binding, so it changes with it.
            OnPropertyChanged(nameof(HasManualTextShortcutConflict));
            OnPropertyChanged(nameof(OtherShortcuts));

            var binding = new Dictionary<string, object>
            {
                ["modifierFlags"] = modifierFlags,
                ["keyCode"] = keyCode
            };
            var voice = new Dictionary<string, object>
            {
                ["manualTextShortcut"] = binding
            };
            var patch = new Dictionary<string, object>
            {
                ["voice"] = voice
            };
            // Telemetry reports the old and new pairs only after a saved change outside
            // suppression.
            if (ApplyPatchAndReload(patch) && !suppressPatch)
            {
                ManualTextOrganizeTelemetry.ReportShortcutChanged(
                    trackAction,
                    oldModifier,
                    oldKey,
                    modifierFlags,
                    keyCode,
                    actionType,
                    entrySourceProvider?.Invoke());
            }
            else if (!suppressPatch)
            {
                // SetProperty 不知道 ApplyPatchAndReload 失败 → 这里将属性回滚到旧值，
                // 避免 ViewModel 与 Core 状态不一致（UI 仍显示用户捕获的新值但 Core 没保存）
                _suppressShortcutPatch = true;
                try
                {
                    SetProperty(ref manualTextShortcutModifier, oldModifier, nameof(ManualTextShortcutModifier));
                    SetProperty(ref manualTextShortcutKey, oldKey, nameof(ManualTextShortcutKey));
                }
                finally { _suppressShortcutPatch = false; }
                OnPropertyChanged(nameof(HasManualTextShortcutConflict));
                OnPropertyChanged(nameof(OtherShortcuts));
            }
        }

        private bool ApplyPatchAndReload(IDictionary<string, object> patch)
        {
            // Returns false while suppressed, unlike SendPatch, so callers that roll back on false
            // never run their rollback during a load.
            if (suppressPatch) { return false; }
            var previousConflict = hasShortcutConflict;
            try
            {
                // 伴随更新：在同一个 patch 中写回 hasShortcutConflict（原子落盘）
                var hasVoiceConflict = IsShortcutConflicted(voiceShortcutModifier, voiceShortcutKey);
                // Only the voice and long-press bindings feed the flag; the manual binding's own
                // conflict is not included.
                var hasLongPressConflict = IsShortcutConflicted(voiceLongPressShortcutModifier, voiceLongPressShortcutKey);
                var hasConflict = hasVoiceConflict || hasLongPressConflict;

                IDictionary<string, object> voiceSub;
                // The flag is merged into the caller's voice dictionary, which is mutated. If the
                // entry is missing or not an IDictionary<string, object>, a new dictionary
                // replaces it.
                if (patch.ContainsKey("voice")
                    && patch["voice"] is IDictionary<string, object> existingVoice)
                {
                    voiceSub = existingVoice;
                }
                else
                {
                    voiceSub = new Dictionary<string, object>(StringComparer.Ordinal);
                    patch["voice"] = voiceSub;
                }
                voiceSub["hasShortcutConflict"] = hasConflict;
                // The field is updated before the write so a failure can restore previousConflict.
                // A successful reload recomputes it anyway.
                hasShortcutConflict = hasConflict;

                var result = client.ApplyPatch(patch);
                LastError = string.Empty;
                // Reloading the reply lets every field reflect what the store accepted. Any setter
                // it triggers is suppressed.
                LoadFrom(result);

                OnPropertyChanged(nameof(HasVoiceShortcutConflict));
                OnPropertyChanged(nameof(HasLongPressShortcutConflict));
                return true;
            }
            catch (Exception ex)
            {
                // 写入失败 → 回滚 ViewModel 状态
                hasShortcutConflict = previousConflict;
                OnPropertyChanged(nameof(HasVoiceShortcutConflict));
                OnPropertyChanged(nameof(HasLongPressShortcutConflict));
                LastError = SettingsErrorMapper.ToUserMessage(ex, "settings.update failed");
                errorSink?.Invoke("settings.update failed", ex);
                return false;
            }
        }

        public void SetKeyboardReference(KeyboardSettingsViewModel keyboard)
        {
            if (keyboardVm != null)
            {
                // The handler is detached from the old view model first, so replacing the
                // reference never leaves two subscriptions.
                keyboardVm.PropertyChanged -= OnKeyboardVmPropertyChanged;
            }
            keyboardVm = keyboard;
            if (keyboardVm != null)
            {
                keyboardVm.PropertyChanged += OnKeyboardVmPropertyChanged;
            }
            OnPropertyChanged(nameof(OtherShortcuts));
            OnPropertyChanged(nameof(ManualTextOtherShortcuts));
            // Unlike LoadFrom, this recomputation raises events and writes the flag if it changed.
            UpdateShortcutConflictState();
        }

        private void OnKeyboardVmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these four keyboard options change which IME shortcuts are enabled, so other
            // property changes are ignored.
            if (e.PropertyName == nameof(KeyboardSettingsViewModel.UseShiftToSwitchLanguage)
                || e.PropertyName == nameof(KeyboardSettingsViewModel.UseCtrlToSwitchLanguage)
                || e.PropertyName == nameof(KeyboardSettingsViewModel.EnableFullHalfHotkey)
                || e.PropertyName == nameof(KeyboardSettingsViewModel.EnablePunctuationHotkey))
            {
                OnPropertyChanged(nameof(OtherShortcuts));
                OnPropertyChanged(nameof(ManualTextOtherShortcuts));
                UpdateShortcutConflictState();
            }
        }

        /// <summary>
        /// True only when the stored flag is set and the voice binding itself still collides; a
        /// conflict on the long-press binding alone leaves this false.
        /// </summary>
        public bool HasVoiceShortcutConflict => hasShortcutConflict && IsShortcutConflicted(voiceShortcutModifier, voiceShortcutKey);

        public bool HasLongPressShortcutConflict => hasShortcutConflict && IsShortcutConflicted(voiceLongPressShortcutModifier, voiceLongPressShortcutKey);

        private bool IsShortcutConflicted(int mods, int vk)
        {
            // 0/0 is an unbound shortcut and never conflicts.
            if (mods == 0 && vk == 0)
            {
                return false;
            }

            if (keyboardVm != null)
            {
                foreach (var s in keyboardVm.GetEnabledImeShortcuts())
                {
                    if (ShortcutConflictDetector.SamePhysicalShortcut(s.Item1, s.Item2, mods, vk))
                        return true;
                }
            }

            // The manual binding is checked after the IME shortcuts. The voice and long-press
            // bindings are not compared with each other.
            if (ShortcutConflictDetector.SamePhysicalShortcut(manualTextShortcutModifier, manualTextShortcutKey, mods, vk))
                return true;

            return false;
        }

        private bool IsManualTextShortcutConflicted()
        {
            var manualMods = manualTextShortcutModifier;
            var manualVk = manualTextShortcutKey;
            // An unbound manual shortcut never conflicts.
            if (manualMods == 0 && manualVk == 0) return false;

            if (keyboardVm != null)
            {
                foreach (var s in keyboardVm.GetEnabledImeShortcuts())
                {
                    if (ShortcutConflictDetector.SamePhysicalShortcut(s.Item1, s.Item2, manualMods, manualVk))
                        return true;
                }
            }

            if (ShortcutConflictDetector.SamePhysicalShortcut(voiceShortcutModifier, voiceShortcutKey, manualMods, manualVk))
                return true;
            if (ShortcutConflictDetector.SamePhysicalShortcut(voiceLongPressShortcutModifier, voiceLongPressShortcutKey, manualMods, manualVk))
                return true;

            return false;
        }

        private void UpdateShortcutConflictState(bool suppressNotification = false)
        {
            var hasVoiceConflict = IsShortcutConflicted(voiceShortcutModifier, voiceShortcutKey);
            var hasLongPressConflict = IsShortcutConflicted(voiceLongPressShortcutModifier, voiceLongPressShortcutKey);
            var hasConflict = hasVoiceConflict || hasLongPressConflict;
            // The change is detected before the field is overwritten, so the store is written only
            // when the flag flips.
            var changed = hasShortcutConflict != hasConflict;
            hasShortcutConflict = hasConflict;

            if (!suppressNotification)
            {
                OnPropertyChanged(nameof(HasVoiceShortcutConflict));
                OnPropertyChanged(nameof(HasLongPressShortcutConflict));
                OnPropertyChanged(nameof(HasManualTextShortcutConflict));

                if (changed)
                {
                    var voice = new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["hasShortcutConflict"] = hasConflict
                    };
                    var patch = new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["voice"] = voice
                    };
                    // Written directly, without a reload, so this never re-enters LoadFrom. A
                    // failure goes only to errorSink; LastError and the local flag stay as they
                    // are.
                    try { client.ApplyPatch(patch); }
                    catch (Exception ex) { errorSink?.Invoke("settings.updateShortcutConflict failed", ex); }
                }
            }
        }

        public IEnumerable<Tuple<int, int>> OtherShortcuts
        {
            get
            {
                // A fresh list is built on every read, holding the enabled IME shortcuts plus the
                // manual binding when it is bound.
                var list = new List<Tuple<int, int>>();
                if (keyboardVm != null)
                {
                    foreach (var s in keyboardVm.GetEnabledImeShortcuts())
                    {
                        list.Add(s);
                    }
                }

                if (manualTextShortcutModifier != 0 || manualTextShortcutKey != 0)
                    list.Add(Tuple.Create(manualTextShortcutModifier, manualTextShortcutKey));

                return list;
            }
        }

        public IEnumerable<Tuple<int, int>> ManualTextOtherShortcuts
        {
            get
            {
                // Same as OtherShortcuts, but lists the voice and long-press bindings that are not
                // 0/0 instead of the manual one.
                var list = new List<Tuple<int, int>>();
                if (keyboardVm != null)
                {
                    foreach (var s in keyboardVm.GetEnabledImeShortcuts())
                    {
                        list.Add(s);
                    }
                }

                if (voiceShortcutModifier != 0 || voiceShortcutKey != 0)
                    list.Add(Tuple.Create(voiceShortcutModifier, voiceShortcutKey));
                if (voiceLongPressShortcutModifier != 0 || voiceLongPressShortcutKey != 0)
                    list.Add(Tuple.Create(voiceLongPressShortcutModifier, voiceLongPressShortcutKey));

                return list;
            }
        }

        private bool SendPatch(string field, object value)
        {
            // Suppressed calls count as success, so load-time setters never see a failure and
            // never roll back.
            if (suppressPatch) { return true; }
            var voice = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                [field] = value
            };
            // Any save of inputMode also marks it user-modified, which changes how
            // TryApplyInputMode treats an unchanged value later.
            if (field == "inputMode")
            {
                voice["inputModeUserModified"] = true;
            }
            var patch = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["voice"] = voice
            };
            try
            {
                var result = client.ApplyPatch(patch);
                LastError = string.Empty;
                // The reply is loaded before true is returned, so callers see the store's values.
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

        private static IDictionary<string, object> ReadDict(IDictionary<string, object> src, string key)
        {
            object raw;
            // Returns null when the key is absent or its value is not a dictionary.
            return src.TryGetValue(key, out raw) && raw is IDictionary<string, object> d ? d : null;
        }

        private static string ReadString(IDictionary<string, object> src, string key, string fallback)
        {
            object raw;
            // A missing key, a stored null or a non-string value all yield the fallback.
            return src.TryGetValue(key, out raw) && raw is string s ? s : fallback;
        }

        private static bool ReadBool(IDictionary<string, object> src, string key, bool fallback)
        {
            object raw;
            // Accepts bool, int or long; integers are true when non-zero, so 2 gives true and 0L
            // gives false. Strings and doubles fall back.
            if (src.TryGetValue(key, out raw) && raw is bool b) return b;
            if (src.TryGetValue(key, out raw) && raw is int i) return i != 0;
            if (src.TryGetValue(key, out raw) && raw is long l) return l != 0;
            return fallback;
        }

        private static int ReadInt(IDictionary<string, object> src, string key, int fallback)
        {
            object raw;
            if (src.TryGetValue(key, out raw))
            {
                // Conversions: long is cast in the default unchecked context, keeping the low 32
                // bits; true gives 1; 2.9 truncates to 2 and -1.5 to -1; "12" parses to 12, while
                // "1.5" fails to parse and yields the fallback.
                if (raw is int i) return i;
                if (raw is long l) return (int)l;
                if (raw is bool b) return b ? 1 : 0;
                if (raw is double d) return (int)d;
                if (raw is string s && int.TryParse(s, out int parsed)) return parsed;
            }
            return fallback;
        }

        private static bool TryGetObject(IDictionary<string, object> src, string key, out IDictionary<string, object> obj)
        {
            obj = null;
            // A null source or key yields false with obj null, as does a value that is not an
            // IDictionary<string, object>.
            if (src == null || key == null) { return false; }
            object raw;
            if (!src.TryGetValue(key, out raw)) { return false; }
            obj = raw as IDictionary<string, object>;
            return obj != null;
        }
    }
}
