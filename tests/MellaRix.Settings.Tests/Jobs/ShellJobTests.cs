/*
 * Drives a live settings shell against a SettingsCenter: opening on a requested tab, switching
 * from the sidebar, receiving a change made by a second RPC client, failing calls when there is no
 * center or the method is unknown, and rolling back a refused patch. The UI tests run their steps
 * inside UiThread.Run and dispose the shell there. The first two then check center.Errors outside
 * Run, so an error the center logged during the steps fails the test. Waits poll with
 * UiThread.Until instead of sleeping for a fixed time.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MellaRix.Settings.App.Ipc;
using MellaRix.Settings.ViewModels.CommonPhrases;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.Shell;
using Xunit;

namespace MellaRix.Settings.Tests.Jobs
{
    public class ShellJobTests
    {
        [Fact]
        public void OpensOnTheRequestedTabAndSwitchesFromTheSidebar()
        {
            using (var center = new SettingsCenter())
            {
                UiThread.Run(async () =>
                {
                    // Asking for the Clipboard tab lands on the Common Phrases page with its
                    // Clipboard sub-tab active, so the shell maps a sub-page request onto its
                    // parent tab.
                    var shell = center.Shell(SettingsTab.Clipboard);
                    Assert.Equal(SettingsTab.CommonPhrases, shell.CurrentTab);
                    Assert.Equal(CommonPhrasesSubTab.Clipboard, shell.CommonPhrases.ActiveSubTab);
                    // The snapshot was loaded into the pages.
                    Assert.True(shell.Keyboard.IsPinyinInputSelected);
                    // Two microphones here show that the voice page filled its list when the shell
                    // opened, without any tab switch.
                    Assert.Equal(2, shell.Voice.Microphones.Count);

                    shell.SidebarItems.Single(item => item.Tab == SettingsTab.Keyboard).SelectCommand.Execute(null);

                    Assert.Equal(SettingsTab.Keyboard, shell.CurrentTab);
                    Assert.True(shell.SidebarItems.Single(item => item.Tab == SettingsTab.Keyboard).IsSelected);
                    // Selecting the sidebar item records a page-show tracking line that names the
                    // keyboard page, and the center keeps that line in Tracked.
                    Assert.Contains(center.Tracked, line => line.Contains("setting_page_show") && line.Contains("keyboard_input"));
                    // Text organize has no sidebar item; --open-tab text_organize reaches it.
                    shell.ShowTab(SettingsTab.SmartText, "menu_bar");
                    // The header title changes through ShowTab alone, so a tab that has no sidebar
                    // item still gets its page title.
                    Assert.Equal("智能整理", shell.CurrentPageTitle);
                    // A newer unread candidate in the settings center lights the update red dot.
                    var update = shell.SidebarItems.Single(item => item.Tab == SettingsTab.UpdateFeedback);
                    // The attention flag is set asynchronously, so the test polls HasAttention
                    // instead of asserting it at once.
                    await UiThread.Until(() => update.HasAttention);
                    shell.Dispose();
                });
                // This runs after Run returns, so errors logged at any point in the UI steps,
                // shell disposal included, fail the test.
                Assert.Empty(center.Errors);
            }
        }

        [Fact]
        public void AChangeMadeElsewhereReachesTheOpenPageOnItsOwnThread()
        {
            // The path is read before the center starts, and the finally block deletes the file so
            // a later test does not load this snapshot.
            string configPath = ConfigFileWatcher.GetConfigFilePath();
            using (var center = new SettingsCenter())
            {
                UiThread.Run(async () =>
                {
                    var shell = center.Shell(SettingsTab.Clipboard);
                    var clipboard = shell.CommonPhrases.Clipboard;
                    Thread changedOn = null;
                    clipboard.PropertyChanged += (sender, e) =>
                    {
                        // Records only the thread that reports IsEnabled turning false, so the
                        // initial true state and unrelated property changes leave changedOn null.
                        if (e.PropertyName == "IsEnabled" && !clipboard.IsEnabled) changedOn = Thread.CurrentThread;
                    };
                    try
                    {
                        // A second client patches the setting; the settings center then rewrites
                        // its config file, which the open shell watches.
                        var other = new SettingsRpcClient(center.PipeName);
                        other.ApplyPatch(new Dictionary<string, object>
                        {
                            ["clipboard"] = new Dictionary<string, object> { ["historyEnabled"] = false }
                        });
                        // The test itself writes the patched snapshot as JSON to the watched
                        // config path, and the open shell's watcher picks up that write.
                        File.WriteAllText(configPath, MiniJson.Serialize(other.GetSnapshot()));

                        await UiThread.Until(() => changedOn != null);
                        // After the await the test is back on the UI thread, so Same proves the
                        // change was raised on that thread and not on the watcher's.
                        Assert.Same(Thread.CurrentThread, changedOn);
                    }
                    finally
                    {
                        shell.Dispose();
                        File.Delete(configPath);
                    }
                });
                Assert.Empty(center.Errors);
            }
        }

        [Fact]
        public void ACallWithNoSettingsCenterFailsAsServiceUnavailable()
        {
            // No server listens on this pipe name, so the call cannot connect and the client
            // reports service_unavailable.
            var client = new SettingsRpcClient("MellaRix\\settings-rpc-absent");

            var error = Assert.Throws<SettingsRpcException>(() => client.GetSnapshot());
            Assert.Equal("service_unavailable", error.Code);
        }

        [Fact]
        public void AMethodTheSettingsCenterLacksFailsAsUnknownMethod()
        {
            using (var center = new SettingsCenter())
            {
                // The client's own request path, with a method name the settings center lacks.
                MethodInfo send = typeof(SettingsRpcClient).GetMethod("SendRequest", BindingFlags.NonPublic | BindingFlags.Instance);

                // MethodInfo.Invoke wraps whatever SendRequest throws in a
                // TargetInvocationException, so the SettingsRpcException is read from
                // InnerException; null is passed for the request parameters.
                var error = Assert.Throws<TargetInvocationException>(() => send.Invoke(center.Client, new object[] { "settings.nothing", null }));
                Assert.Equal("unknown_method", Assert.IsType<SettingsRpcException>(error.InnerException).Code);
            }
        }

        [Fact]
        public void ARefusedPatchRollsTheSettingBack()
        {
            using (var center = new SettingsCenter())
            {
                UiThread.Run(() =>
                {
                    var shell = center.Shell();
                    // The center refuses 3, so the view model goes back to 1 and the refusal is
                    // logged in center.Errors.
                    shell.Voice.SpaceAtNewline = 3;

                    Assert.Equal(1, shell.Voice.SpaceAtNewline);
                    // The stored section holds this number as a long, so the expected value is 1L
                    // and not the int 1.
                    Assert.Equal(1L, center.Section("voice")["spaceAtNewline"]);
                    Assert.NotEmpty(center.Errors);

                    shell.Voice.PunctuationMode = "no_punctuation";

                    Assert.Equal("keep_all", shell.Voice.PunctuationMode);
                    // No tracking line carries the refused mode, so a rolled-back choice is not
                    // reported.
                    Assert.DoesNotContain(center.Tracked, line => line.Contains("no_punctuation"));
                    shell.Dispose();
                    // UiThread.Run takes a task-returning delegate, so this synchronous body hands
                    // back a completed task.
                    return Task.CompletedTask;
                });
            }
        }
    }
}
