/*
 * Reports edits to the manual-organize shortcut and shortcut validation failures on the smart text
 * page. Edits go through SettingSwitchTracker.Report, with the old and new shortcuts rendered as
 * text plus key counts of the new shortcut. Failures go straight to the sink under the shared
 * operation-fail event name. Modifier flags hold one any-side bit per modifier plus separate left
 * and right bits, and both formatting and counting let a side bit override the any-side bit.
 */
using System;
using System.Collections.Generic;
using MellaRix.Settings.ViewModels.Shortcut;

namespace MellaRix.Settings.ViewModels.Track
{
    /// <summary>手动整理快捷键遥测：修改与校验失败上报。</summary>
    public static class ManualTextOrganizeTelemetry
    {
        public const string ItemNameManualShortcut = "manual_shortcut";
        public const string ItemNameAutoSmartText = "auto_smart_text";
        public const string ItemNameSegmentMode = "segment_mode";

        public const string ActionEdit = "edit";
        public const string ActionClear = "clear";
        public const string ActionResetDefault = "reset_default";

        public const string StateBlankLine = "blank_line";
        public const string StateNoBlankLine = "no_blank_line";

        /// <summary>
        /// Modifier bit flags: the low bits mark a modifier on either side, the higher bits a
        /// specific side. NoKey as a key code means there is no ordinary key.
        /// </summary>
        private const int NoKey = 0;
        private const int AnyAlt = 1;
        private const int AnyControl = 2;
        private const int AnyShift = 4;
        private const int AnyWindows = 8;
        private const int LeftControl = 256;
        private const int RightControl = 512;
        private const int LeftAlt = 1024;
        private const int RightAlt = 2048;
        private const int LeftShift = 4096;
        private const int RightShift = 8192;
        private const int LeftWindows = 16384;
        private const int RightWindows = 32768;

        /// <summary>
        /// The key counts describe only the new shortcut, and item_subtype is always empty; the
        /// null-sink check happens inside Report.
        /// </summary>
        public static void ReportShortcutChanged(Action<string, string> sink, int oldModifier, int oldKey,
            int newModifier, int newKey, string actionType, string entrySource)
        {
            int modifierCount;
            int nonModifierCount;
            CountKeys(newModifier, newKey, out modifierCount, out nonModifierCount);
            SettingSwitchTracker.Report(sink, SettingSwitchTracker.PageTypeSmartText, ItemNameManualShortcut, string.Empty,
                FormatShortcut(oldModifier, oldKey), FormatShortcut(newModifier, newKey), entrySource,
                actionType: actionType, modifierKeyCount: modifierCount, nonModifierKeyCount: nonModifierCount);
        }

        public static void ReportShortcutValidationFailed(Action<string, string> sink, string reason)
        {
            if (sink == null) return;
            sink(PhrasesClipboardTelemetry.EventOperationFail,
                "{\"page_type\":\"" + SettingSwitchTracker.PageTypeSmartText
                + "\",\"item_name\":\"" + ItemNameManualShortcut
                + "\",\"reason\":\"" + SettingSwitchTracker.Escape(reason) + "\"}");
        }

        /// <summary>
        /// Renders the modifiers in the fixed order ctrl, alt, shift, win, then the key, joined
        /// with '+'. Example: LeftControl|AnyShift with a key whose display name is "A" gives
        /// "left_ctrl+shift+A"; flags 0 with NoKey give an empty string.
        /// </summary>
        public static string FormatShortcut(int modifierFlags, int keyCode)
        {
            List<string> parts = new List<string>(4);
            AddModifier(parts, modifierFlags, AnyControl, LeftControl, RightControl, "ctrl");
            AddModifier(parts, modifierFlags, AnyAlt, LeftAlt, RightAlt, "alt");
            AddModifier(parts, modifierFlags, AnyShift, LeftShift, RightShift, "shift");
            AddModifier(parts, modifierFlags, AnyWindows, LeftWindows, RightWindows, "win");

            if (keyCode != NoKey)
            {
                string key = ShortcutKeys.NormalKeyDisplayName(keyCode);
                // When the display-name lookup gives null or empty, the decimal key code is used
                // instead.
                parts.Add(string.IsNullOrEmpty(key) ? keyCode.ToString() : key);
            }
            return string.Join("+", parts);
        }

        private static void CountKeys(int modifierFlags, int keyCode, out int modifierCount, out int nonModifierCount)
        {
            modifierCount = ModifierCount(modifierFlags, AnyControl, LeftControl, RightControl)
                          + ModifierCount(modifierFlags, AnyAlt, LeftAlt, RightAlt)
                          + ModifierCount(modifierFlags, AnyShift, LeftShift, RightShift)
                          + ModifierCount(modifierFlags, AnyWindows, LeftWindows, RightWindows);
            nonModifierCount = keyCode != NoKey ? 1 : 0;
        }

        /// <summary>
        /// Left and right bits count separately, so LeftControl|RightControl counts 2. The any-side
        /// bit counts 1 only when neither side bit is set, so AnyControl|LeftControl counts 1.
        /// </summary>
        private static int ModifierCount(int flags, int anySide, int left, int right)
        {
            bool l = (flags & left) != 0;
            bool r = (flags & right) != 0;
            if (l || r)
                return (l ? 1 : 0) + (r ? 1 : 0);
            return (flags & anySide) != 0 ? 1 : 0;
        }

        private static void AddModifier(List<string> parts, int flags, int anySide, int left, int right, string name)
        {
            bool l = (flags & left) != 0;
            bool r = (flags & right) != 0;
            if (l) parts.Add("left_" + name);
            if (r) parts.Add("right_" + name);
            // The plain name is added only when no side bit is set, so a modifier never appears
            // both plain and sided.
            if (!l && !r && (flags & anySide) != 0) parts.Add(name);
        }
    }
}
