/*
 * Builds the generic settings switch-click event that the other trackers share, and provides the
 * JSON string escaping they use. Report writes a fixed set of fields, then the optional ones in a
 * fixed order, and hands the result to the sink under one event name. The constants are the
 * page-type and item-name values that callers pass in.
 */
using System;
using System.Text;

namespace MellaRix.Settings.ViewModels.Track
{
    /// <summary>统一上报入口。Sink 为空时直接返回。</summary>
    public static class SettingSwitchTracker
    {
        /// <summary>
        /// This single event name is used for every Report call, and other trackers reuse it for
        /// their action events.
        /// </summary>
        public const string EventName = "setting_switch_click";

        public const string PageTypeKeyboardInput = "keyboard_input";
        public const string PageTypeVoiceInput = "voice_input";
        public const string PageTypeSmartText = "smart_text";
        public const string PageTypeAppearance = "appearance";
        public const string PageTypeMobile = "mobile";
        public const string PageTypeAbout = "about";
        public const string PageTypeCrossCopy = "crosscopy";
        public const string PageTypeCommonPhraseClipboard = "common_phrase_clipboard";
        public const string PageTypeDataSync = "data_sync";

        public const string ItemNameInputMode = "input_mode";
        public const string ItemNameBackslashReplace = "backslash_replace";
        public const string ItemNameCnEnSwitch = "cn_en_switch";
        public const string ItemNameInputStatus = "input_status";
        public const string ItemNameWubiFunctionSetting = "wubi_function_setting";
        public const string ItemNameTurnpageOption = "turnpage_option";
        public const string ItemNameQuickCandSelect = "quick_cand_select";
        public const string ItemNameSymbolAutoReplace = "symbol_auto_replace";
        public const string ItemNameEmojiKaomoji = "emoji_kaomoji";
        public const string ItemNameVoiceShortcut = "voice_shortcut";
        public const string ItemNameGlobalVoiceSwitch = "global_voice_switch";
        public const string ItemNameMicrophoneDevice = "microphone_device";
        public const string ItemNamePunctuationDisplay = "punctuation_display";
        public const string ItemNameNumEnDisplay = "num_en_display";
        public const string ItemNameAppearanceSize = "appearance_size";
        public const string ItemNameThemeMode = "theme_mode";
        public const string ItemNameStatusbarDisplay = "statusbar_display";
        public const string ItemNameAndroidDownload = "android_download";
        public const string ItemNameIosDownload = "ios_download";
        public const string ItemNameHarmonyDownload = "harmony_download";
        public const string ItemNameFeedback = "feedback";
        public const string ItemNameUserAgreement = "user_agreement";
        public const string ItemNamePrivacyPolicy = "privacy_policy";
        public const string ItemNameLogin = "login";
        public const string ItemNameLoginHelp = "login_help";
        public const string ItemNameDeviceSwitch = "device_switch";
        public const string ItemNameGoSetting = "go_setting";
        public const string ItemNameTab = "tab";
        public const string ItemNameCommonPhrase = "common_phrase";
        public const string ItemNameClipboard = "clipboard";
        public const string ItemNameClipboardSwitch = "clipboard_switch";
        public const string ItemNameCommonPhraseSync = "common_phrase_sync";
        public const string ItemNameVMode = "v_mode";

        /// <summary>
        /// The required fields are always written, even when empty. Optional string fields appear
        /// only when non-null, and the two counts only when they have a value, written as JSON
        /// numbers. Example: Report(sink, "smart_text", "manual_shortcut", "", "ctrl+A", "ctrl+B")
        /// gives
        /// {"page_type":"smart_text","item_name":"manual_shortcut","item_subtype":"","old_state":"ctrl+A","new_state":"ctrl+B"}.
        /// </summary>
        public static void Report(Action<string, string> sink, string pageType, string itemName,
            string itemSubtype, string oldState, string newState, string entrySource = null,
            string deviceType = null, string deviceOs = null, string actionType = null,
            int? modifierKeyCount = null, int? nonModifierKeyCount = null)
        {
            if (sink == null) return;
            StringBuilder p = new StringBuilder(160);
            // Page type, item name and subtype are appended as given; the state, source, device
            // and action strings go through Escape.
            p.Append("{\"page_type\":\"").Append(pageType).Append("\"");
            p.Append(",\"item_name\":\"").Append(itemName).Append("\"");
            p.Append(",\"item_subtype\":\"").Append(itemSubtype).Append("\"");
            p.Append(",\"old_state\":\"").Append(Escape(oldState)).Append("\"");
            p.Append(",\"new_state\":\"").Append(Escape(newState)).Append("\"");
            // A null value leaves the field out entirely, while an empty string writes it with an
            // empty value.
            if (entrySource != null) p.Append(",\"entry_source\":\"").Append(Escape(entrySource)).Append("\"");
            if (deviceType != null) p.Append(",\"device_type\":\"").Append(Escape(deviceType)).Append("\"");
            if (deviceOs != null) p.Append(",\"device_os\":\"").Append(Escape(deviceOs)).Append("\"");
            if (actionType != null) p.Append(",\"action_type\":\"").Append(Escape(actionType)).Append("\"");
            if (modifierKeyCount.HasValue) p.Append(",\"modifier_key_cnt\":").Append(modifierKeyCount.Value);
            if (nonModifierKeyCount.HasValue) p.Append(",\"non_modifier_key_cnt\":").Append(nonModifierKeyCount.Value);
            p.Append("}");
            sink(EventName, p.ToString());
        }

        internal static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Eight spare characters leave room for a few escapes before the builder has to grow.
            StringBuilder b = new StringBuilder(value.Length + 8);
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': b.Append("\\\\"); break;
                    case '\"': b.Append("\\\""); break;
                    default:
                        if (ch < 0x20) b.Append("\\u").Append(((int)ch).ToString("x4"));
                        else b.Append(ch);
                        break;
                }
            }
            return b.ToString();
        }
    }
}
