/*
 * Builds the shared setting_switch_click JSON payload and passes it with the event name to a
 * caller-supplied sink. It also provides the escaping that PhrasesClipboardTelemetry reuses.
 * Report writes five fixed fields in a set order, then adds entry_source, device_type and
 * device_os only when they are non-null. The constants give the page types and item names that
 * callers pass in.
 */
using System;
using System.Text;

namespace MellaRix.Settings.ViewModels.Track
{
    // 公共 setting_switch_click 上报中心（data_optimization_26050501 文档附录一 1.2）。
    // payload 固定字段：page_type / item_name / item_subtype / old_state / new_state，可选 entry_source / device_type / device_os。
    // deviceType/deviceOs 仅「去连接」这类单设备跳转需要时传入；整页通用开关一律传 null。
    public static class SettingSwitchTracker
    {
        public const string EventName = "setting_switch_click";

        public const string PageTypeKeyboardInput = "keyboard_input";
        public const string PageTypeVoiceInput = "voice_input";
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
        public const string ItemNameSmartText = "smart_text";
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

        public static void Report(Action<string, string> sink, string pageType, string itemName,
                                  string itemSubtype, string oldState, string newState,
                                  string entrySource = null, string deviceType = null, string deviceOs = null)
        {
            // A null sink turns reporting off before any string is built.
            if (sink == null) return;

            StringBuilder builder = new StringBuilder(160);
            // Page type, item name and subtype are appended unchanged, while both states are
            // escaped; a null value in any of these becomes an empty string. Example: oldState
            // null and newState "1" give "old_state":"","new_state":"1".
            builder.Append("{\"page_type\":\"").Append(pageType).Append("\",\"item_name\":\"").Append(itemName)
                   .Append("\",\"item_subtype\":\"").Append(itemSubtype).Append("\",\"old_state\":\"")
                   .Append(Escape(oldState)).Append("\",\"new_state\":\"").Append(Escape(newState)).Append("\"");
            // An empty entry source is still written as an empty string, because only null skips
            // the field.
            if (entrySource != null) builder.Append(",\"entry_source\":\"").Append(Escape(entrySource)).Append("\"");
            if (deviceType != null) builder.Append(",\"device_type\":\"").Append(Escape(deviceType)).Append("\"");
            if (deviceOs != null) builder.Append(",\"device_os\":\"").Append(Escape(deviceOs)).Append("\"");
            // Example: Report(sink, "about", "feedback", "", "0", "1") gives
            // {"page_type":"about","item_name":"feedback","item_subtype":"","old_state":"0","new_state":"1"}.
            builder.Append("}");

            sink(EventName, builder.ToString());
        }

        // JSON 字符串转义：双引号、反斜杠与控制字符。
        internal static string Escape(string value)
        {
            // Null and empty both return an empty string, so callers can pass null and still get a
            // valid string body.
            if (string.IsNullOrEmpty(value)) return string.Empty;

            // The extra capacity leaves room for a few escapes, and the builder grows if more are
            // needed.
            StringBuilder builder = new StringBuilder(value.Length + 8);
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    default:
                        if (ch < 0x20) builder.Append("\\u").Append(((int)ch).ToString("x4"));
                        else builder.Append(ch);
                        break;
                }
            }

            return builder.ToString();
        }
    }
}
