/*
 * Tests the local shortcut rules and the conflict checks on modifier flags and key codes. Going by
 * the inline cases, the low byte of a flag value is the generic modifier and the high byte is the
 * side. For example, 0x0001 is generic Alt, 0x0401 is left Alt and 0x0801 is right Alt. The
 * physical-match check tolerates a missing side, while the internal conflict check compares flags
 * exactly.
 */
using System;
using MellaRix.Settings.ViewModels.Shortcut;
using Xunit;

namespace MellaRix.Settings.Tests.ViewModels
{
    public class ShortcutRuleTests
    {
        private static ShortcutComboModel Combo(int[] keys, params ShortcutModifier[] modifiers) =>
            new ShortcutComboModel(keys, modifiers);

        [Theory]
        [InlineData(new[] { 0x41 }, new ShortcutModifier[0], LocalShortcutValidator.ReasonMissingModifier)]
        [InlineData(new[] { 0x41, 0x42 }, new[] { ShortcutModifier.LCtrl }, LocalShortcutValidator.ReasonTooManyNormalKeys)]
        [InlineData(new[] { 0x41, 0x42 }, new[] { ShortcutModifier.LCtrl, ShortcutModifier.LAlt }, LocalShortcutValidator.ReasonTooManyKeys)]
        [InlineData(new[] { 0x41 }, new[] { ShortcutModifier.LCtrl, ShortcutModifier.LAlt }, "")]
        public void LocalRulesReportTheFirstBrokenRule(int[] keys, ShortcutModifier[] modifiers, string reason)
        {
            // Each case breaks one rule, and only the first broken rule is reported; an empty
            // expected reason means the combo passes.
            var result = LocalShortcutValidator.ValidateRules(Combo(keys, modifiers));

            Assert.Equal(reason.Length == 0, result.Ok);
            Assert.Equal(reason, result.Reason);
        }

        [Fact]
        public void BindingFlagsCarrySideAndGenericBits()
        {
            // LCtrl gives 0x0102 and RAlt gives 0x0801, so the combined flags are 0x0903.
            Assert.Equal(0x0102 | 0x0801, Combo(new[] { 0x41 }, ShortcutModifier.LCtrl, ShortcutModifier.RAlt).ToBindingModifierFlags());
        }

        [Theory]
        [InlineData(0x0001, 0xC0, 0x0401, 0xC0, true)]   // generic Alt matches left Alt
        [InlineData(0x0401, 0xC0, 0x0801, 0xC0, false)]  // left Alt is not right Alt
        [InlineData(0x0102, 0x20, 0x0302, 0x20, true)]   // sets sharing a side match
        [InlineData(0x0003, 0x20, 0x0002, 0x20, false)]  // different generic modifiers
        [InlineData(0x0401, 0xC0, 0x0401, 0x41, false)]  // different key
        public void SamePhysicalShortcutToleratesAMissingSide(int modsA, int vkA, int modsB, int vkB, bool same)
        {
            Assert.Equal(same, ShortcutConflictDetector.SamePhysicalShortcut(modsA, vkA, modsB, vkB));
            // Both argument orders are checked because the match must hold no matter which
            // shortcut carries only the generic bit.
            Assert.Equal(same, ShortcutConflictDetector.SamePhysicalShortcut(modsB, vkB, modsA, vkA));
        }

        [Fact]
        public void InternalConflictsMatchTheExtendedFlagsExactly()
        {
            var others = new[] { Tuple.Create(0x0401, 0x20) };

            Assert.True(ShortcutConflictDetector.ConflictsWithOtherCyraroShortcut(others, 0x0401, 0x20));
            // Unlike SamePhysicalShortcut, this check compares the extended flags exactly, so
            // right Alt does not conflict with a stored left Alt.
            Assert.False(ShortcutConflictDetector.ConflictsWithOtherCyraroShortcut(others, 0x0801, 0x20));
        }

        [Fact]
        public void ReservedSystemShortcutsAreRefused()
        {
            // Win with key 0 and Alt with 0x09 are refused, while Win with 0x59 is allowed.
            Assert.True(ShortcutConflictDetector.IsSystemReservedShortcut(ShortcutConflictDetector.MOD_WIN, 0));
            Assert.True(ShortcutConflictDetector.IsSystemReservedShortcut(ShortcutConflictDetector.MOD_ALT, 0x09));
            Assert.False(ShortcutConflictDetector.IsSystemReservedShortcut(ShortcutConflictDetector.MOD_WIN, 0x59));
        }
    }
}
