/*
 * Sends popup show and click events through a caller-supplied sink, each payload a one-field JSON
 * object built by concatenation; a null sink makes both methods return without sending.
 */
using System;

namespace MellaRix.Settings.ViewModels.Track
{
    /// <summary>
    /// PRD data_optimization_notice_20260402（Q-V1/V2/V3）弹窗两个事件上报。
    ///   setting_popup_show payload: {"popup_type":"retain_continuous_mode"}
    ///   setting_popup_click payload: {"click_button":"still_switch" / "stay_continuous"}
    /// 本类只负责业务 payload。
    /// </summary>
    public static class SettingPopupTracker
    {
        public const string ShowEventName = "setting_popup_show";
        public const string ClickEventName = "setting_popup_click";

        // popup_type 枚举（Q-V1）：本次需求只有保留连续模式弹窗一种，后续新增弹窗在此扩充。
        public const string PopupTypeRetainContinuousMode = "retain_continuous_mode";

        // click_button 枚举（Q-V2）：弹窗主按钮"仍要切换"/次按钮"保留连续模式"。
        public const string ClickButtonStillSwitch = "still_switch";
        public const string ClickButtonStayContinuous = "stay_continuous";

        /// <summary>
        /// Example: PopupTypeRetainContinuousMode gives {"popup_type":"retain_continuous_mode"}.
        /// </summary>
        public static void ReportShow(Action<string, string> sink, string popupType)
        {
            if (sink == null) return;
            // 手拼 JSON 避免再引一层序列化依赖；popupType 取自常量，无需转义。
            sink(ShowEventName, "{\"popup_type\":\"" + popupType + "\"}");
        }

        public static void ReportClick(Action<string, string> sink, string clickButton)
        {
            if (sink == null) return;
            // As in ReportShow, the value is concatenated unchanged, so ClickButtonStayContinuous
            // gives {"click_button":"stay_continuous"}.
            sink(ClickEventName, "{\"click_button\":\"" + clickButton + "\"}");
        }
    }
}
