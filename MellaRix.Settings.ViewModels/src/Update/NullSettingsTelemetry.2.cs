/*
 * Supplies an ISettingsTelemetry that does nothing, for callers that pass no telemetry, plus the
 * string values used as update telemetry entry sources and update types.
 */
using System.Collections.Generic;

namespace MellaRix.Settings.ViewModels.Update
{
    public sealed class NullSettingsTelemetry : ISettingsTelemetry
    {
        /// <summary>
        /// This is the only instance, because the constructor is private; Report ignores every
        /// event, so callers can report without checking for null.
        /// </summary>
        public static readonly NullSettingsTelemetry Instance = new NullSettingsTelemetry();
        private NullSettingsTelemetry() { }
        public void Report(string eventName, IDictionary<string, object> parameters) { }
    }

    public static class UpdateTelemetryValues
    {
        public const string Popup = "popup";
        public const string Guide = "guide";
        public const string MenuBar = "menu_bar";
        public const string StatusBar = "statusbar";
        public const string PopupGuide = "popup_guide";
        public const string ToastGuide = "toast_guide";
        public const string RedDot = "red_dot";
        public const string UpdateTab = "update_tab";
        public const string Push = "push";
        public const string AccountHead = "account_head";
        public const string UpdateNotification = "update_notification";
        public const string PhrasesClipboardFeature = "phrases_clipboard_feature";
        public const string ToolwidgetPanel = "toolwidget_panel";
        public const string SettingsSidebar = "settings_sidebar";

        /// <summary>
        /// Maps the switch state to an update type label: true gives auto_update and false gives
        /// manual_update.
        /// </summary>
        public static string UpdateType(bool automaticUpdateEnabled)
        {
            return automaticUpdateEnabled ? "auto_update" : "manual_update";
        }
    }
}
