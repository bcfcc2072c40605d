/*
 * Models keyboard shortcuts for the settings screens. A capture session turns raw virtual-key down
 * and up events into a ShortcutComboModel, and a rule validator checks the combo's shape. A
 * conflict detector then checks the combo against reserved system combinations, the input-method
 * switch hotkeys read from the registry, the program's other shortcuts and a live RegisterHotKey
 * probe. Between these steps a combo travels as an int of binding flags and a virtual-key code; in
 * the flags, the low four bits are the Win32 MOD_* values and bits 0x0100–0x8000 mark left and
 * right Ctrl, Alt, Shift and Win. EnabledImeShortcuts produces the input-method shortcuts as pairs
 * of that same form, which matches what DetectConflict takes for other shortcuts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MellaRix.Settings.ViewModels.Ipc;

namespace MellaRix.Settings.ViewModels.Shortcut
{
    /// <summary>
    /// Builds (binding modifier flags, virtual-key code) pairs for the input-method hotkeys that
    /// the keyboard settings turn on, using the bit layout of
    /// ShortcutComboModel.ToBindingModifierFlags.
    /// </summary>
    public static class EnabledImeShortcuts
    {
        public static List<Tuple<int, int>> Collect(bool useShift, bool useCtrl, bool enableFullHalf, bool enablePunctuation)
        {
            // Worked values: 4100 is 0x1004, the left-Shift side bit 0x1000 plus generic Shift
            // 0x0004, and 8196 is 0x2004 for right Shift. 258 is 0x0102 and 514 is 0x0202 for left
            // and right Ctrl. Each switch adds its own distinct pairs, so the list never holds
            // duplicates.
            var result = new List<Tuple<int, int>>();
            if (enableFullHalf)
            {
                result.Add(Tuple.Create(4100, 32)); // LShift, Space
                result.Add(Tuple.Create(8196, 32)); // RShift, Space
            }
            if (enablePunctuation)
            {
                result.Add(Tuple.Create(258, 190)); // LCtrl, '.'
                result.Add(Tuple.Create(514, 190)); // RCtrl, '.'
            }
            // A key code of 0 means a modifier-only shortcut with no main key.
            if (useShift)
            {
                result.Add(Tuple.Create(4100, 0));
                result.Add(Tuple.Create(8196, 0));
            }
            if (useCtrl)
            {
                result.Add(Tuple.Create(258, 0));
                result.Add(Tuple.Create(514, 0));
            }
            return result;
        }

        /// <summary>
        /// Reads the four switches from a nested "keyboard" dictionary. If the snapshot is null,
        /// has no "keyboard" entry, or that entry is not a dictionary, the defaults stand and the
        /// result is just (4100, 0) and (8196, 0).
        /// </summary>
        public static List<Tuple<int, int>> CollectFromSnapshot(IDictionary<string, object> snapshot)
        {
            var useShift = true;
            var useCtrl = false;
            var enableFullHalf = false;
            var enablePunctuation = false;

            var keyboard = ReadDict(snapshot, "keyboard");
            if (keyboard != null)
            {
                useShift = ReadBool(keyboard, "useShift", true);
                useCtrl = ReadBool(keyboard, "useCtrl", false);
                enableFullHalf = ReadBool(keyboard, "enableFullHalfHotkey", false);
                enablePunctuation = ReadBool(keyboard, "enablePunctuationHotkey", false);
            }
            return Collect(useShift, useCtrl, enableFullHalf, enablePunctuation);
        }

        /// <summary>
        /// Returns the value under key only when it is itself a string-keyed dictionary; a null
        /// source, a missing key or any other value type yields null.
        /// </summary>
        private static IDictionary<string, object> ReadDict(IDictionary<string, object> src, string key)
        {
            object value;
            if (src != null && src.TryGetValue(key, out value))
            {
                var dict = value as IDictionary<string, object>;
                if (dict != null) return dict;
            }
            return null;
        }

        /// <summary>
        /// Lenient read: a real bool is returned as is and null or missing gives fallback. Other
        /// values go through Convert.ToBoolean with the invariant culture, so "true"/"False"
        /// strings and nonzero numbers work, and anything it rejects, such as "yes", also falls
        /// back.
        /// </summary>
        private static bool ReadBool(IDictionary<string, object> src, string key, bool fallback)
        {
            object value;
            if (!src.TryGetValue(key, out value) || value == null) return fallback;
            if (value is bool) return (bool)value;
            try { return Convert.ToBoolean(value, CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }
    }

    /// <summary>
    /// Checks the shape of a captured combo and maps each reason code, the conflict codes included,
    /// to its display message.
    /// </summary>
    public static class LocalShortcutValidator
    {
        public const string ReasonTooManyKeys = "too_many_keys";
        public const string ReasonMissingModifier = "missing_modifier";
        public const string ReasonTooManyNormalKeys = "too_many_normal_keys";
        public const string ReasonConflictImeSwitch = "conflict_ime_switch";
        public const string ReasonConflictInternal = "conflict_internal";
        public const string ReasonConflictSystem = "conflict_system";
        public const string ReasonConflictOtherApp = "conflict_other_app";

        /// <summary>
        /// Some reasons share one message: input-method switch and system conflicts read the same,
        /// as do too many keys and a missing modifier. A null or unknown reason maps to an empty
        /// string.
        /// </summary>
        public static string MessageFor(string reason)
        {
            switch (reason)
            {
                case ReasonConflictImeSwitch:
                case ReasonConflictSystem:
                    return "已被系统占用，请尝试其他快捷键";
                case ReasonConflictInternal:
                    return "已被其他操作占用，请尝试其他快捷键";
                case ReasonConflictOtherApp:
                    return "已被其他软件占用，请尝试其他快捷键";
                case ReasonTooManyKeys:
                case ReasonMissingModifier:
                    return "首键须为 Ctrl/Alt/Shift/Win 开头，最多 3 个键";
                case ReasonTooManyNormalKeys:
                    return "最多包含 1 个字母/数字/符号";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// The message is looked up from the reason, so callers pass only the code.
        /// </summary>
        public static ShortcutValidationResult Fail(string reason)
        {
            return new ShortcutValidationResult(false, reason, MessageFor(reason));
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins. Ctrl + A + B has three keys and
        /// a modifier, then fails with too_many_normal_keys; a four-key combo with no modifier
        /// reports too_many_keys, not missing_modifier. A null or empty combo passes.
        /// </summary>
        public static ShortcutValidationResult ValidateRules(ShortcutComboModel combo)
        {
            if (combo == null || combo.IsEmpty)
                return ShortcutValidationResult.Pass();
            if (combo.TotalKeyCount > 3)
                return Fail(ReasonTooManyKeys);
            if (!combo.HasModifier)
                return Fail(ReasonMissingModifier);
            if (combo.HasMultipleNormalKeys)
                return Fail(ReasonTooManyNormalKeys);
            return ShortcutValidationResult.Pass();
        }
    }

    /// <summary>
    /// Turns KeyDown/KeyUp calls into combos. It tracks the held keys and remembers the single
    /// non-modifier main key. It raises Committed when a shortcut is complete, or ImmediateError
    /// once when input breaks a rule. While an error is set, commits are suppressed until the next
    /// KeyDown or Reset clears it.
    /// </summary>
    public sealed class ShortcutCaptureSession
    {
        public event EventHandler<ShortcutComboModel> Committed;
        public event EventHandler<string> ImmediateError;

        /// <summary>
        /// Every key counted as held, modifiers and main key alike; BuildCombo reads the modifiers
        /// from here.
        /// </summary>
        private readonly HashSet<int> pressedVk = new HashSet<int>();
        /// <summary>
        /// Virtual-key code of the one non-modifier key in the combo, 0 when none is held.
        /// </summary>
        private int pendingMainKey;
        /// <summary>
        /// Reason code of the current error, or null; while it is non-null, BuildAndCommit does
        /// nothing and KeyUp only trims state.
        /// </summary>
        private string immediateError;

        public IReadOnlyCollection<int> PressedKeys
        {
            get { return pressedVk; }
        }

        public int PendingMainKey
        {
            get { return pendingMainKey; }
        }

        public bool HasImmediateError
        {
            get { return immediateError != null; }
        }

        public ShortcutComboModel ImmediateErrorCombo { get; private set; }

        public bool IsEmpty
        {
            get { return pressedVk.Count == 0 && pendingMainKey == 0; }
        }

        /// <summary>
        /// Any key press clears an earlier error, but keys already in the held set stay there.
        /// </summary>
        public void KeyDown(int vk)
        {
            if (immediateError != null)
            {
                immediateError = null;
                ImmediateErrorCombo = null;
            }

            ShortcutModifier mod;
            if (ShortcutKeys.TryGetModifier(vk, out mod))
            {
                // Add returns false for a modifier already held, so repeated KeyDown events for it
                // do nothing.
                if (!pressedVk.Add(vk)) return;
                // Reaching three held keys, the limit ValidateRules allows, commits without
                // waiting for a release: Ctrl, Alt, then Shift commits Ctrl + Alt + Shift on the
                // third press.
                if (pressedVk.Count >= 3)
                    BuildAndCommit();
                return;
            }

            // A second, different non-modifier while one is held breaks the one-main-key rule.
            // FailImmediate runs before ClearPressed, so the error combo still shows the held
            // modifiers plus both normal keys.
            if (pendingMainKey != 0 && pendingMainKey != vk)
            {
                FailImmediate(LocalShortcutValidator.ReasonTooManyNormalKeys, vk);
                ClearPressed();
                return;
            }

            // A repeat of the same main key passes both checks and changes nothing.
            if ((pendingMainKey == 0))
            {
                pendingMainKey = vk;
                pressedVk.Add(vk);
                if (pressedVk.Count >= 3)
                    BuildAndCommit();
            }
        }

        /// <summary>
        /// A release decides when a shortcut is complete. Releasing the main key commits, and
        /// releasing a modifier commits only when no main key is held. A modifier released while
        /// the main key is held stays in the set, so Ctrl down, A down, Ctrl up, A up still commits
        /// Ctrl + A.
        /// </summary>
        public void KeyUp(int vk)
        {
            // After an error, releases only shrink the held state and never commit, so letting go
            // of the offending keys records nothing.
            if (immediateError != null)
            {
                pressedVk.Remove(vk);
                if (pendingMainKey == vk) pendingMainKey = 0;
                return;
            }

            ShortcutModifier mod;
            if (ShortcutKeys.TryGetModifier(vk, out mod))
            {
                // Modifier-only shortcuts commit here, and the released modifier is still in the
                // set, so it is part of the combo. With no held keys or more than three, the key
                // is just dropped.
                if (pendingMainKey == 0)
                {
                    var n = pressedVk.Count;
                    if (n >= 1 && n <= 3)
                    {
                        BuildAndCommit();
                        return;
                    }
                    pressedVk.Remove(vk);
                }
                return;
            }

            // Committing leaves the held set as it is; only KeyUp removals, Reset and the
            // too-many-normal-keys path shrink it.
            if (pendingMainKey == vk)
            {
                BuildAndCommit();
                return;
            }

            // Releasing any other non-modifier, such as one added through SeedPressed, just
            // removes it.
            pressedVk.Remove(vk);
        }

        /// <summary>
        /// Marks a key as held without events and without setting the main key. A seeded modifier
        /// joins the next combo, while BuildCombo ignores a seeded non-modifier.
        /// </summary>
        public void SeedPressed(int vk)
        {
            pressedVk.Add(vk);
        }

        public void Backspace()
        {
            Reset();
        }

        public void Reset()
        {
            ClearPressed();
            immediateError = null;
            ImmediateErrorCombo = null;
        }

        private void ClearPressed()
        {
            pressedVk.Clear();
            pendingMainKey = 0;
        }

        /// <summary>
        /// Reports an outside error through the same path as rule breaks. Held keys are kept, and
        /// nothing happens if an error is already set.
        /// </summary>
        public void Interrupt(string reason)
        {
            FailImmediate(reason);
        }

        public bool IsPressed(int vk)
        {
            return pressedVk.Contains(vk);
        }

        public ShortcutComboModel BuildCurrentCombo()
        {
            return BuildCombo(0);
        }

        /// <summary>
        /// Combines the held modifiers with the main key. A nonzero violatingVk that differs from
        /// the main key becomes a second normal key, so the error combo reports
        /// HasMultipleNormalKeys; the model sorts and dedups both lists.
        /// </summary>
        private ShortcutComboModel BuildCombo(int violatingVk)
        {
            var mods = new List<ShortcutModifier>();
            // Non-modifier entries of the held set, the main key included, are skipped; only
            // pendingMainKey supplies normal keys.
            foreach (var vk in pressedVk)
            {
                ShortcutModifier m;
                if (ShortcutKeys.TryGetModifier(vk, out m)) mods.Add(m);
            }
            var normals = new List<int>();
            if (pendingMainKey != 0) normals.Add(pendingMainKey);
            if (violatingVk != 0 && violatingVk != pendingMainKey) normals.Add(violatingVk);
            return new ShortcutComboModel(normals, mods);
        }

        private void BuildAndCommit()
        {
            // No commit while an error is pending, so a rule break never also reports a combo.
            if (immediateError != null) return;

            var combo = BuildCurrentCombo();
            if (Committed != null) Committed(this, combo);
        }

        /// <summary>
        /// The first error wins: later failures keep the original reason and combo until KeyDown or
        /// Reset clears them. The combo is stored before the event fires, so handlers can read
        /// ImmediateErrorCombo.
        /// </summary>
        private void FailImmediate(string reason, int violatingVk = 0)
        {
            if (immediateError != null) return;
            immediateError = reason;
            ImmediateErrorCombo = BuildCombo(violatingVk);
            if (ImmediateError != null) ImmediateError(this, reason);
        }
    }

    /// <summary>
    /// Holds a key combination as deduplicated, sorted lists of normal virtual-key codes and
    /// modifiers, with conversions to the binding form (modifier flags plus one key code) and back.
    /// </summary>
    public sealed class ShortcutComboModel
    {
        private readonly List<ShortcutModifier> modifiers;
        private readonly List<int> normalKeys;

        /// <summary>
        /// Same layout as ShortcutConflictDetector's constants: the low four bits are generic MOD_*
        /// values, and each sided modifier has its own bit from 0x0100 up, left before right.
        /// </summary>
        private const int ModAlt = 0x0001;
        private const int ModControl = 0x0002;
        private const int ModShift = 0x0004;
        private const int ModWin = 0x0008;
        private const int ExtLCtrl = 0x0100;
        private const int ExtRCtrl = 0x0200;
        private const int ExtLAlt = 0x0400;
        private const int ExtRAlt = 0x0800;
        private const int ExtLShift = 0x1000;
        private const int ExtRShift = 0x2000;
        private const int ExtLWin = 0x4000;
        private const int ExtRWin = 0x8000;

        /// <summary>
        /// Dedup and sort make the model independent of press order and repeats: keys {0x42, 0x41,
        /// 0x41} become [0x41, 0x42], and modifiers are ordered by enum value. Null lists become
        /// empty.
        /// </summary>
        public ShortcutComboModel(IEnumerable<int> normalKeys, IEnumerable<ShortcutModifier> modifiers)
        {
            this.normalKeys = (normalKeys ?? Enumerable.Empty<int>())
                .Distinct()
                .OrderBy(k => k)
                .ToList();
            this.modifiers = (modifiers ?? Enumerable.Empty<ShortcutModifier>())
                .Distinct()
                .OrderBy(m => m)
                .ToList();
        }

        public IReadOnlyList<int> NormalKeys { get { return normalKeys; } }
        public IReadOnlyList<ShortcutModifier> Modifiers { get { return modifiers; } }

        /// <summary>
        /// 0 unless there is exactly one normal key, so modifier-only and multi-key combos both
        /// give 0.
        /// </summary>
        public int NormalKeyCode { get { return normalKeys.Count == 1 ? normalKeys[0] : 0; } }

        /// <summary>
        /// At most one normal key and at least one key of any kind; unlike ValidateRules, there is
        /// no modifier requirement and no total limit.
        /// </summary>
        public bool IsWellFormed
        {
            get { return normalKeys.Count <= 1 && (normalKeys.Count > 0 || modifiers.Count > 0); }
        }

        public bool IsEmpty
        {
            get { return normalKeys.Count == 0 && modifiers.Count == 0; }
        }

        public int TotalKeyCount { get { return normalKeys.Count + modifiers.Count; } }

        public bool HasMultipleNormalKeys { get { return normalKeys.Count > 1; } }

        public bool HasModifier { get { return modifiers.Count > 0; } }

        public IList<string> ToModifierNames()
        {
            return modifiers.Select(ShortcutKeys.ToName).ToList();
        }

        public int ToModifierFlags()
        {
            var flag = 0;
            foreach (var m in modifiers) flag |= ShortcutKeys.ModifierFlag(m);
            return flag;
        }

        /// <summary>
        /// Same result as NormalKeyCode: the single key, or 0.
        /// </summary>
        public int ToBindingKeyCode()
        {
            return normalKeys.Count != 1 ? 0 : normalKeys[0];
        }

        /// <summary>
        /// Each sided modifier sets its side bit and its generic bit. LCtrl + RShift gives
        /// 0x0100|0x0002|0x2000|0x0004 = 0x2106; LCtrl alone gives 0x0102 = 258, as in
        /// EnabledImeShortcuts. Enum values outside the eight cases add nothing.
        /// </summary>
        public int ToBindingModifierFlags()
        {
            var flags = 0;
            foreach (var m in modifiers)
            {
                switch (m)
                {
                    case ShortcutModifier.LCtrl: flags |= ExtLCtrl | ModControl; break;
                    case ShortcutModifier.RCtrl: flags |= ExtRCtrl | ModControl; break;
                    case ShortcutModifier.LAlt: flags |= ExtLAlt | ModAlt; break;
                    case ShortcutModifier.RAlt: flags |= ExtRAlt | ModAlt; break;
                    case ShortcutModifier.LShift: flags |= ExtLShift | ModShift; break;
                    case ShortcutModifier.RShift: flags |= ExtRShift | ModShift; break;
                    case ShortcutModifier.LWin: flags |= ExtLWin | ModWin; break;
                    case ShortcutModifier.RWin: flags |= ExtRWin | ModWin; break;
                }
            }
            return flags;
        }

        /// <summary>
        /// The reverse of ToBindingModifierFlags and ToBindingKeyCode, to show a saved binding. Side
        /// bits follow ShortcutModifier's order from 0x0100; a generic MOD_* bit with neither side
        /// bit (a default such as MOD_ALT) shows as the left modifier.
        /// </summary>
        public static ShortcutComboModel FromBinding(int modifierFlags, int keyCode)
        {
            // Indexed by i / 2, so each side pair in the loop meets its generic bit in the order
            // Ctrl, Alt, Shift, Win.
            int[] generic = { ModControl, ModAlt, ModShift, ModWin };
            var result = new List<ShortcutModifier>();
            // i steps through 0, 2, 4 and 6. Shifting 0x0100 by i and i + 1 walks the side bits in
            // pairs (0x0100/0x0200, 0x0400/0x0800 and so on), and i and i + 1 are cast straight to
            // the left and right modifier values.
            for (var i = 0; i < 8; i += 2)
            {
                int left = ExtLCtrl << i, right = ExtLCtrl << (i + 1);
                // FromBinding(0x0206, 0x41): at i = 0 the right-Ctrl bit 0x0200 is set, so generic
                // Ctrl adds no left Ctrl and only value 1 is added. At i = 4 neither Shift side
                // bit is set but generic 0x0004 is, so value 4 is added. Both side bits set yields
                // both modifiers.
                if ((modifierFlags & left) != 0 || ((modifierFlags & (left | right)) == 0 && (modifierFlags & generic[i / 2]) != 0))
                    result.Add((ShortcutModifier)i);
                if ((modifierFlags & right) != 0) result.Add((ShortcutModifier)(i + 1));
            }
            // A key code of 0 means no normal key, so the result is modifier-only.
            return new ShortcutComboModel(keyCode != 0 ? new[] { keyCode } : null, result);
        }

        /// <summary>
        /// Modifiers come first in sorted order, then normal keys, joined with " + ". A key with no
        /// display name is left out, and a combo with nothing to show gives an empty string.
        /// </summary>
        public string ToDisplayText()
        {
            var parts = new List<string>();
            foreach (var m in modifiers) parts.Add(ShortcutKeys.ToDisplayName(m));
            foreach (var vk in normalKeys)
            {
                var name = ShortcutKeys.NormalKeyDisplayName(vk);
                if (!string.IsNullOrEmpty(name)) parts.Add(name);
            }
            return parts.Count == 0 ? string.Empty : string.Join(" + ", parts);
        }

        /// <summary>
        /// Modifier-only combo of right Alt with no normal key.
        /// </summary>
        public static ShortcutComboModel CreateRightAlt()
        {
            return new ShortcutComboModel(Enumerable.Empty<int>(), new[] { ShortcutModifier.RAlt });
        }
    }

    /// <summary>
    /// Decides why a candidate shortcut cannot be used. Modifier arguments use the binding layout
    /// (generic MOD_* bits plus side bits), except ProbeGlobalHotkey and IsLikelySystemHotkey,
    /// which take only generic bits.
    /// </summary>
    public static class ShortcutConflictDetector
    {
        public const int MOD_ALT = 1;
        public const int MOD_CONTROL = 2;
        public const int MOD_SHIFT = 4;
        public const int MOD_WIN = 8;
        /// <summary>
        /// OR-ed only into probe registrations; ToWin32Modifiers masks caller flags to 0x0F, so it
        /// never comes from them.
        /// </summary>
        private const uint MOD_NOREPEAT = 0x00004000;

        public const int EXT_LCONTROL = 0x0100;
        public const int EXT_RCONTROL = 0x0200;
        public const int EXT_LALT = 0x0400;
        public const int EXT_RALT = 0x0800;
        public const int EXT_LSHIFT = 0x1000;
        public const int EXT_RSHIFT = 0x2000;
        public const int EXT_LWIN = 0x4000;
        public const int EXT_RWIN = 0x8000;

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(
            int dwExStyle,
            string lpClassName,
            string lpWindowName,
            int dwStyle,
            int x, int y, int nWidth, int nHeight,
            IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyWindow(IntPtr hWnd);

        // -3 = HWND_MESSAGE: message-only window, not visible, no taskbar button
        private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

        /// <summary>
        /// Seed for probe hotkey ids; Interlocked.Increment runs before each use, so concurrent
        /// probes get distinct ids.
        /// </summary>
        private static int _sNextProbeId = 0x52000001;

        /// <summary>
        /// Checks run from fixed rules to the live probe, and the first hit decides the kind:
        /// reserved system keys, then input-method switch keys, then an exact match with the
        /// program's other shortcuts, then a RegisterHotKey test. If nothing is found, the result
        /// is None.
        /// </summary>
        public static ShortcutConflictKind DetectConflict(int mods, int vk, IEnumerable<Tuple<int, int>> otherShortcuts)
        {
            if (IsSystemReservedShortcut(mods, vk))
                return ShortcutConflictKind.SystemReserved;
            if (IsSwitchInputMethodShortcut(mods, vk))
                return ShortcutConflictKind.ImeSwitch;
            if (ConflictsWithOtherCyraroShortcut(otherShortcuts, mods, vk))
                return ShortcutConflictKind.Internal;

            uint winMods = ToWin32Modifiers(mods);
            // With no generic modifier and no key, for example side bits alone, there is nothing
            // to register and the probe is skipped.
            if (winMods != 0 || vk != 0)
            {
                bool available;
                try
                {
                    available = ProbeGlobalHotkey(winMods, (uint)vk);
                }
                catch
                {
                    // A probe that throws is read as no conflict rather than as occupied.
                    available = true;
                }
                if (!available)
                {
                    // Only generic modifiers reach the probe, so left and right are not told apart
                    // here. A failed registration is labelled as system or other-app by the
                    // IsLikelySystemHotkey heuristic.
                    return IsLikelySystemHotkey(winMods, (uint)vk)
                        ? ShortcutConflictKind.SystemOccupied
                        : ShortcutConflictKind.OtherAppOccupied;
                }
            }

            return ShortcutConflictKind.None;
        }

        /// <summary>
        /// Keeps the generic Alt, Ctrl, Shift and Win bits and drops the side bits: 0x1004 (left
        /// Shift) becomes 4.
        /// </summary>
        public static uint ToWin32Modifiers(int extFlags)
        {
            return (uint)(extFlags & 0x0F);
        }

        /// <summary>
        /// Only generic modifiers count, so left and right are treated alike. Print Screen is
        /// reserved with any modifiers, and Alt with Tab is reserved even with extra modifiers.
        /// </summary>
        public static bool IsSystemReservedShortcut(int mods, int vk)
        {
            var winMods = ToWin32Modifiers(mods);
            var k = (uint)vk;
            bool hasWin = (winMods & MOD_WIN) != 0;

            // 单 Win
            if (k == 0 && winMods == MOD_WIN)
                return true;
            // Win with a letter other than Y or J, or with Tab, a digit or an arrow is reserved;
            // any other key falls through to the general checks.
            if (hasWin)
            {
                if (k >= 0x41 && k <= 0x5A && k != 0x59 && k != 0x4A) return true; // Win + A–Z（Y / J 除外）
                if (k == 0x09) return true;
                if (k >= 0x30 && k <= 0x39) return true;
                if (k >= 0x25 && k <= 0x28) return true; // 方向键
            }
            // Ctrl+Alt+Del
            if ((winMods & (MOD_ALT | MOD_CONTROL)) == (MOD_ALT | MOD_CONTROL) && (winMods & (MOD_WIN | MOD_SHIFT)) == 0 && k == 0x2E)
                return true;
            // Alt+Tab 切换程序
            if ((winMods & MOD_ALT) != 0 && k == 0x09)
                return true;
            // PRINT SCREEN
            if (k == 0x2C)
                return true;

            return false;
        }

        /// <summary>
        /// Win + Space matches with any other modifiers. The registry-derived candidates must equal
        /// mods exactly, side bits included, so generic-only flags never match them.
        /// </summary>
        public static bool IsSwitchInputMethodShortcut(int mods, int vk)
        {
            var k = (uint)vk;
            // Win+Space
            if ((mods & MOD_WIN) != 0 && k == 0x20)
                return true;

            // Defaults when the registry key or a value is missing: 1 for Hotkey and 2 for Layout
            // Hotkey, which AddToggleHotkey turns into Alt + Shift and Ctrl + Shift.
            int toggle = 1;
            int layout = 2;
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Keyboard Layout\Toggle", false))
                {
                    if (key != null)
                    {
                        var hotkeyValue = key.GetValue("Hotkey");
                        var layoutHotkeyValue = key.GetValue("Layout Hotkey");
                        // A conversion failure jumps to the empty catch and keeps any default not
                        // yet replaced.
                        if (hotkeyValue != null) toggle = Convert.ToInt32(hotkeyValue);
                        if (layoutHotkeyValue != null) layout = Convert.ToInt32(layoutHotkeyValue);
                    }
                }
            }
            catch
            {
            }

            // All toggle candidates carry key code 0, so they can only match modifier-only combos;
            // the entry from AddImeNonImeToggleHotkey carries a key.
            var candidates = new List<Tuple<uint, uint>>();
            AddToggleHotkey(candidates, toggle);
            AddToggleHotkey(candidates, layout);
            AddImeNonImeToggleHotkey(candidates);

            foreach (var c in candidates)
            {
                if (c.Item1 == mods && c.Item2 == k)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Values other than 1 and 2 add nothing. For 1, 0x0400|0x1000|0x0005 = 0x1405 is left Alt
        /// + left Shift with generic Alt and Shift, and the second entry swaps in right Shift.
        /// </summary>
        private static void AddToggleHotkey(List<Tuple<uint, uint>> result, int value)
        {
            switch (value)
            {
                case 1: // 左 Alt + Shift
                    result.Add(Tuple.Create((uint)(0x0400u | 0x1000u | 0x0005u), 0u));
                    result.Add(Tuple.Create((uint)(0x0400u | 0x2000u | 0x0005u), 0u));
                    break;
                case 2: // Ctrl + Shift
                    // Either side of each key is allowed, giving all four side pairs; the first is
                    // 0x0100|0x1000|0x0006 = 0x1106.
                    result.Add(Tuple.Create((uint)(0x0100u | 0x1000u | 0x0006u), 0u));
                    result.Add(Tuple.Create((uint)(0x0100u | 0x2000u | 0x0006u), 0u));
                    result.Add(Tuple.Create((uint)(0x0200u | 0x1000u | 0x0006u), 0u));
                    result.Add(Tuple.Create((uint)(0x0200u | 0x2000u | 0x0006u), 0u));
                    break;
            }
        }

        /// <summary>
        /// Reads one hotkey from the current user's registry as two 4-byte values and adds every
        /// side variant it allows. A missing key, a short or missing value, a rejected setting or
        /// any exception adds nothing.
        /// </summary>
        private static void AddImeNonImeToggleHotkey(List<Tuple<uint, uint>> result)
        {
            try
            {
                using (var
                    key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Input Method\Hot Keys\00000010", false))
                {
                    if (key == null) return;
                    var keyModifierBytes = key.GetValue("Key Modifiers") as byte[];
                    var vkBytes = key.GetValue("Virtual Key") as byte[];
                    if (keyModifierBytes == null || keyModifierBytes.Length < 4 || vkBytes == null || vkBytes.Length < 4) return;

                    // Bytes are combined low byte first; only each value's low byte and the
                    // modifiers' second byte are used below.
                    uint keyModifiers = keyModifierBytes[0] | (uint)keyModifierBytes[1] << 8 | (uint)keyModifierBytes[2] << 16 | (uint)keyModifierBytes[3] << 24;
                    int vKey = vkBytes[0] | vkBytes[1] << 8 | vkBytes[2] << 16 | vkBytes[3] << 24;

                    uint mod = keyModifiers & 0xFF;
                    uint flags = (keyModifiers >> 8) & 0xFF;
                    uint vk = (uint)(vKey & 0xFF);

                    if (mod == 0 || vk == 0 || vk == 0xFF) return;
                    // Only the bits matching MOD_ALT, MOD_CONTROL and MOD_SHIFT may be set; any
                    // other bit rejects the entry.
                    if ((mod & ~0x07u) != 0) return;
                    // A key that is itself Shift, Ctrl or Alt, either the generic code or within
                    // the ShortcutKeys.VkLShift–VkRAlt range, is skipped.
                    if (vk == 0x10 || vk == 0x11 || vk == 0x12 || vk >= ShortcutKeys.VkLShift && vk <= ShortcutKeys.VkRAlt) return;

                    bool controlMod = (mod & MOD_CONTROL) != 0;
                    bool altMod = (mod & MOD_ALT) != 0;
                    bool shiftMod = (mod & MOD_SHIFT) != 0;
                    // 0x40 in the flags byte allows only right-side variants, 0x80 only left-side,
                    // and any other value allows both.
                    bool wantLeft = flags != 0x40;
                    bool wantRight = flags != 0x80;

                    // Starts from the generic bits and doubles the list for each present modifier
                    // that allows both sides. Ctrl|Shift (6) gives 0x0106 and 0x0206, then 0x1106,
                    // 0x2106, 0x1206 and 0x2206.
                    var combos = new List<uint> { mod };
                    AddSideVariants(combos, EXT_LCONTROL, EXT_RCONTROL, controlMod, wantLeft, wantRight);
                    AddSideVariants(combos, EXT_LALT, EXT_RALT, altMod, wantLeft, wantRight);
                    AddSideVariants(combos, EXT_LSHIFT, EXT_RSHIFT, shiftMod, wantLeft, wantRight);

                    // Each variant already contains mod, so every entry holds the generic bits
                    // plus one side bit per present modifier.
                    foreach (uint combo in combos)
                        result.Add(Tuple.Create(mod | combo, vk));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces each combo with its left and/or right variant for one modifier; an absent
        /// modifier leaves the list unchanged. One allowed side keeps the count, and both sides
        /// double it.
        /// </summary>
        private static void AddSideVariants(List<uint> combos, uint leftExt, uint rightExt, bool present, bool wantLeft, bool wantRight)
        {
            if (!present) return;
            var next = new List<uint>(combos.Count * (wantLeft && wantRight ? 2 : 1));
            foreach (uint c in combos)
            {
                if (wantLeft) next.Add(c | leftExt);
                if (wantRight) next.Add(c | rightExt);
            }
            // The caller's list is updated in place so the growth carries into the next call.
            combos.Clear();
            combos.AddRange(next);
        }

        /// <summary>
        /// Same key and generic modifiers; a modifier given without a side matches either side,
        /// and two sided ones must share a side (generic Alt matches LAlt, LAlt does not match RAlt).
        /// </summary>
        public static bool SamePhysicalShortcut(int modsA, int vkA, int modsB, int vkB)
        {
            // Key and generic modifiers must match first. 0x0401 against 0x0001 matches, since Alt
            // without a side matches left Alt; 0x0401 against 0x0801 does not, as the Alt side
            // bits share nothing.
            if (vkA != vkB || ToWin32Modifiers(modsA) != ToWin32Modifiers(modsB)) return false;
            // The mask walks the four side pairs 0x0300, 0x0C00, 0x3000 and 0xC000, shifting two
            // bits each time and stopping past the Win pair.
            for (int sides = EXT_LCONTROL | EXT_RCONTROL; sides <= (EXT_LWIN | EXT_RWIN); sides <<= 2)
            {
                int a = modsA & sides;
                int b = modsB & sides;
                if (a != 0 && b != 0 && (a & b) == 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Compares both ints exactly, side bits included, so LCtrl + A against RCtrl + A, or a
        /// sided against a generic-only form, is no clash. Null lists and entries are skipped.
        /// </summary>
        public static bool ConflictsWithOtherCyraroShortcut(IEnumerable<Tuple<int, int>> otherShortcuts, int newMods, int newVk)
        {
            if (otherShortcuts == null) return false;
            foreach (var other in otherShortcuts)
            {
                if (other == null) continue;
                int otherMods = other.Item1;
                int otherVk = other.Item2;
                if (otherMods == newMods && otherVk == newVk) return true;
            }
            return false;
        }

        /// <summary>
        /// Takes generic bits only. Any Win combo counts as system; otherwise mods must equal a
        /// listed set exactly, so Ctrl + Alt + Shift + Tab matches no rule.
        /// </summary>
        public static bool IsLikelySystemHotkey(uint mods, uint vk)
        {
            if ((mods & MOD_WIN) != 0) return true;
            if (mods == (MOD_CONTROL | MOD_ALT) && (vk == 0x2E || vk == 0x09)) return true; // Ctrl+Alt+Del / Tab
            if (mods == MOD_ALT && (vk == 0x09 || vk == 0x1B)) return true; // Alt+Tab / Alt+Esc
            if (vk == 0x2C) return true; // Print Screen
            return false;
        }

        /// <summary>
        /// 临时注册再注销，判断该全局快捷键能否注册。
        /// modifiers 为 Win32 MOD_* 按位或，vk 为虚拟键码。
        /// </summary>
        public static bool ProbeGlobalHotkey(uint modifiers, uint vk)
        {
            // Any failure to run the probe reads as available (true).
            try
            {
                // A hidden message-only window owns the test registration; if it cannot be
                // created, the probe answers true.
                var hwnd = CreateWindowEx(0, "Static", string.Empty, 0, 0, 0, 0, 0, HWND_MESSAGE, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                if (hwnd == IntPtr.Zero) return true;
                int id = System.Threading.Interlocked.Increment(ref _sNextProbeId);
                try
                {
                    // RegisterHotKey fails when the combination is already registered, so false is
                    // taken as occupied; a success is undone at once with UnregisterHotKey.
                    uint fsMods = modifiers | MOD_NOREPEAT;
                    bool ok = RegisterHotKey(hwnd, id, fsMods, vk);
                    if (ok) UnregisterHotKey(hwnd, id);
                    return ok;
                }
                finally
                {
                    // The window is destroyed on every path, even when registration throws.
                    DestroyWindow(hwnd);
                }
            }
            catch
            {
                return true;
            }
        }
    }
}
