/*
 * Sends exposure and click events for the cross-copy guide straight to the sink as one JSON object
 * each, and does nothing when the sink is null; the click event adds the button name, passed
 * through SettingSwitchTracker.Escape.
 */
using System;

namespace MellaRix.Settings.ViewModels.Track
{
    public static class CrossCopyGuideTracker
    {
        public const string EventShow = "crosscopy_guide_show";
        public const string EventClick = "crosscopy_guide_click";

        /// <summary>
        /// Guide type values for the guide_type field; both report methods insert them as given.
        /// </summary>
        public const string GuideTypePush = "push";
        public const string GuideTypeLoginHelpPhone = "login_help_phone";
        public const string GuideTypeLoginHelpPc = "login_help_pc";

        public static void ReportShow(Action<string, string> sink, string guideType)
        {
            if (sink == null) return;
            sink(EventShow, "{\"guide_type\":\"" + guideType + "\"}");
        }

        public static void ReportClick(Action<string, string> sink, string guideType, string buttonName)
        {
            if (sink == null) return;
            sink(EventClick, "{\"guide_type\":\"" + guideType + "\",\"button_name\":\"" + SettingSwitchTracker.Escape(buttonName) + "\"}");
        }
    }
}
