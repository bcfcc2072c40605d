using System;
using System.Globalization;
using System.Windows;
using MellaRix.Settings.App.Account;
using MellaRix.Settings.App.Bootstrap;
using MellaRix.Settings.App.Interop;
using MellaRix.Settings.App.Ipc;
using MellaRix.Settings.App.Logging;
using MellaRix.Settings.App.Update;
using MellaRix.Settings.UI;
using MellaRix.Settings.UI.Themes;
using MellaRix.Settings.ViewModels.Shell;

namespace MellaRix.Settings.App
{
    /// <summary>
    /// Starts the settings process. With --notification-state and --notification-version-code it
    /// shows only the update notification; otherwise it opens the settings window on the tab that
    /// --open-tab names, with --highlight-item and --entry-source applied. A start with
    /// --account-recovery-parent=&lt;pid&gt; first waits for that process to exit. The process ends
    /// once its window has closed.
    /// </summary>
    public sealed class App : Application
    {
        private const string RecoveryParentArgument = "--account-recovery-parent=";

        [STAThread]
        public static void Main(string[] args)
        {
            SettingsLog.Initialize();
            var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.Startup += (sender, e) => app.Start(e.Args);
            app.Run();
        }

        private async void Start(string[] args)
        {
            try
            {
                var nativeRuntime = new SettingsNativeRuntimeBridge();
                var bootstrapper = new SettingsProcessBootstrapper(nativeRuntime);
                var telemetry = new SettingsTelemetry(bootstrapper);
                if (Array.Exists(args, arg => arg.StartsWith("--notification-", StringComparison.OrdinalIgnoreCase)))
                {
                    if (!UpdateNotificationOptions.TryLoad(args, out UpdateNotificationOptions options, out string error))
                    {
                        SettingsLog.Warn("update notification not shown: " + error);
                        Shutdown();
                        return;
                    }
                    var notification = new UpdateNotificationWindow(options, telemetry);
                    notification.Closed += delegate { Shutdown(); };
                    notification.Show();
                    return;
                }

                string parent = Array.Find(args, arg => arg.StartsWith(RecoveryParentArgument, StringComparison.OrdinalIgnoreCase));
                if (parent != null && int.TryParse(parent.Substring(RecoveryParentArgument.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int parentId))
                {
                    AccountRecoveryRestart.WaitForParent(parentId);
                }
                SettingsNavigation.TryParseOpenTab(args, out SettingsTab tab);
                SettingsNavigation.TryParseHighlightItem(args, out string highlight);
                SettingsNavigation.TryParseEntrySource(args, out string entrySource);
                Action<string, string> trackSink = bootstrapper.ReportEvent;
                var client = SettingsRpcClient.CreateAndPing();
                var window = new MainWindow(nativeRuntime);
                var shell = new SettingsShellViewModel(client, SettingsLog.Error, tab, telemetry, entrySource,
                    false, trackSink, SystemClipboardWriter.Instance);
                window.DataContext = shell;
                ThemeManager.SetPreference(ThemeManager.ParsePreference(shell.Appearance.ThemeMode));
                if (highlight == SettingsNavigation.HighlightItemSmartText) shell.Voice.RequestSmartTextHighlight();
                else if (highlight == SettingsNavigation.HighlightItemGlobalVoice) shell.Voice.RequestGlobalVoiceHighlight();

                // A credential recovery after the account SDK has started needs a new process: the
                // window closes, and once its account drain is done a new instance starts on the
                // same tab. A close that the account controller keeps open cancels the restart.
                bool restart = false;
                window.AccountController.RecoveryRestartRequested = () => { restart = true; window.Close(); };
                window.AccountController.RecoveryRestartCancelled = () => restart = false;
                window.Closed += async delegate
                {
                    shell.Dispose();
                    await client.CloseCommonPhraseSyncAsync();
                    if (restart) AccountRecoveryRestart.Start(SettingsNavigation.ToToken(shell.CurrentTab));
                    Shutdown();
                };
                await window.WaitForAccountStartupAsync();
                window.Show();
            }
            catch (Exception error)
            {
                SettingsLog.Error("settings start failed", error);
                Shutdown(1);
            }
        }
    }
}
