/*
 * Maps virtual-key codes to shortcut modifiers and display text. The eight left and right modifier
 * keys convert between VK code, ShortcutModifier value, internal name, display name and a one-bit
 * flag. This lets a combination be stored as a bitmask of the Mod values. KeyDisplayName sends
 * every other key to NormalKeyDisplayName, which names letters, digits, function keys, numpad
 * digits and a fixed table, and returns an empty string otherwise.
 */
namespace MellaRix.Settings.ViewModels.Shortcut
{
    public static class ShortcutKeys
    {
        public const int VkLShift = 0xA0;
        public const int VkRShift = 0xA1;
        public const int VkLCtrl = 0xA2;
        public const int VkRCtrl = 0xA3;
        public const int VkLAlt = 0xA4;
        public const int VkRAlt = 0xA5;
        public const int VkLWin = 0x5B;
        public const int VkRWin = 0x5C;
        public const int VkProcessKey = 0xE5;

        /// <summary>
        /// Each flag is a distinct bit, so flags combine with OR: for example, LCtrl with RShift is
        /// 0x1 | 0x20 = 0x21, and all eight together give 0xFF.
        /// </summary>
        public const int ModLCtrl = 0x1;
        public const int ModRCtrl = 0x2;
        public const int ModLAlt = 0x4;
        public const int ModRAlt = 0x8;
        public const int ModLShift = 0x10;
        public const int ModRShift = 0x20;
        public const int ModLWin = 0x40;
        public const int ModRWin = 0x80;

        /// <summary>
        /// Only the eight side-specific modifier codes count; any other code, including
        /// VkProcessKey, returns false.
        /// </summary>
        public static bool IsModifierVk(int vk)
        {
            return vk == VkLShift || vk == VkRShift
                || vk == VkLCtrl || vk == VkRCtrl
                || vk == VkLAlt || vk == VkRAlt
                || vk == VkLWin || vk == VkRWin;
        }

        /// <summary>
        /// On a false return, modifier is set to LCtrl only because an out parameter must be
        /// assigned, so callers must check the return value before using it.
        /// </summary>
        public static bool TryGetModifier(int vk, out ShortcutModifier modifier)
        {
            switch (vk)
            {
                case VkLCtrl:
                    modifier = ShortcutModifier.LCtrl;
                    return true;
                case VkRCtrl:
                    modifier = ShortcutModifier.RCtrl;
                    return true;
                case VkLAlt:
                    modifier = ShortcutModifier.LAlt;
                    return true;
                case VkRAlt:
                    modifier = ShortcutModifier.RAlt;
                    return true;
                case VkLShift:
                    modifier = ShortcutModifier.LShift;
                    return true;
                case VkRShift:
                    modifier = ShortcutModifier.RShift;
                    return true;
                case VkLWin:
                    modifier = ShortcutModifier.LWin;
                    return true;
                case VkRWin:
                    modifier = ShortcutModifier.RWin;
                    return true;
                default:
                    modifier = ShortcutModifier.LCtrl;
                    return false;
            }
        }

        /// <summary>
        /// The inverse of TryGetModifier. A value outside the eight cases yields 0 here, just as
        /// ModifierFlag yields 0 and the two name methods yield an empty string.
        /// </summary>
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
                default: return 0;
            }
        }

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
                default: return 0;
            }
        }

        /// <summary>
        /// Returns false for every right-side value and for any value outside the eight.
        /// </summary>
        public static bool IsLeft(ShortcutModifier modifier)
        {
            return modifier == ShortcutModifier.LCtrl
                || modifier == ShortcutModifier.LAlt
                || modifier == ShortcutModifier.LShift
                || modifier == ShortcutModifier.LWin;
        }

        /// <summary>
        /// Modifier codes get their side-specific display name, so left and right Ctrl read
        /// differently; all other codes go to NormalKeyDisplayName.
        /// </summary>
        public static string KeyDisplayName(int vk)
        {
            ShortcutModifier modifier;
            if (TryGetModifier(vk, out modifier))
            {
                return ToDisplayName(modifier);
            }

            return NormalKeyDisplayName(vk);
        }

        /// <summary>
        /// The range checks run before the table. Letters and digits cast the code to its ASCII
        /// character, so 0x41 gives "A" and 0x35 gives "5".
        /// </summary>
        public static string NormalKeyDisplayName(int vk)
        {
            if (vk >= 0x41 && vk <= 0x5A)
            {
                return ((char)vk).ToString();
            }

            if (vk >= 0x30 && vk <= 0x39)
            {
                return ((char)vk).ToString();
            }

            // The offset is counted from F1: 0x70 gives "F1", 0x7B gives 0x7B - 0x70 + 1 = 12,
            // "F12", and 0x87 gives "F24".
            if (vk >= 0x70 && vk <= 0x87)
            {
                return "F" + (vk - 0x70 + 1);
            }

            // Numpad digits count from zero: 0x60 gives "Num 0" and 0x69 gives "Num 9".
            if (vk >= 0x60 && vk <= 0x69)
            {
                return "Num " + (vk - 0x60);
            }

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
                case 0xC0: return "`";
                case 0xDB: return "[";
                case 0xDC: return "\\";
                case 0xDD: return "]";
                case 0xDE: return "'";
                // Any code that matches no range and no case above returns an empty string, never
                // null.
                default: return "";
            }
        }
    }
}
