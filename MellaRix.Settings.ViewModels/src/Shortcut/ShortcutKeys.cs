/*
 * Translates Windows virtual-key codes for a shortcut editor into modifier identities,
 * pressed-state bit flags and display text. A key code is first tested with IsModifierVk or
 * TryGetModifier. A modifier then goes through ToVk, ToName, ToDisplayName, ModifierFlag or
 * IsLeft, and any other key goes to NormalKeyDisplayName. KeyDisplayName joins both paths so a
 * caller can label any captured key with one call. All members are static and pure, with no shared
 * state, so call order never matters.
 */
namespace MellaRix.Settings.ViewModels.Shortcut
{
    /// <summary>
    /// 快捷键 vk 常量、判定与显示。
    /// </summary>
    public static class ShortcutKeys
    {
        /// <summary>
        /// Left and right modifiers have separate Windows virtual-key codes, so a shortcut can
        /// tell, for example, left Shift (0xA0) from right Shift (0xA1).
        /// </summary>
        public const int VkLShift = 0xA0;
        public const int VkRShift = 0xA1;
        public const int VkLCtrl = 0xA2;
        public const int VkRCtrl = 0xA3;
        public const int VkLAlt = 0xA4;
        public const int VkRAlt = 0xA5;
        public const int VkLWin = 0x5B;
        public const int VkRWin = 0x5C;
        public const int VkProcessKey = 0xE5;
        public const int VkMButton = 0x04;
        public const int VkXButton1 = 0x05;
        public const int VkXButton2 = 0x06;

        /// <summary>
        /// Each left or right modifier owns one bit, from bit 0 to bit 7, so any set of held
        /// modifiers fits in one int no larger than 0xFF; LCtrl plus RShift gives 1 | 32 = 33.
        /// </summary>
        public const int ModLCtrl = 1 << 0;
        public const int ModRCtrl = 1 << 1;
        public const int ModLAlt = 1 << 2;
        public const int ModRAlt = 1 << 3;
        public const int ModLShift = 1 << 4;
        public const int ModRShift = 1 << 5;
        public const int ModLWin = 1 << 6;
        public const int ModRWin = 1 << 7;

        /// <summary>是否为鼠标侧键/中键 vk。</summary>
        public static bool IsMouseButtonVk(int vk) => vk == VkMButton || vk == VkXButton1 || vk == VkXButton2;

        /// <summary>vk 是否为修饰键。</summary>
        public static bool IsModifierVk(int vk)
        {
            return vk == VkLShift || vk == VkRShift || vk == VkLCtrl || vk == VkRCtrl
                || vk == VkLAlt || vk == VkRAlt || vk == VkLWin || vk == VkRWin;
        }

        /// <summary>
        /// The eight cases mirror IsModifierVk, so the two always agree on which codes count as
        /// modifiers.
        /// </summary>
        public static bool TryGetModifier(int vk, out ShortcutModifier modifier)
        {
            switch (vk)
            {
                case VkLCtrl: modifier = ShortcutModifier.LCtrl; return true;
                case VkRCtrl: modifier = ShortcutModifier.RCtrl; return true;
                case VkLAlt: modifier = ShortcutModifier.LAlt; return true;
                case VkRAlt: modifier = ShortcutModifier.RAlt; return true;
                case VkLShift: modifier = ShortcutModifier.LShift; return true;
                case VkRShift: modifier = ShortcutModifier.RShift; return true;
                case VkLWin: modifier = ShortcutModifier.LWin; return true;
                case VkRWin: modifier = ShortcutModifier.RWin; return true;
                // On failure the out value is still set to LCtrl, so callers must check the return
                // value rather than the modifier.
                default: modifier = ShortcutModifier.LCtrl; return false;
            }
        }

        /// <summary>修饰键 → vk（LCtrl/RCtrl/LAlt/RAlt/LShift/RShift/LWin/RWin）。</summary>
        public static int ToVk(ShortcutModifier modifier)
        {
            switch (modifier)
            {
                case ShortcutModifier.LCtrl: return VkLCtrl;
                case ShortcutModifier.RCtrl: return VkRCtrl;
                case ShortcutModifier.LAlt: return VkLAlt;
                case ShortcutModifier.RAlt: return VkRAlt;
                case ShortcutModifier.LShift: return VkLShift;
                case ShortcutModifier.RShift: return VkRShift;
                case ShortcutModifier.LWin: return VkLWin;
                case ShortcutModifier.RWin: return VkRWin;
                // Returns 0 for a value outside the eight named members; 0 matches none of the key
                // constants above.
                default: return 0;
            }
        }

        /// <summary>
        /// Gives the fixed English name of a modifier, and an empty string for any value outside
        /// the eight members.
        /// </summary>
        public static string ToName(ShortcutModifier modifier)
        {
            switch (modifier)
            {
                case ShortcutModifier.LCtrl: return "LCtrl";
                case ShortcutModifier.RCtrl: return "RCtrl";
                case ShortcutModifier.LAlt: return "LAlt";
                case ShortcutModifier.RAlt: return "RAlt";
                case ShortcutModifier.LShift: return "LShift";
                case ShortcutModifier.RShift: return "RShift";
                case ShortcutModifier.LWin: return "LWin";
                case ShortcutModifier.RWin: return "RWin";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Gives the Chinese label shown to the user; KeyDisplayName uses it for modifier keys.
        /// </summary>
        public static string ToDisplayName(ShortcutModifier modifier)
        {
            switch (modifier)
            {
                case ShortcutModifier.LCtrl: return "左 Ctrl";
                case ShortcutModifier.RCtrl: return "右 Ctrl";
                case ShortcutModifier.LAlt: return "左 Alt";
                case ShortcutModifier.RAlt: return "右 Alt";
                case ShortcutModifier.LShift: return "左 Shift";
                case ShortcutModifier.RShift: return "右 Shift";
                case ShortcutModifier.LWin: return "左 Win";
                case ShortcutModifier.RWin: return "右 Win";
                default: return string.Empty;
            }
        }

        /// <summary>修饰键按下位掩码。</summary>
        public static int ModifierFlag(ShortcutModifier modifier)
        {
            switch (modifier)
            {
                case ShortcutModifier.LCtrl: return ModLCtrl;
                case ShortcutModifier.RCtrl: return ModRCtrl;
                case ShortcutModifier.LAlt: return ModLAlt;
                case ShortcutModifier.RAlt: return ModRAlt;
                case ShortcutModifier.LShift: return ModLShift;
                case ShortcutModifier.RShift: return ModRShift;
                case ShortcutModifier.LWin: return ModLWin;
                case ShortcutModifier.RWin: return ModRWin;
                // A value outside the eight members yields 0, which sets no bit when OR-ed into a
                // mask.
                default: return 0;
            }
        }

        /// <summary>是否为左侧的修饰键变体（左侧 = 带「L」前缀或 LWin）。</summary>
        public static bool IsLeft(ShortcutModifier modifier)
        {
            switch (modifier)
            {
                case ShortcutModifier.LCtrl:
                case ShortcutModifier.LAlt:
                case ShortcutModifier.LShift:
                case ShortcutModifier.LWin:
                    return true;
                default:
                    // Right-side variants and any unlisted value both give false.
                    return false;
            }
        }

        /// <summary>
        /// Modifiers are checked first because NormalKeyDisplayName has no modifier cases; for 0xA0
        /// it would return an empty string instead of "左 Shift".
        /// </summary>
        public static string KeyDisplayName(int vk)
        {
            if (TryGetModifier(vk, out ShortcutModifier modifier))
            {
                return ToDisplayName(modifier);
            }
            return NormalKeyDisplayName(vk);
        }

        /// <summary>
        /// Gives the label for a non-modifier key, or an empty string when the code is not listed,
        /// so an empty result means the key has no name here.
        /// </summary>
        public static string NormalKeyDisplayName(int vk)
        {
            // Letter key codes equal the uppercase ASCII codes, so the cast gives the letter
            // itself; 0x41 gives "A". The range ends at 0x5A, which keeps the Win keys (0x5B,
            // 0x5C) out.
            if (vk >= 0x41 && vk <= 0x5A)
            {
                return ((char)vk).ToString();
            }

            // Top-row digit key codes equal ASCII '0' to '9', so the same cast works.
            if (vk >= 0x30 && vk <= 0x39)
            {
                return ((char)vk).ToString();
            }

            // 0x70 to 0x87 is F1 to F24; 0x7B gives 0x7B - 0x70 + 1 = 12, so "F12".
            if (vk >= 0x70 && vk <= 0x87)
            {
                int n = vk - 0x70 + 1;
                return "F" + n;
            }

            // Numpad digits run from 0x60 upward, so 0x65 gives "Num 5".
            if (vk >= 0x60 && vk <= 0x69)
            {
                return "Num " + (vk - 0x60);
            }

            // Mouse buttons that IsMouseButtonVk accepts get Chinese labels here.
            if (vk == VkMButton)
            {
                return "鼠标中键";
            }

            if (vk == VkXButton1)
            {
                return "鼠标侧键 1";
            }

            if (vk == VkXButton2)
            {
                return "鼠标侧键 2";
            }

            // Covers editing, navigation and numpad operator keys, then the punctuation keys,
            // which are labelled with their unshifted US-layout symbol.
            switch (vk)
            {
                case 0x08: return "Backspace";
                case 0x13: return "Pause";
                case 0x14: return "CapsLock";
                case 0x6B: return "Num +";
                case 0x6D: return "Num -";
                case 0x6A: return "Num *";
                case 0x6F: return "Num /";
                case 0x6E: return "Num .";
                case 0x20: return "空格";
                case 0x09: return "Tab";
                case 0x0D: return "Enter";
                case 0x1B: return "Esc";
                case 0x2E: return "Delete";
                case 0x2D: return "Insert";
                case 0x2C: return "PrtSc";
                case 0x24: return "Home";
                case 0x23: return "End";
                case 0x21: return "PageUp";
                case 0x22: return "PageDown";
                case 0x25: return "←";
                case 0x27: return "→";
                case 0x26: return "↑";
                case 0x28: return "↓";
                case 0xBC: return ",";
                case 0xBE: return ".";
                case 0xBD: return "-";
                case 0xBB: return "=";
                case 0xBA: return ";";
                case 0xBF: return "/";
                case 0xC0: return "～";
                case 0xDB: return "[";
                case 0xDC: return "\\";
                case 0xDD: return "]";
                case 0xDE: return "'";
                default: return "";
            }
        }
    }
}
