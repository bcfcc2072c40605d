/*
 * Formats cross-copy guide show and click events as small JSON strings and hands each one, with
 * its event name, to a sink supplied by the caller. A null sink makes either call do nothing.
 */
using System;

namespace MellaRix.Settings.ViewModels.Track
{
    public static class CrossCopyGuideTracker
    {
        public const string EventShow = "crosscopy_guide_show";
        public const string EventClick = "crosscopy_guide_click";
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
            // Only the button name goes through SettingSwitchTracker.Escape; the guide type is
            // inserted as given.
            string json = "{\"guide_type\":\"" + guideType + "\",\"button_name\":\"" +
                          SettingSwitchTracker.Escape(buttonName) + "\"}";
            sink(EventClick, json);
        }
    }
}
