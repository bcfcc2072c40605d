/*
 * Tests the keyboard, voice and appearance pages through the shell on the test settings center.
 * Each setting is changed through the view model and then read back from its section of the
 * settings center's snapshot. Most tests run synchronously through WithShell on UiThread. The
 * microphone test runs asynchronously so it can poll for the level meter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MellaRix.Settings.ViewModels.Shell;
using MellaRix.Settings.ViewModels.Voice;
using Xunit;

namespace MellaRix.Settings.Tests.Jobs
{
    /// <summary>The keyboard, voice and appearance pages, each setting saved in the settings center.</summary>
    public class SettingsPageJobTests
    {
        /// <summary>
        /// Runs a synchronous job on UiThread with a fresh settings center and shell, and disposes
        /// the shell afterwards. The job's assertions throw on that thread and are rethrown by
        /// UiThread.Run.
        /// </summary>
        private static void WithShell(System.Action<SettingsShellViewModel, SettingsCenter> job)
        {
            using (var center = new SettingsCenter())
            {
                UiThread.Run(() =>
                {
                    var shell = center.Shell();
                    job(shell, center);
                    shell.Dispose();
                    return Task.CompletedTask;
                });
            }
        }

        [Fact]
        public void KeyboardSchemeOptionsAndFuzzyPinyinAreSaved()
        {
            WithShell((shell, center) =>
            {
                // Choosing a shuangpin scheme also switches the keyboard type to shuangpin.
                shell.Keyboard.SelectShuangpinScheme("ziranma");
                shell.Keyboard.UseShiftToSwitchLanguage = false;
                shell.Keyboard.EnableFuzzy = true;
                shell.Keyboard.FuzzyZtoZh = false;
                shell.Keyboard.FuzzyLtoN = true;
                // The fuzzy options are saved only by CommitFuzzySettings, after all the flags are
                // set.
                shell.Keyboard.CommitFuzzySettings();

                var keyboard = center.Section("keyboard");
                Assert.Equal("shuangpin", keyboard["keyboardType_v3"]);
                Assert.Equal("ziranma", keyboard["shuangpinScheme_v3"]);
                Assert.Equal(false, keyboard["useShift"]);
                Assert.Equal(true, keyboard["enableFuzzy"]);
                // Only two bits of fuzzyFlags are checked through mask 0x09: 0x08 must be set and
                // 0x01 clear. The other bits keep their default values.
                Assert.Equal(0x08L, (long)keyboard["fuzzyFlags"] & 0x09);
                Assert.True(shell.Keyboard.IsZiranmaShuangpinSelected);
            });
        }

        [Fact]
        public void VoiceOptionsAreSaved()
        {
            WithShell((shell, center) =>
            {
                // The trailing-punctuation choice saves a mode other than keep_all, and it matches
                // the view model's PunctuationMode. Choosing no blank at newlines saves
                // spaceAtNewline as 2.
                shell.Voice.SelectRemoveTrailingCommand.Execute(null);
                shell.Voice.SelectWithSpaceCommand.Execute(null);
                shell.Voice.SelectSpaceAtNewlineNoBlankCommand.Execute(null);
                shell.Voice.SmartTextEnabled = true;
                shell.Voice.SelectGlobalVoiceContinuousCommand.Execute(null);

                var voice = center.Section("voice");
                Assert.Equal(shell.Voice.PunctuationMode, voice["punctuationPostProcessMode"]);
                Assert.NotEqual("keep_all", voice["punctuationPostProcessMode"]);
                Assert.Equal(true, voice["enableSpaceBetweenZhAndNum"]);
                Assert.Equal(2L, voice["spaceAtNewline"]);
                Assert.Equal(true, voice["smartTextEnabled"]);
                Assert.Equal(true, voice["enableGlobalVoiceShortcut"]);
                Assert.Equal(GlobalVoiceSelection.Continuous, shell.Voice.GlobalVoiceSelection);
            });
        }

        [Fact]
        public void TemporaryGlobalVoiceIsSavedOnlyAfterConfirmation()
        {
            WithShell((shell, center) =>
            {
                int asked = 0;
                shell.Voice.GlobalVoiceModeConfirmRequested += (sender, e) => asked++;
                // Choosing temporary global voice raises one confirmation request and saves
                // nothing yet. The shortcut stays disabled until
                // ApplyGlobalVoiceTemporarySelection saves the enabled switch and the temporary
                // mode.
                shell.Voice.SelectGlobalVoiceTemporaryCommand.Execute(null);
                Assert.Equal(1, asked);
                Assert.Equal(false, center.Section("voice")["enableGlobalVoiceShortcut"]);

                shell.Voice.ApplyGlobalVoiceTemporarySelection();

                var voice = center.Section("voice");
                Assert.Equal(true, voice["enableGlobalVoiceShortcut"]);
                Assert.Equal("temporary", voice["globalVoiceMode"]);
            });
        }

        [Fact]
        public void VoiceShortcutsAreSavedAndAClashWithAKeyboardShortcutIsFlagged()
        {
            WithShell((shell, center) =>
            {
                // Modifier flags 0x0102 with key 0x51 do not clash, so the shortcut is saved as
                // given.
                shell.Voice.UpdateLongPressShortcut(0x0102, 0x51);
                Assert.False(shell.Voice.HasLongPressShortcutConflict);
                var saved = (IDictionary<string, object>)center.Section("voice")["voiceLongPressShortcut"];
                Assert.Equal(0x0102L, saved["modifierFlags"]);
                Assert.Equal(0x51L, saved["keyCode"]);

                // Ctrl+. toggles punctuation, an enabled keyboard shortcut.
                shell.Voice.UpdateHandsFreeShortcut(0x0102, 0xBE);

                // Modifier flags 0x0102 with 0xBE clash with the punctuation toggle. The clash is
                // shown by the view model and also saved as hasShortcutConflict.
                Assert.True(shell.Voice.HasVoiceShortcutConflict);
                Assert.Equal(true, center.Section("voice")["hasShortcutConflict"]);
            });
        }

        [Fact]
        public void TheManualTextOrganizeShortcutIsSaved()
        {
            WithShell((shell, center) =>
            {
                // The manual text shortcut is saved with flags 0x0003 and key 0x4F, and the view
                // model exposes the same key.
                shell.Voice.UpdateManualShortcut(0x0003, 0x4F);

                var saved = (IDictionary<string, object>)center.Section("voice")["manualTextShortcut"];
                Assert.Equal(0x0003L, saved["modifierFlags"]);
                Assert.Equal(0x4FL, saved["keyCode"]);
                Assert.Equal(0x4F, shell.Voice.ManualTextShortcutKey);
            });
        }

        [Fact]
        public void AMicrophoneIsPickedAndItsLevelShown()
        {
            using (var center = new SettingsCenter())
            {
                UiThread.Run(async () =>
                {
                    var shell = center.Shell();
                    // Opening the picker and selecting the USB microphone saves its id. The level
                    // meter shows a rising amplitude, which the test polls for. Closing the picker
                    // sets the amplitude back to 0.0.
                    shell.Voice.OpenMicrophonePickerCommand.Execute(null);
                    var usb = shell.Voice.Microphones.Single(mic => mic.Id == "mic-usb");
                    shell.Voice.SelectedMicrophone = usb;

                    await UiThread.Until(() => usb.Amplitude > 0);
                    Assert.Equal("mic-usb", center.Section("voice")["selectedMicrophoneId"]);
                    shell.Voice.IsMicrophonePickerOpen = false;
                    Assert.Equal(0.0, usb.Amplitude);
                    shell.Dispose();
                });
            }
        }

        [Fact]
        public void AppearanceFontLevelAndThemeAreSaved()
        {
            WithShell((shell, center) =>
            {
                // A font level of 9 is stored and shown as 7, so values above 7 are clamped to 7.
                shell.Appearance.FontLevel = 9;
                shell.Appearance.ThemeMode = "dark";

                var appearance = center.Section("appearance");
                Assert.Equal(7L, appearance["fontLevel"]);
                Assert.Equal("dark", appearance["themeMode"]);
                Assert.Equal(7, shell.Appearance.FontLevel);
            });
        }
    }
}
