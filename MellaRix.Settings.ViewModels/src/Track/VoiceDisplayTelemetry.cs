/*
 * Reports voice-input display settings: switch clicks, plus display-mode tip exposures and clicks,
 * all with page_type voice_input. Send drops any exception the sink throws, so reporting here
 * never interrupts the caller.
 */
using System;

namespace MellaRix.Settings.ViewModels.Track
{
    public static class VoiceDisplayTelemetry
    {
        /// <summary>
        /// Any mode other than "immersive" counts as realtime, split by whether the user changed
        /// it; for "immersive", userModified is ignored.
        /// </summary>
        public static string Mode(string mode, bool userModified)
        {
            if (mode == "immersive") return "immersive";
            return userModified ? "realtime" : "default_realtime";
        }
        public static void Switch(Action<string, string> sink, string item, string source, string oldState = null, string newState = null)
        {
            // old_state and new_state are written only when both are non-null, and a null source
            // becomes "unknown".
            string raw = oldState == null || newState == null
                ? "{\"page_type\":\"voice_input\",\"item_name\":\"" + item + "\",\"entry_source\":\"" + SettingSwitchTracker.Escape(source ?? "unknown") + "\""
                : "{\"page_type\":\"voice_input\",\"item_name\":\"" + item + "\",\"entry_source\":\"" + SettingSwitchTracker.Escape(source ?? "unknown") + "\",\"old_state\":\"" + oldState + "\",\"new_state\":\"" + newState + "\"";
            Send(sink, "setting_switch_click", raw + "}");
        }
        public static void Tip(Action<string, string> sink, string type, string button = null)
        {
            string raw = "{\"page_type\":\"voice_input\",\"item_name\":\"voice_display_mode\",\"tips_type\":\"" + type + "\"";
            if (button != null) raw += ",\"click_button\":\"" + button + "\"";
            // Passing a button turns the tip exposure event into a tip click event.
            Send(sink, button == null ? "setting_tips_show" : "setting_tips_click", raw + "}");
        }
        private static void Send(Action<string, string> sink, string name, string json)
        {
            try { if (sink != null) sink(name, json); } catch (Exception) { }
        }
    }
}
