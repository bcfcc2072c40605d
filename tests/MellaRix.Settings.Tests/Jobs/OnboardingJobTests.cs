/*
 * Tests the onboarding guide: its shortcut setup page validates and saves a voice long-press
 * shortcut, and its voice tryout page completes the guide. The first test runs on UiThread and
 * checks the saved voice section and the onboardingCompleted flag in the state file. The second
 * calls the validator directly, with no UI thread and null callbacks.
 */
using System.Collections.Generic;
using System.IO;
using MellaRix.Settings.App.Ipc;
using MellaRix.Settings.ViewModels.Onboarding;
using MellaRix.Settings.ViewModels.Shortcut;
using Xunit;

namespace MellaRix.Settings.Tests.Jobs
{
    public class OnboardingJobTests
    {
        [Fact]
        public void TheGuideSavesTheShortcutShowsTheTryoutAndCompletes()
        {
            using (var center = new SettingsCenter())
            {
                UiThread.Run(() =>
                {
                    bool closed = false;
                    // Errors reported by the guide go into center.Errors, which is checked empty
                    // after the run. The last delegate records that the guide asked to close.
                    var guide = new OnboardingViewModel(center.Client, (message, error) => center.Errors.Add(message), null, () => closed = true);
                    // The combo is key 0x51 with left Ctrl and left Alt, which the validator
                    // accepts.
                    var combo = new ShortcutComboModel(new[] { 0x51 }, new[] { ShortcutModifier.LCtrl, ShortcutModifier.LAlt });
                    Assert.True(guide.ShortcutSetup.Validator(combo).Ok);
                    guide.ShortcutSetup.ShortcutValue = combo;

                    // Next saves the shortcut under voice.voiceLongPressShortcut. Its
                    // modifierFlags equal the combo's ToBindingModifierFlags, read back as a long,
                    // and the guide moves to the tryout page.
                    guide.ShortcutSetup.NextCommand.Execute(null);

                    Assert.True(guide.IsVoiceTryoutPage);
                    var saved = (IDictionary<string, object>)center.Section("voice")["voiceLongPressShortcut"];
                    Assert.Equal((long)combo.ToBindingModifierFlags(), saved["modifierFlags"]);
                    // The tryout lists the two microphones of the default state.
                    Assert.Equal(2, guide.VoiceTryout.Microphones.Count);
                    guide.VoiceTryout.SetPageActive(true);

                    guide.VoiceTryout.CompleteCommand.Execute(null);

                    Assert.True(closed);
                    // Completion is checked in the state file written by the settings center, not
                    // only in the snapshot.
                    var state = (Dictionary<string, object>)MiniJson.Parse(File.ReadAllText(center.StatePath));
                    Assert.Equal(true, state["onboardingCompleted"]);
                    return System.Threading.Tasks.Task.CompletedTask;
                });
                Assert.Empty(center.Errors);
            }
        }

        [Fact]
        public void AShortcutThatClashesWithAKeyboardShortcutIsRefused()
        {
            using (var center = new SettingsCenter())
            {
                var guide = new OnboardingViewModel(center.Client, null, null, null);
                // Ctrl+. toggles punctuation, an enabled keyboard shortcut in the snapshot.
                var clash = new ShortcutComboModel(new[] { 0xBE }, new[] { ShortcutModifier.LCtrl });

                // The validator refuses the combo with ReasonConflictInternal because the same
                // keys are already bound to an enabled keyboard shortcut.
                var result = guide.ShortcutSetup.Validator(clash);

                Assert.False(result.Ok);
                Assert.Equal(LocalShortcutValidator.ReasonConflictInternal, result.Reason);
            }
        }
    }
}
