/*
 * Sends settings popup exposure and click events, each as a one-field JSON object, and ignores a
 * null sink; the constants hold the retain-continuous-mode popup type and its two button names.
 */
using System;

namespace MellaRix.Settings.ViewModels.Track
{
    /// <summary>弹窗曝光/点击上报入口。空 sink 静默。</summary>
    public static class SettingPopupTracker
    {
        public const string ShowEventName = "setting_popup_show";
        public const string ClickEventName = "setting_popup_click";

        public const string PopupTypeRetainContinuousMode = "retain_continuous_mode";
        public const string ClickButtonStillSwitch = "still_switch";
        public const string ClickButtonStayContinuous = "stay_continuous";

        public static void ReportShow(Action<string, string> sink, string popupType)
        {
            if (sink != null) sink(ShowEventName, "{\"popup_type\":\"" + popupType + "\"}");
        }

        public static void ReportClick(Action<string, string> sink, string clickButton)
        {
            // The click event carries only the button, not the popup type.
            if (sink != null) sink(ClickEventName, "{\"click_button\":\"" + clickButton + "\"}");
        }
    }
}
