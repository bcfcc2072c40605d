/*
 * Keeps an observable, editable copy of the keyboard input-method settings and keeps it in step
 * with a settings service through ISettingsClient. On a real change, most property setters send a
 * patch of the form {"keyboard": {field: value}}. SendPatchAndApply applies that patch and feeds
 * the returned snapshot back through LoadFrom, so the fields end up matching what the service
 * stored. The shared suppressPatch flag is raised by LoadFrom and by the combined Select* methods;
 * while it is set, the setters they drive only update fields and raise notifications, and send no
 * patches or tracking. Fuzzy-pinyin toggles are the exception: they only update a bit mask, which
 * is sent when CommitFuzzySettings is called. Switch changes are reported through
 * SettingSwitchTracker as old/new state strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MellaRix.Settings.ViewModels.Base;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.Track;

namespace MellaRix.Settings.ViewModels.Keyboard
{
    /// <summary>
    /// All state lives in private fields behind observable properties. The client is the only route
    /// to the service. errorSink, trackAction and entrySourceProvider are optional hooks, and each
    /// is null-checked with ?. at the point of use.
    /// </summary>
    public sealed class KeyboardSettingsViewModel : ObservableObject
    {
        /// <summary>
        /// These are the values of keyboardType_v3. The Is*Selected properties and
        /// CurrentInputModeState compare them by plain string equality, so any other string loaded
        /// from a snapshot is kept unchanged and selects none of the three.
        /// </summary>
        public const string KeyboardTypePinyin = "pinyin";
        public const string KeyboardTypeShuangpin = "shuangpin";
        public const string KeyboardTypeWubi = "wubi";

        /// <summary>
        /// Scheme values sent as shuangpinScheme_v3 and wubiScheme. WubiScheme86 is the only Wubi
        /// scheme the code itself writes, in SelectWubiInput.
        /// </summary>
        public const string ShuangpinSchemeXiaohe = "xiaohe";
        public const string ShuangpinSchemeZiranma = "ziranma";
        public const string WubiScheme86 = "86";

        /// <summary>
        /// The client is required. errorSink, trackAction and entrySourceProvider may be null, and
        /// every call to them is guarded.
        /// </summary>
        private readonly ISettingsClient client;
        private readonly Action<string, Exception> errorSink;
        private readonly Action<string, string>? trackAction;
        private readonly Func<string>? entrySourceProvider;
        /// <summary>
        /// While true, setters still assign fields and raise PropertyChanged, but SendPatch,
        /// SendTurnPagePatch, SendRecommendationPatch, SendMultiPatch and the tracking reports all
        /// do nothing. It is set around LoadFrom and the two Select*Input combinations and cleared
        /// in their finally blocks. If it stayed true by mistake, every later user edit would
        /// silently stop reaching the service.
        /// </summary>
        private bool suppressPatch;

        /// <summary>
        /// These initial values apply until the first LoadFrom. They also act as fallbacks there,
        /// because LoadFrom passes the current field value as the default for most missing keys.
        /// </summary>
        private string keyboardType = KeyboardTypeShuangpin;
        private string shuangpinScheme = ShuangpinSchemeXiaohe;
        private string wubiScheme = WubiScheme86;
        private bool wubiCodeHint = true;
        private bool wubiPinyinMix = true;
        private bool wubiFourthCodeUniqueCommit = true;
        private bool wubiFifthCodeCommit = false;
        private bool useShiftToSwitchLanguage = true;
        private bool useCtrlToSwitchLanguage = false;
        private bool enableFullHalfHotkey = false;
        private bool enablePunctuationHotkey = true;
        private bool defaultChinese = true;
        private bool defaultTraditional = false;
        private bool defaultFullshape = false;
        private bool enableFuzzy = false;
        /// <summary>
        /// Each bit mirrors one Fuzzy* bool: 0x1C7 = 0x01|0x02|0x04|0x40|0x80|0x100, which matches
        /// the six fuzzy fields below that start as true. Only SetFuzzyFlag and ApplyFuzzyFlags
        /// change it, and only CommitFuzzySettings sends it.
        /// </summary>
        private int fuzzyFlags = 0x1C7; // 默认: z/zh, c/ch, s/sh, an/ang, en/eng, in/ing
        private bool fuzzyZtoZh = true;
        private bool fuzzyCtoCh = true;
        private bool fuzzyStoSh = true;
        private bool fuzzyLtoN = false;
        private bool fuzzyFtoH = false;
        private bool fuzzyRtoL = false;
        private bool fuzzyAnToAng = true;
        private bool fuzzyEnToEng = true;
        private bool fuzzyInToIng = true;
        private bool fuzzyIanToIang = false;
        private bool fuzzyUanToUang = false;
        private bool fuzzyUnToOng = false;
        private bool fuzzyEngToOng = false;
        private bool fuzzyHuiToFei = false;
        private bool fuzzyHuangToWang = false;
        private bool enableCorrect = true;
        private bool useSlashToDunhao = true;
        private bool enablePuncDirectAfterDigit = true;
        private bool enableEnglishMode = true;
        private bool enableInlinePreedit = false;
        private bool enableEmoji = true;
        private bool enableKaomoji = true;
        private bool enableCloudCandidate = false;
        /// <summary>
        /// These flags change only through LoadFrom snapshots. The Emoji/Kaomoji setters send true
        /// for them alongside the new value, and they decide whether an enabled recommendation is
        /// tracked as "on" or "default_on".
        /// </summary>
        private bool hasUserModifiedEmojiRecommendation = false;
        private bool hasUserModifiedKaomojiRecommendation = false;
        private bool enableVMode = true;
        private bool turnPageBrackets = false;
        private bool turnPageCommaPeriod = false;
        private bool turnPageTab = false;
        private bool turnPageMinusEqual = true;
        private bool selectCandidateByPunctuation = false;
        private bool selectCandidateByCtrl = false;
        /// <summary>
        /// Empty after a successful patch. After a failure it holds the mapped user message until
        /// the next patch attempt; LoadFrom itself never clears it.
        /// </summary>
        private string lastError = string.Empty;
        /// <summary>
        /// Set only by UpdateSystemChEnHotkeyHint or by the top-level systemChEnHotkeyIsCtrlSpace
        /// snapshot key, and never sent back to the service.
        /// </summary>
        private bool systemChEnHotkeyIsCtrlSpace;

        public KeyboardSettingsViewModel(
            ISettingsClient client,
            Action<string, Exception>? errorSink = null,
            Action<string, string>? trackAction = null,
            Func<string>? entrySourceProvider = null)
        {
            // Fails fast on a null client, since every patch goes through it. The other three
            // arguments are simply stored and may stay null.
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.errorSink = errorSink;
            this.trackAction = trackAction;
            this.entrySourceProvider = entrySourceProvider;
        }

        /// <summary>
        /// Bound by the UI to show the most recent patch failure. Only SendPatchAndApply writes it.
        /// </summary>
        public string LastError
        {
            get => lastError;
            private set => SetProperty(ref lastError, value);
        }

        // 顶层: keyboardType_v3
        public string KeyboardType
        {
            get => keyboardType;
            // Order matters: store the field, notify the three Is*Selected flags, send the patch
            // (which may reload the whole snapshot), then report. For example, switching from
            // pinyin to shuangpin while the scheme is ziranma reports "pinyin" →
            // "shuangpin_ziran". During LoadFrom only the field and the notifications change.
            set
            {
                // Captured before SetProperty so the report can describe the mode being left.
                var oldValue = keyboardType;
                if (SetProperty(ref keyboardType, value))
                {
                    OnPropertyChanged(nameof(IsPinyinInputSelected));
                    OnPropertyChanged(nameof(IsShuangpinInputSelected));
                    OnPropertyChanged(nameof(IsWubiInputSelected));
                    SendPatch("keyboardType_v3", value);
                    if (!suppressPatch)
                    {
                        SettingSwitchTracker.Report(
                            trackAction,
                            "keyboard_input",
                            "input_mode",
                            string.Empty,
                            CurrentInputModeState(oldValue, shuangpinScheme),
                            CurrentInputModeState(value, shuangpinScheme));
                    }
                }
            }
        }

        /// <summary>
        /// Derived from keyboardType. The KeyboardType setter raises its change notification.
        /// </summary>
        public bool IsPinyinInputSelected => keyboardType == KeyboardTypePinyin;

        public bool IsShuangpinInputSelected => keyboardType == KeyboardTypeShuangpin;

        // 顶层: shuangpinScheme_v3
        public string ShuangpinScheme
        {
            get => shuangpinScheme;
            // The patch is sent whatever the current input type is, but tracking happens only
            // while shuangpin is active. For example, going from xiaohe to ziranma under shuangpin
            // reports "shuangpin_xiaohe" → "shuangpin_ziran", while the same change under pinyin
            // reports nothing.
            set
            {
                var oldScheme = shuangpinScheme;
                if (SetProperty(ref shuangpinScheme, value))
                {
                    OnPropertyChanged(nameof(IsXiaoheShuangpinSelected));
                    OnPropertyChanged(nameof(IsZiranmaShuangpinSelected));
                    OnPropertyChanged(nameof(ShuangpinSchemeDisplayName));
                    SendPatch("shuangpinScheme_v3", value);
                    if (!suppressPatch && keyboardType == KeyboardTypeShuangpin)
                    {
                        SettingSwitchTracker.Report(
                            trackAction,
                            "keyboard_input",
                            "input_mode",
                            string.Empty,
                            CurrentInputModeState(keyboardType, oldScheme),
                            CurrentInputModeState(keyboardType, value));
                    }
                }
            }
        }

        public bool IsXiaoheShuangpinSelected => shuangpinScheme == ShuangpinSchemeXiaohe;

        public bool IsZiranmaShuangpinSelected => shuangpinScheme == ShuangpinSchemeZiranma;

        /// <summary>
        /// Any scheme other than ziranma, including unknown strings from a snapshot, shows the
        /// Xiaohe name.
        /// </summary>
        public string ShuangpinSchemeDisplayName => shuangpinScheme switch
        {
            ShuangpinSchemeZiranma => "自然码",
            _ => "小鹤双拼",
        };

        /// <summary>
        /// Goes through the KeyboardType setter, so it sends a one-field patch and reports the mode
        /// switch. shuangpinScheme is left as it was.
        /// </summary>
        public void SelectPinyinInput()
        {
            KeyboardType = KeyboardTypePinyin;
        }

        /// <summary>
        /// Changes only the type. The scheme stored earlier stays in effect and appears in the
        /// tracking state.
        /// </summary>
        public void SelectShuangpinInput()
        {
            KeyboardType = KeyboardTypeShuangpin;
        }

        /// <summary>
        /// 用户在输入方式对话框同时选中"双拼输入" + 双拼方案(小鹤/自然码)时调用。
        /// </summary>
        public void SelectShuangpinScheme(string scheme)
        {
            // Any other input, for example null or "abc", is treated as xiaohe before the
            // comparison below.
            if (scheme != ShuangpinSchemeXiaohe && scheme != ShuangpinSchemeZiranma)
            {
                scheme = ShuangpinSchemeXiaohe; // 兜底:非法值按默认小鹤
            }
            // 当前已经是双拼 + 该方案时不打扰
            if (keyboardType == KeyboardTypeShuangpin && shuangpinScheme == scheme)
            {
                return;
            }

            // Captured before the setters run, because they overwrite both fields.
            var oldMode = CurrentInputModeState(keyboardType, shuangpinScheme);

            // 抑制中间态 patch,只发一次全量
            suppressPatch = true;
            // Inside try, both setters only update fields and notifications. The finally makes
            // sure the flag is cleared even if a setter throws; otherwise all later edits would
            // stop sending patches.
            try
            {
                KeyboardType = KeyboardTypeShuangpin;
                ShuangpinScheme = scheme;
            }
            finally
            {
                suppressPatch = false;
            }
            // One report covers the combined switch. For example, pinyin with xiaohe stored, then
            // choosing ziranma, reports "pinyin" → "shuangpin_ziran".
            SettingSwitchTracker.Report(
                trackAction,
                "keyboard_input",
                "input_mode",
                string.Empty,
                oldMode,
                CurrentInputModeState(KeyboardTypeShuangpin, scheme));
            // Type and scheme go in a single keyboard patch, so the service sees both at once. The
            // returned snapshot is then reloaded through SendPatchAndApply.
            var keyboardValues = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["keyboardType_v3"] = KeyboardTypeShuangpin,
                ["shuangpinScheme_v3"] = scheme,
            };
            var patch = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["keyboard"] = keyboardValues,
            };
            SendPatchAndApply(patch);
        }

        public bool IsWubiInputSelected => keyboardType == KeyboardTypeWubi;

        /// <summary>
        /// Sends "wubiScheme" on change and has no tracking. SelectWubiInput and LoadFrom are the
        /// code paths that set it.
        /// </summary>
        public string WubiScheme
        {
            get => wubiScheme;
            set
            {
                if (SetProperty(ref wubiScheme, value))
                {
                    OnPropertyChanged(nameof(WubiSchemeDisplayName));
                    SendPatch("wubiScheme", value);
                }
            }
        }

        /// <summary>
        /// A constant that does not depend on wubiScheme.
        /// </summary>
        public string WubiSchemeDisplayName => "86 五笔";

        public bool WubiCodeHint
        {
            get => wubiCodeHint;
            set
            {
                if (SetProperty(ref wubiCodeHint, value))
                {
                    SendPatch("showWubiCandidateHint", value);
                    // A real change implies the previous value was !value, so the report pairs
                    // BoolState(!value) with BoolState(value), for example "0" → "1". It comes
                    // after the patch and is skipped while suppressPatch is set. The same pattern
                    // repeats in the other tracked toggles below.
                    if (!suppressPatch)
                    {
                        SettingSwitchTracker.Report(
                            trackAction,
                            "keyboard_input",
                            "wubi_function_setting",
                            "wubi_code_hint",
                            BoolState(!value),
                            BoolState(value));
                    }
                }
            }
        }

        public bool WubiPinyinMix
        {
            get => wubiPinyinMix;
            set
            {
                if (SetProperty(ref wubiPinyinMix, value))
                {
                    // The service key ("enableWubiPinyinMix") and the tracking subtype
                    // ("wubi_pinyin_mix") are separate strings. Renaming one does not affect the
                    // other.
                    SendPatch("enableWubiPinyinMix", value);
                    if (!suppressPatch)
                    {
                        SettingSwitchTracker.Report(
                            trackAction,
                            "keyboard_input",
                            "wubi_function_setting",
                            "wubi_pinyin_mix",
                            BoolState(!value),
                            BoolState(value));
                    }
                }
            }
        }

        public bool WubiFourthCodeUniqueCommit
        {
            get => wubiFourthCodeUniqueCommit;
            set
            {
                if (SetProperty(ref wubiFourthCodeUniqueCommit, value))
                {
                    SendPatch("enableWubiFourthCodeUniqueAutoCommit", value);
                    if (!suppressPatch)
                    {
                        SettingSwitchTracker.Report(
                            trackAction,
                            "keyboard_input",
                            "wubi_function_setting",
                            "wubi_fourth_code_unique_commit",
                            BoolState(!value),
                            BoolState(value));
                    }
                }
            }
        }

        public bool WubiFifthCodeCommit
        {
            get => wubiFifthCodeCommit;
            set
            {
                if (SetProperty(ref wubiFifthCodeCommit, value))
                {
                    // The service key and the tracking subtype differ here
                    // ("enableWubiFifthCodeAutoCommit" against "wubi_fifth_code_first_commit"), so
                    // both must be kept as written.
                    SendPatch("enableWubiFifthCodeAutoCommit", value);
                    if (!suppressPatch)
                    {
                        SettingSwitchTracker.Report(
                            trackAction,
                            "keyboard_input",
                            "wubi_function_setting",
                            "wubi_fifth_code_first_commit",
                            BoolState(!value),
                            BoolState(value));
                    }
                }
            }
        }

        public void SelectWubiInput()
        {
            // If Wubi is already selected, nothing is sent or reported, even if wubiScheme is not
            // 86.
            if (keyboardType == KeyboardTypeWubi)
            {
                return;
            }

            var oldMode = CurrentInputModeState(keyboardType, shuangpinScheme);

            suppressPatch = true;
            try
            {
                KeyboardType = KeyboardTypeWubi;
                // The scheme is forced to 86 together with the type, inside the same suppressed
                // block.
                WubiScheme = WubiScheme86;
            }
            finally
            {
                suppressPatch = false;
            }
            // CurrentInputModeState ignores the scheme argument for wubi, so the new state is
            // always "wubi_86".
            SettingSwitchTracker.Report(
                trackAction,
                "keyboard_input",
                "input_mode",
                string.Empty,
                oldMode,
                CurrentInputModeState(KeyboardTypeWubi, shuangpinScheme));
            // Both keys go in a single keyboard patch, and the service snapshot is reloaded
            // afterwards.
            var keyboardValues = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["keyboardType_v3"] = KeyboardTypeWubi,
                ["wubiScheme"] = WubiScheme86,
            };
            var patch = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["keyboard"] = keyboardValues,
            };
            SendPatchAndApply(patch);
        }

        public bool SystemChEnHotkeyIsCtrlSpace
        {
            get => systemChEnHotkeyIsCtrlSpace;
            private set => SetProperty(ref systemChEnHotkeyIsCtrlSpace, value);
        }

        /// <summary>
        /// Only updates the displayed hint and raises its notification. No patch is sent.
        /// </summary>
        public void UpdateSystemChEnHotkeyHint(bool isCtrlSpace)
        {
            SystemChEnHotkeyIsCtrlSpace = isCtrlSpace;
        }

        public bool UseShiftToSwitchLanguage
        {
            get => useShiftToSwitchLanguage;
            set
            {
                if (SetProperty(ref useShiftToSwitchLanguage, value))
                {
                    // Sent as "useShift". GetEnabledImeShortcuts also reads this field when it is
                    // called.
                    SendPatch("useShift", value);
                    if (!suppressPatch)
                    {
                        SettingSwitchTracker.Report(
                            trackAction,
                            "keyboard_input",
                            "cn_en_switch",
                            "shift",
                            BoolState(!value),
                            BoolState(value));
                    }
                }
            }
        }

        public bool UseCtrlToSwitchLanguage
        {
            get => useCtrlToSwitchLanguage;
            set
            {
                if (SetProperty(ref useCtrlToSwitchLanguage, value))
                {
                    // Nothing here keeps Shift and Ctrl exclusive. Each is patched and tracked on
                    // its own, so both can be on.
                    SendPatch("useCtrl", value);
                    if (!suppressPatch)
                    {
                        SettingSwitchTracker.Report(
                            trackAction,
                            "keyboard_input",
                            "cn_en_switch",
                            "ctrl",
                            BoolState(!value),
                            BoolState(value));
                    }
                }
            }
        }

        public bool EnableFullHalfHotkey
        {
            get => enableFullHalfHotkey;
            set
            {
                if (SetProperty(ref enableFullHalfHotkey, value))
                {
                    // Like the two language-switch flags, this value is passed to
                    // GetEnabledImeShortcuts. A change shows up in the result only the next time
                    // that method is called.
                    SendPatch("enableFullHalfHotkey", value);
                    if (!suppressPatch)
                    {
                        SettingSwitchTracker.Report(
                            trackAction,
                            "keyboard_input",
                            "input_status",
                            "full_half",
                            BoolState(!value),
                            BoolState(value));
                    }
                }
            }
        }

        public bool EnablePunctuationHotkey
        {
            get => enablePunctuationHotkey;
            set
            {
                if (SetProperty(ref enablePunctuationHotkey, value))
                {
                    SendPatch("enablePunctuationHotkey", value);
                    if (!suppressPatch)
                    {
                        SettingSwitchTracker.Report(
                            trackAction,
                            "keyboard_input",
                            "input_status",
                            "cn_en_punct",
                            BoolState(!value),
                            BoolState(value));
                    }
                }
            }
        }

        public bool DefaultChinese
        {
            get => defaultChinese;
            set
            {
                if (SetProperty(ref defaultChinese, value))
                {
                    // The three Default* flags send their own key and have no tracking.
                    SendPatch("defaultChinese", value);
                }
            }
        }

        public bool DefaultTraditional
        {
            get => defaultTraditional;
            set
            {
                if (SetProperty(ref defaultTraditional, value))
                {
                    SendPatch("defaultTraditional", value);
                }
            }
        }

        public bool DefaultFullshape
        {
            get => defaultFullshape;
            set
            {
                if (SetProperty(ref defaultFullshape, value))
                {
                    SendPatch("defaultFullshape", value);
                }
            }
        }

        public bool EnableFuzzy
        {
            get => enableFuzzy;
            // Stored locally only. The value reaches the service when CommitFuzzySettings is
            // called.
            set => SetProperty(ref enableFuzzy, value);
        }

        public bool FuzzyZtoZh
        {
            get => fuzzyZtoZh;
            // Each fuzzy setter toggles one mask bit through SetFuzzyFlag and sends nothing. The
            // bits are not in declaration order: UnToOng is 0x800, HuiToFei 0x1000, HuangToWang
            // 0x2000 and EngToOng 0x4000.
            set => SetFuzzyFlag(ref fuzzyZtoZh, value, 0x01);
        }

        public bool FuzzyCtoCh
        {
            get => fuzzyCtoCh;
            set => SetFuzzyFlag(ref fuzzyCtoCh, value, 0x02);
        }

        public bool FuzzyStoSh
        {
            get => fuzzyStoSh;
            set => SetFuzzyFlag(ref fuzzyStoSh, value, 0x04);
        }

        public bool FuzzyLtoN
        {
            get => fuzzyLtoN;
            set => SetFuzzyFlag(ref fuzzyLtoN, value, 0x08);
        }

        public bool FuzzyFtoH
        {
            get => fuzzyFtoH;
            set => SetFuzzyFlag(ref fuzzyFtoH, value, 0x10);
        }

        public bool FuzzyRtoL
        {
            get => fuzzyRtoL;
            set => SetFuzzyFlag(ref fuzzyRtoL, value, 0x20);
        }

        public bool FuzzyAnToAng
        {
            get => fuzzyAnToAng;
            set => SetFuzzyFlag(ref fuzzyAnToAng, value, 0x40);
        }

        public bool FuzzyEnToEng
        {
            get => fuzzyEnToEng;
            set => SetFuzzyFlag(ref fuzzyEnToEng, value, 0x80);
        }

        public bool FuzzyInToIng
        {
            get => fuzzyInToIng;
            set => SetFuzzyFlag(ref fuzzyInToIng, value, 0x100);
        }

        public bool FuzzyIanToIang
        {
            get => fuzzyIanToIang;
            set => SetFuzzyFlag(ref fuzzyIanToIang, value, 0x200);
        }

        public bool FuzzyUanToUang
        {
            get => fuzzyUanToUang;
            set => SetFuzzyFlag(ref fuzzyUanToUang, value, 0x400);
        }

        public bool FuzzyUnToOng
        {
            get => fuzzyUnToOng;
            set => SetFuzzyFlag(ref fuzzyUnToOng, value, 0x800);
        }

        public bool FuzzyEngToOng
        {
            get => fuzzyEngToOng;
            // EngToOng uses 0x4000, the highest bit, even though its property is declared before
            // HuiToFei and HuangToWang. ApplyFuzzyFlags uses the same mapping.
            set => SetFuzzyFlag(ref fuzzyEngToOng, value, 0x4000);
        }

        public bool FuzzyHuiToFei
        {
            get => fuzzyHuiToFei;
            set => SetFuzzyFlag(ref fuzzyHuiToFei, value, 0x1000);
        }

        public bool FuzzyHuangToWang
        {
            get => fuzzyHuangToWang;
            set => SetFuzzyFlag(ref fuzzyHuangToWang, value, 0x2000);
        }

        public void CommitFuzzySettings()
        {
            // Nothing is sent while loading, so a commit triggered during LoadFrom cannot send the
            // mask back.
            if (suppressPatch)
            {
                return;
            }

            // fuzzyFlagsMark is always sent as true. This lets a later LoadFrom apply the mask
            // even when it is 0, for example after every fuzzy option has been cleared.
            var keyboardPatch = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["enableFuzzy"] = enableFuzzy,
                ["fuzzyFlags"] = fuzzyFlags,
                ["fuzzyFlagsMark"] = true,
            };
            SendMultiPatch(keyboardPatch);
        }

        /// <summary>
        /// The mask changes only when the bool really changed. For example, clearing FuzzyStoSh on
        /// the default 0x1C7 gives 0x1C7 &amp; ~0x04 = 0x1C3. Setting the same value twice returns
        /// false and leaves the mask untouched.
        /// </summary>
        private bool SetFuzzyFlag(ref bool field, bool value, int bit)
        {
            if (!SetProperty(ref field, value))
            {
                return false;
            }

            if (value)
            {
                fuzzyFlags |= bit;
            }
            else
            {
                fuzzyFlags &= ~bit;
            }
            return true;
        }

        /// <summary>
        /// Assigns the fields directly instead of going through the setters, so the mask is not
        /// rebuilt bit by bit. All fifteen notifications are raised whether or not a value changed.
        /// Bits not listed below stay in fuzzyFlags but map to no bool.
        /// </summary>
        private void ApplyFuzzyFlags(int flags, bool syncFromFlagsToBools)
        {
            fuzzyFlags = flags;
            if (syncFromFlagsToBools)
            {
                fuzzyZtoZh = (flags & 0x01) != 0;
                fuzzyCtoCh = (flags & 0x02) != 0;
                fuzzyStoSh = (flags & 0x04) != 0;
                fuzzyLtoN = (flags & 0x08) != 0;
                fuzzyFtoH = (flags & 0x10) != 0;
                fuzzyRtoL = (flags & 0x20) != 0;
                fuzzyAnToAng = (flags & 0x40) != 0;
                fuzzyEnToEng = (flags & 0x80) != 0;
                fuzzyInToIng = (flags & 0x100) != 0;
                fuzzyIanToIang = (flags & 0x200) != 0;
                fuzzyUanToUang = (flags & 0x400) != 0;
                fuzzyUnToOng = (flags & 0x800) != 0;
                fuzzyHuiToFei = (flags & 0x1000) != 0;
                fuzzyHuangToWang = (flags & 0x2000) != 0;
                fuzzyEngToOng = (flags & 0x4000) != 0;
                OnPropertyChanged(nameof(FuzzyZtoZh));
                OnPropertyChanged(nameof(FuzzyCtoCh));
                OnPropertyChanged(nameof(FuzzyStoSh));
                OnPropertyChanged(nameof(FuzzyLtoN));
                OnPropertyChanged(nameof(FuzzyFtoH));
                OnPropertyChanged(nameof(FuzzyRtoL));
                OnPropertyChanged(nameof(FuzzyAnToAng));
                OnPropertyChanged(nameof(FuzzyEnToEng));
                OnPropertyChanged(nameof(FuzzyInToIng));
                OnPropertyChanged(nameof(FuzzyIanToIang));
                OnPropertyChanged(nameof(FuzzyUanToUang));
                OnPropertyChanged(nameof(FuzzyUnToOng));
                OnPropertyChanged(nameof(FuzzyHuiToFei));
                OnPropertyChanged(nameof(FuzzyHuangToWang));
                OnPropertyChanged(nameof(FuzzyEngToOng));
            }
        }

        private void SendMultiPatch(IDictionary<string, object?> fieldValues)
        {
            if (suppressPatch)
            {
                return;
            }

            // Copies the caller's entries into a new ordinal dictionary and wraps it under
            // "keyboard", the same shape SendPatch builds for a single field.
            var keyboardValues = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var pair in fieldValues)
            {
                keyboardValues[pair.Key] = pair.Value;
            }

            var patch = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["keyboard"] = keyboardValues,
            };
            SendPatchAndApply(patch);
        }

        public bool EnableCorrect
        {
            get => enableCorrect;
            set
            {
                if (SetProperty(ref enableCorrect, value))
                {
                    // EnableCorrect, EnableEnglishMode, EnableInlinePreedit and
                    // EnableCloudCandidate follow the simple pattern: send one key on change, with
                    // no tracking.
                    SendPatch("enableCorrect", value);
                }
            }
        }

        public bool UseSlashToDunhao
        {
            get => useSlashToDunhao;
            set
            {
                if (SetProperty(ref useSlashToDunhao, value))
                {
                    SendPatch("useSlashToDunhao", value);
                    if (!suppressPatch)
                    {
                        // Tracked under its own event type with an empty subtype, unlike the
                        // grouped toggles above.
                        SettingSwitchTracker.Report(
                            trackAction,
                            "keyboard_input",
                            "backslash_replace",
                            string.Empty,
                            BoolState(!value),
                            BoolState(value));
                    }
                }
            }
        }

        public bool EnablePuncDirectAfterDigit
        {
            get => enablePuncDirectAfterDigit;
            set
            {
                if (SetProperty(ref enablePuncDirectAfterDigit, value))
                {
                    SendPatch("enablePuncDirectAfterDigit", value);
                    if (!suppressPatch)
                    {
                        SettingSwitchTracker.Report(
                            trackAction,
                            "keyboard_input",
                            "symbol_auto_replace",
                            string.Empty,
                            BoolState(!value),
                            BoolState(value));
                    }
                }
            }
        }

        public bool EnableEnglishMode
        {
            get => enableEnglishMode;
            set
            {
                if (SetProperty(ref enableEnglishMode, value))
                {
                    SendPatch("enableEnglishMode", value);
                }
            }
        }

        public bool EnableInlinePreedit
        {
            get => enableInlinePreedit;
            set
            {
                if (SetProperty(ref enableInlinePreedit, value))
                {
                    SendPatch("enableInlinePreedit", value);
                }
            }
        }

        public bool EnableEmoji
        {
            get => enableEmoji;
            set
            {
                var oldValue = enableEmoji;
                // Computed before SetProperty because it depends on the old value and on the
                // modified flag as it stood before this change. For example, the first time the
                // user turns emoji off, the report goes from "default_on" to "off".
                var oldState = RecommendationTrackingState(oldValue, hasUserModifiedEmojiRecommendation);
                // Records whether this call can send patches. Calls that LoadFrom drives arrive
                // with suppressPatch set, are never reverted and are never reported.
                var wasUserInitiated = !suppressPatch;
                if (SetProperty(ref enableEmoji, value))
                {
                    // Sends the new value together with hasUserModifiedEmojiRecommendation = true.
                    // On success, the returned snapshot has already been reloaded into the fields
                    // before the next check runs.
                    if (!SendRecommendationPatch("enableEmoji", "hasUserModifiedEmojiRecommendation", value))
                    {
                        // If the patch failed, the field is restored and a second change
                        // notification makes the toggle snap back. Nothing is reported.
                        SetProperty(ref enableEmoji, oldValue);
                        return;
                    }
                    // Compares against the field after the reload. If the service snapshot kept
                    // the old value, LoadFrom has already reset enableEmoji and no report is sent.
                    if (wasUserInitiated && enableEmoji != oldValue)
                    {
                        ReportRecommendationSwitchClick("emoji", oldState, enableEmoji);
                    }
                }
            }
        }

        /// <summary>
        /// Read-only. It changes only when a snapshot is loaded, so it becomes true only if the
        /// service returns it after a successful emoji patch.
        /// </summary>
        public bool HasUserModifiedEmojiRecommendation => hasUserModifiedEmojiRecommendation;

        public bool EnableKaomoji
        {
            get => enableKaomoji;
            set
            {
                var oldValue = enableKaomoji;
                var oldState = RecommendationTrackingState(oldValue, hasUserModifiedKaomojiRecommendation);
                var wasUserInitiated = !suppressPatch;
                // Same flow as EnableEmoji, with the kaomoji fields and tracking subtype
                // "kaomoji".
                if (SetProperty(ref enableKaomoji, value))
                {
                    if (!SendRecommendationPatch("enableKaomoji", "hasUserModifiedKaomojiRecommendation", value))
                    {
                        SetProperty(ref enableKaomoji, oldValue);
                        return;
                    }
                    if (wasUserInitiated && enableKaomoji != oldValue)
                    {
                        ReportRecommendationSwitchClick("kaomoji", oldState, enableKaomoji);
                    }
                }
            }
        }

        public bool HasUserModifiedKaomojiRecommendation => hasUserModifiedKaomojiRecommendation;

        public bool EnableCloudCandidate
        {
            get => enableCloudCandidate;
            set
            {
                if (SetProperty(ref enableCloudCandidate, value))
                {
                    SendPatch("enableCloudCandidate", value);
                }
            }
        }

        public bool EnableVMode
        {
            get => enableVMode;
            set
            {
                var oldValue = enableVMode;
                var wasUserInitiated = !suppressPatch;
                // Nothing further happens when the value is unchanged.
                if (!SetProperty(ref enableVMode, value))
                {
                    return;
                }
                // A failed patch restores the old value, as the recommendation toggles do.
                if (!SendPatch("enableVMode", value))
                {
                    SetProperty(ref enableVMode, oldValue);
                    return;
                }
                if (wasUserInitiated && enableVMode != oldValue)
                {
                    // The report carries the entry source as an extra argument; it is null when no
                    // provider was given. The check against oldValue uses the reloaded field, as
                    // in EnableEmoji.
                    SettingSwitchTracker.Report(
                        trackAction,
                        "keyboard_input",
                        "v_mode",
                        string.Empty,
                        BoolState(oldValue),
                        BoolState(enableVMode),
                        entrySourceProvider?.Invoke());
                }
            }
        }

        public bool TurnPageMinusEqual
        {
            get => turnPageMinusEqual;
            set
            {
                if (SetProperty(ref turnPageMinusEqual, value))
                {
                    // Every turn-page setter sends the whole list of enabled keys rather than a
                    // single flag, so the service always receives the full current combination.
                    SendTurnPagePatch();
                    if (!suppressPatch)
                    {
                        SettingSwitchTracker.Report(
                            trackAction,
                            "keyboard_input",
                            "turnpage_option",
                            "minus_equal",
                            BoolState(!value),
                            BoolState(value));
                    }
                }
            }
        }

        public bool TurnPageBrackets
        {
            get => turnPageBrackets;
            set
            {
                if (SetProperty(ref turnPageBrackets, value))
                {
                    SendTurnPagePatch();
                    if (!suppressPatch)
                    {
                        SettingSwitchTracker.Report(
                            trackAction,
                            "keyboard_input",
                            "turnpage_option",
                            "brackets",
                            BoolState(!value),
                            BoolState(value));
                    }
                }
            }
        }

        public bool TurnPageCommaPeriod
        {
            get => turnPageCommaPeriod;
            set
            {
                if (SetProperty(ref turnPageCommaPeriod, value))
                {
                    SendTurnPagePatch();
                    if (!suppressPatch)
                    {
                        SettingSwitchTracker.Report(
                            trackAction,
                            "keyboard_input",
                            "turnpage_option",
                            "comma_period",
                            BoolState(!value),
                            BoolState(value));
                    }
                }
            }
        }

        public bool TurnPageTab
        {
            get => turnPageTab;
            set
            {
                if (SetProperty(ref turnPageTab, value))
                {
                    // TurnPageTab appears as "shift_tab" in both the service list and the tracking
                    // subtype.
                    SendTurnPagePatch();
                    if (!suppressPatch)
                    {
                        SettingSwitchTracker.Report(
                            trackAction,
                            "keyboard_input",
                            "turnpage_option",
                            "shift_tab",
                            BoolState(!value),
                            BoolState(value));
                    }
                }
            }
        }

        public bool SelectCandidateByPunctuation
        {
            get => selectCandidateByPunctuation;
            set
            {
                if (SetProperty(ref selectCandidateByPunctuation, value))
                {
                    // Both candidate-selection flags send their own key and are tracked under
                    // "quick_cand_select".
                    SendPatch("selectCandidateByPunctuation", value);
                    if (!suppressPatch)
                    {
                        SettingSwitchTracker.Report(
                            trackAction,
                            "keyboard_input",
                            "quick_cand_select",
                            "quick_candidate_punctuation",
                            BoolState(!value),
                            BoolState(value));
                    }
                }
            }
        }

        public bool SelectCandidateByCtrl
        {
            get => selectCandidateByCtrl;
            set
            {
                if (SetProperty(ref selectCandidateByCtrl, value))
                {
                    SendPatch("selectCandidateByCtrl", value);
                    if (!suppressPatch)
                    {
                        SettingSwitchTracker.Report(
                            trackAction,
                            "keyboard_input",
                            "quick_cand_select",
                            "quick_punctuation_control",
                            BoolState(!value),
                            BoolState(value));
                    }
                }
            }
        }

        /// <summary>
        /// Copies a service snapshot into the properties with patches and tracking suppressed, so
        /// loading never echoes changes back. SendPatchAndApply also calls it after every
        /// successful patch. Properties whose value did not change raise nothing, because
        /// SetProperty reports no change.
        /// </summary>
        public void LoadFrom(IDictionary<string, object?>? snapshot)
        {
            // A null snapshot leaves everything as it is, including the system hotkey hint.
            if (snapshot is null)
            {
                return;
            }

            // If there is no nested "keyboard" dictionary, the method returns before any field is
            // read, so the top-level hotkey hint is not updated either.
            var keyboardDict = ReadDict(snapshot, "keyboard");
            if (keyboardDict is null)
            {
                return;
            }

            suppressPatch = true;
            try
            {
                // This key is read from the top-level snapshot, not from the keyboard section.
                SystemChEnHotkeyIsCtrlSpace = ReadBool(snapshot, "systemChEnHotkeyIsCtrlSpace", systemChEnHotkeyIsCtrlSpace);
                // For most keys, the current field value is the fallback. A missing or wrongly
                // typed entry therefore keeps what the panel already shows. For example, an absent
                // "useCtrl" leaves UseCtrlToSwitchLanguage unchanged.
                KeyboardType = ReadString(keyboardDict, "keyboardType_v3", keyboardType);
                ShuangpinScheme = ReadString(keyboardDict, "shuangpinScheme_v3", shuangpinScheme);
                WubiScheme = ReadString(keyboardDict, "wubiScheme", wubiScheme);
                WubiCodeHint = ReadBool(keyboardDict, "showWubiCandidateHint", wubiCodeHint);
                WubiPinyinMix = ReadBool(keyboardDict, "enableWubiPinyinMix", wubiPinyinMix);
                WubiFourthCodeUniqueCommit = ReadBool(keyboardDict, "enableWubiFourthCodeUniqueAutoCommit", wubiFourthCodeUniqueCommit);
                WubiFifthCodeCommit = ReadBool(keyboardDict, "enableWubiFifthCodeAutoCommit", wubiFifthCodeCommit);
                UseShiftToSwitchLanguage = ReadBool(keyboardDict, "useShift", useShiftToSwitchLanguage);
                UseCtrlToSwitchLanguage = ReadBool(keyboardDict, "useCtrl", useCtrlToSwitchLanguage);
                EnableFullHalfHotkey = ReadBool(keyboardDict, "enableFullHalfHotkey", enableFullHalfHotkey);
                EnablePunctuationHotkey = ReadBool(keyboardDict, "enablePunctuationHotkey", enablePunctuationHotkey);
                DefaultChinese = ReadBool(keyboardDict, "defaultChinese", defaultChinese);
                DefaultTraditional = ReadBool(keyboardDict, "defaultTraditional", defaultTraditional);
                DefaultFullshape = ReadBool(keyboardDict, "defaultFullshape", defaultFullshape);
                EnableFuzzy = ReadBool(keyboardDict, "enableFuzzy", enableFuzzy);
                // The mask is applied when the mark is set or the mask is non-zero. Examples:
                // flags 0 without the mark are ignored and the current bools stay; flags 0 with
                // the mark clear all fifteen; flags 0x41 set only ZtoZh and AnToAng.
                var parsedFuzzyFlags = ReadInt(keyboardDict, "fuzzyFlags", fuzzyFlags);
                if (ReadBool(keyboardDict, "fuzzyFlagsMark", false) || parsedFuzzyFlags != 0)
                {
                    ApplyFuzzyFlags(parsedFuzzyFlags, syncFromFlagsToBools: true);
                }
                EnableCorrect = ReadBool(keyboardDict, "enableCorrect", enableCorrect);
                UseSlashToDunhao = ReadBool(keyboardDict, "useSlashToDunhao", useSlashToDunhao);
                EnablePuncDirectAfterDigit = ReadBool(keyboardDict, "enablePuncDirectAfterDigit", enablePuncDirectAfterDigit);
                EnableEnglishMode = ReadBool(keyboardDict, "enableEnglishMode", enableEnglishMode);
                EnableInlinePreedit = ReadBool(keyboardDict, "enableInlinePreedit", enableInlinePreedit);
                // The field is written through SetProperty with an explicit name because the
                // property has no setter. A missing key becomes false, not the current value.
                SetProperty(
                    ref hasUserModifiedEmojiRecommendation,
                    ReadBool(keyboardDict, "hasUserModifiedEmojiRecommendation", false),
                    nameof(HasUserModifiedEmojiRecommendation));
                SetProperty(
                    ref hasUserModifiedKaomojiRecommendation,
                    ReadBool(keyboardDict, "hasUserModifiedKaomojiRecommendation", false),
                    nameof(HasUserModifiedKaomojiRecommendation));
                EnableEmoji = ReadBool(keyboardDict, "enableEmoji", enableEmoji);
                EnableKaomoji = ReadBool(keyboardDict, "enableKaomoji", enableKaomoji);
                EnableCloudCandidate = ReadBool(keyboardDict, "enableCloudCandidate", enableCloudCandidate);
                EnableVMode = ReadBool(keyboardDict, "enableVMode", enableVMode);
                // A missing or malformed list turns all four turn-page options off, unlike the
                // other fields, which keep their current value.
                var turnPageKeys = ReadStringArray(keyboardDict, "turnPageKeys");
                TurnPageMinusEqual = turnPageKeys.Contains("minus_equal");
                TurnPageBrackets = turnPageKeys.Contains("brackets");
                TurnPageCommaPeriod = turnPageKeys.Contains("comma_period");
                TurnPageTab = turnPageKeys.Contains("shift_tab");
                // These two fall back to false, not to their current value.
                SelectCandidateByPunctuation = ReadBool(keyboardDict, "selectCandidateByPunctuation", false);
                SelectCandidateByCtrl = ReadBool(keyboardDict, "selectCandidateByCtrl", false);
            }
            finally
            {
                // Always ends with the flag false. It does not restore any earlier value.
                suppressPatch = false;
            }
        }

        /// <summary>
        /// Examples: enabled and user-modified gives "on"; enabled and never modified gives
        /// "default_on"; disabled gives "off" whatever the modified flag is.
        /// </summary>
        private static string RecommendationTrackingState(bool enabled, bool hasUserModified)
        {
            if (enabled)
            {
                return hasUserModified ? "on" : "default_on";
            }

            return "off";
        }

        /// <summary>
        /// The new state is only "on" or "off", because the user has just touched the switch. Only
        /// the old state can be "default_on".
        /// </summary>
        private void ReportRecommendationSwitchClick(string subtype, string oldState, bool enabled)
        {
            SettingSwitchTracker.Report(
                trackAction,
                "keyboard_input",
                "emoji_kaomoji",
                subtype,
                oldState,
                enabled ? "on" : "off",
                entrySourceProvider?.Invoke());
        }

        private bool SendRecommendationPatch(string field, string modifiedField, bool value)
        {
            // Returns true while suppressed so that callers never take their revert path during
            // loading.
            if (suppressPatch)
            {
                return true;
            }

            // Marks the recommendation as user-modified in the same patch as the value, so the
            // service records both together.
            var keyboardValues = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                [field] = value,
                [modifiedField] = true,
            };
            var patch = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["keyboard"] = keyboardValues,
            };
            return SendPatchAndApply(patch);
        }

        private bool SendPatch(string field, object? value)
        {
            // Reports success while suppressed, because no patch was attempted.
            if (suppressPatch)
            {
                return true;
            }

            var keyboardValues = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                [field] = value,
            };
            var patch = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["keyboard"] = keyboardValues,
            };
            return SendPatchAndApply(patch);
        }

        private void SendTurnPagePatch()
        {
            if (suppressPatch)
            {
                return;
            }

            // The list has a fixed order: minus_equal, brackets, comma_period, shift_tab. For
            // example, with minus_equal and tab on, it sends ["minus_equal", "shift_tab"]. With
            // all four off, it sends an empty list.
            var keys = new List<object?>(capacity: 4);
            if (turnPageMinusEqual)
            {
                keys.Add("minus_equal");
            }
            if (turnPageBrackets)
            {
                keys.Add("brackets");
            }
            if (turnPageCommaPeriod)
            {
                keys.Add("comma_period");
            }
            if (turnPageTab)
            {
                keys.Add("shift_tab");
            }

            var keyboardValues = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["turnPageKeys"] = keys,
            };
            var patch = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["keyboard"] = keyboardValues,
            };
            SendPatchAndApply(patch);
        }

        // patch 成功后 LoadFrom 返回的 snapshot,清空 LastError 并让字段值与服务端状态对齐;
        // 失败时面板保持旧值并更新 LastError。
        private bool SendPatchAndApply(IDictionary<string, object?> patch)
        {
            // The reload runs inside the try, so an exception from LoadFrom or from change
            // handlers it triggers is also caught. It is then reported like a service failure,
            // with LastError set.
            try
            {
                // The service returns the full snapshot after applying the patch. If that snapshot
                // is null or has no keyboard section, LoadFrom changes nothing, but the call still
                // counts as a success.
                var snapshot = client.ApplyPatch(patch);
                LastError = string.Empty;
                LoadFrom(snapshot);
                return true;
            }
            catch (Exception ex)
            {
                // The UI gets the mapped message. errorSink receives the fixed operation text plus
                // the raw exception.
                LastError = SettingsErrorMapper.ToUserMessage(ex, "settings.update failed");
                errorSink?.Invoke("settings.update failed", ex);
                return false;
            }
        }

        public void TrackSystemHotkeyEntryClick()
        {
            // The payload is a hand-written JSON string with a fixed click count of 1.
            trackAction?.Invoke("ctrl_switch_sys_entry_click", "{\"click_times\":1}");
        }

        public void TrackSystemHotkeyGoSettings(bool success)
        {
            // The doubled braces are escapes in the interpolated string. For example, success =
            // true produces {"click_times":1,"success":1}.
            trackAction?.Invoke(
                "ctrl_switch_sys_go_settings",
                $"{{\"click_times\":1,\"success\":{(success ? 1 : 0)}}}");
        }

        private static string CurrentInputModeState(string type, string scheme)
        {
            // Examples: ("pinyin", anything) → "pinyin"; ("wubi", anything) → "wubi_86";
            // ("shuangpin", "ziranma") → "shuangpin_ziran"; ("shuangpin", any other scheme) →
            // "shuangpin_xiaohe"; an unknown type → "".
            if (type == KeyboardTypePinyin)
            {
                return KeyboardTypePinyin;
            }
            if (type == KeyboardTypeWubi)
            {
                return "wubi_86";
            }
            if (type == KeyboardTypeShuangpin)
            {
                return scheme == ShuangpinSchemeZiranma ? "shuangpin_ziran" : "shuangpin_xiaohe";
            }
            return string.Empty;
        }

        private static string BoolState(bool value)
        {
            // Tracking encodes a bool as "1" or "0".
            return value ? "1" : "0";
        }

        // 暴露当前启用的输入模式切换快捷键,供 App 层注册快捷键。
        public System.Collections.Generic.IEnumerable<System.Tuple<int, int>> GetEnabledImeShortcuts()
        {
            // Reads the four current hotkey fields each time it is called. Nothing is cached, and
            // no patch is involved.
            return Shortcut.EnabledImeShortcuts.Collect(
                useShiftToSwitchLanguage,
                useCtrlToSwitchLanguage,
                enableFullHalfHotkey,
                enablePunctuationHotkey);
        }

        private static IDictionary<string, object?>? ReadDict(IDictionary<string, object?> src, string key)
        {
            // Accepts only a value that implements IDictionary<string, object?>. Anything else, or
            // a missing key, returns null.
            if (src.TryGetValue(key, out var value) && value is IDictionary<string, object?> dict)
            {
                return dict;
            }
            return null;
        }

        private static string ReadString(IDictionary<string, object?> src, string key, string fallback)
        {
            // Only an actual string is used. null, numbers or other types give the fallback.
            if (src.TryGetValue(key, out var value) && value is string s)
            {
                return s;
            }
            return fallback;
        }

        private static int ReadInt(IDictionary<string, object?> src, string key, int fallback)
        {
            // A missing or null entry gives the fallback before any conversion is tried.
            if (!src.TryGetValue(key, out var value) || value is null)
            {
                return fallback;
            }
            try
            {
                // Accepts numeric types and numeric strings. Examples: 455L gives 455; 2.5 rounds
                // to the nearest even integer, 2; "abc" or a value outside the int range throws
                // and gives the fallback.
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return fallback;
            }
        }

        private static bool ReadBool(IDictionary<string, object?> src, string key, bool fallback)
        {
            if (!src.TryGetValue(key, out var value) || value is null)
            {
                return fallback;
            }
            // A boxed bool is returned directly. Other values go through Convert.ToBoolean.
            if (value is bool b)
            {
                return b;
            }
            try
            {
                // Examples: "True" or "false" parse without regard to case; a non-zero number
                // gives true and 0 gives false; the string "1" cannot be parsed and gives the
                // fallback.
                return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return fallback;
            }
        }

        private static IList<string> ReadStringArray(IDictionary<string, object?> src, string key)
        {
            // Only values typed as IList<object?> match. A List<string> does not, because IList<T>
            // is not covariant, and it yields an empty list. Non-string items are skipped.
            if (src.TryGetValue(key, out var value) && value is IList<object?> list)
            {
                var result = new List<string>(list.Count);
                foreach (var item in list)
                {
                    if (item is string s)
                    {
                        result.Add(s);
                    }
                }
                return result;
            }
            // A missing or non-matching value gives a new empty list, which LoadFrom reads as all
            // turn-page options off.
            return new List<string>();
        }
    }
}
