/*
 * Tests the parsing of the settings program's start arguments. SettingsNavigation reads
 * --open-tab, --highlight-item and --entry-source from the argument array.
 * UpdateNotificationOptions.TryLoad reads a notification state file named by --notification-state
 * and checks it against --notification-version-code. On failure it returns a null options object
 * and an error code.
 */
using System.IO;
using MellaRix.Settings.App;
using MellaRix.Settings.ViewModels.Shell;
using Xunit;

namespace MellaRix.Settings.Tests.App
{
    public class StartArgumentTests
    {
        /// <summary>
        /// Tab names are matched loosely: text_organize maps to SmartText and Super-Transfer, in
        /// mixed case with a hyphen, maps to SuperTransfer. When --about comes first it wins and
        /// picks UpdateFeedback. An unknown tab name before --about fails, and so does --open-tab
        /// with no value. Each failure leaves Voice in result.
        /// </summary>
        [Theory]
        [InlineData(new[] { "--open-tab", "text_organize" }, true, SettingsTab.SmartText)]
        [InlineData(new[] { "--open-tab", "Super-Transfer" }, true, SettingsTab.SuperTransfer)]
        [InlineData(new[] { "--about", "--open-tab", "keyboard" }, true, SettingsTab.UpdateFeedback)]
        [InlineData(new[] { "--open-tab", "nowhere", "--about" }, false, SettingsTab.Voice)]
        [InlineData(new[] { "--entry-source", "push", "--open-tab" }, false, SettingsTab.Voice)]
        public void TheFirstTabSwitchPicksTheTab(string[] args, bool parsed, SettingsTab tab)
        {
            Assert.Equal(parsed, SettingsNavigation.TryParseOpenTab(args, out SettingsTab result));
            Assert.Equal(tab, result);
        }

        [Fact]
        public void HighlightAndEntrySourceAreRead()
        {
            // The name=value form is accepted. The value is trimmed and lower-cased, so "
            // Global_Voice " is read as global_voice.
            Assert.True(SettingsNavigation.TryParseHighlightItem(new[] { "--highlight-item= Global_Voice " }, out string item));
            Assert.Equal("global_voice", item);
            // Repeating --highlight-item makes the parse fail rather than pick one of the values.
            Assert.False(SettingsNavigation.TryParseHighlightItem(new[] { "--highlight-item", "other", "--highlight-item", "smart_text" }, out _));

            // The entry source is found after other switches, not only at the start.
            Assert.True(SettingsNavigation.TryParseEntrySource(new[] { "--open-tab", "voice", "--entry-source", "update_notification" }, out string source));
            Assert.Equal("update_notification", source);
        }

        /// <summary>
        /// Each row gives an expected error code. A blank path (content null) or version code 0
        /// gives arguments_invalid. An empty file gives state_size_invalid. Schema 2, or a
        /// candidate version_code of 8 against 7, gives state_mismatch. A whitespace-only title
        /// gives title_missing. Truncated JSON gives state_invalid plus the exception type name.
        /// </summary>
        [Theory]
        [InlineData(null, "7", "notification_arguments_invalid")]
        [InlineData("{\"schema\":1}", "0", "notification_arguments_invalid")]
        [InlineData("", "7", "notification_state_size_invalid")]
        [InlineData("{\"schema\":2,\"candidate\":{\"version_code\":7}}", "7", "notification_state_mismatch")]
        [InlineData("{\"schema\":1,\"candidate\":{\"version_code\":8,\"push_message\":{\"title\":\"新版本\"}}}", "7", "notification_state_mismatch")]
        [InlineData("{\"schema\":1,\"candidate\":{\"version_code\":7,\"push_message\":{\"title\":\" \"}}}", "7", "notification_title_missing")]
        [InlineData("{\"schema\":1,", "7", "notification_state_invalid:FormatException")]
        public void ABadNotificationStateIsRefusedWithItsCode(string content, string version, string error)
        {
            // GetTempFileName creates the file on disk, so it is deleted in the finally even when
            // an assertion fails.
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, content ?? string.Empty);
                // For the null row a single-space path is passed, so the path argument itself is
                // invalid while the temporary file still exists.
                string[] args = { "--notification-state", content == null ? " " : path, "--notification-version-code", version };

                Assert.False(UpdateNotificationOptions.TryLoad(args, out var options, out string code));
                Assert.Null(options);
                Assert.Equal(error, code);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void AManualNotificationOffersTheUpdateButton()
        {
            string path = Path.GetTempFileName();
            try
            {
                // The file gives a padded title, a body with \r\n and its own jump_title, under a
                // manual trigger. The loaded options trim the title to 新版本 and turn \r\n into \n.
                // The file's jump_title 看看 is replaced by 前往更新, and UpdateFeedback becomes the
                // primary target.
                File.WriteAllText(path, "{\"schema\":1,\"trigger\":\"manual\",\"candidate\":{\"version_code\":7,\"push_message\":"
                    + "{\"title\":\" 新版本 \",\"text\":\"a\\r\\nb\",\"jump_title\":\"看看\",\"jump_url\":\"https://example.com\"}}}");

                Assert.True(UpdateNotificationOptions.TryLoad(new[] { "--notification-state", path, "--notification-version-code", "7" }, out var options, out _));
                Assert.Equal("新版本", options.Title);
                Assert.Equal("a\nb", options.Body);
                Assert.Equal("前往更新", options.JumpTitle);
                Assert.Equal(SettingsTab.UpdateFeedback, options.PrimaryTarget);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
