/*
 * Runs the update page end to end against a SettingsCenter: checking, downloading and installing
 * the candidate, cancelling a manual download when the window closes, and saving the
 * automatic-update switch. Opening the page starts a silent check on the center. The tests
 * therefore wait for CheckFinished before clicking, so no click is handled while that check is
 * still running.
 */
using System.Linq;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.Shell;
using Xunit;

namespace MellaRix.Settings.Tests.Jobs
{
    public class UpdateJobTests
    {
        /// <summary>Opening the page starts a silent check; the candidate can be installed once it ends.</summary>
        private static System.Threading.Tasks.Task CheckFinished(SettingsCenter center)
        {
            // Reads the center's own phase, which can still be Checking after the page already
            // shows Available; the first test waits for both.
            return UiThread.Until(() => center.Client.GetUpdateStatus().Phase != UpdateUiPhase.Checking);
        }

        [Fact]
        public void TheUpdatePageChecksInstallsAndCommitsTheCandidate()
        {
            using (var center = new SettingsCenter())
            {
                UiThread.Run(async () =>
                {
                    var shell = center.Shell();
                    shell.SidebarItems.Single(item => item.Tab == SettingsTab.UpdateFeedback).SelectCommand.Execute(null);
                    var update = shell.Update;
                    await UiThread.Until(() => update.Phase == UpdateUiPhase.Available && update.PrimaryActionEnabled);
                    await CheckFinished(center);

                    update.PrimaryActionCommand.Execute(null);
                    // The phase shows Downloading as soon as the command runs, before the long
                    // wait that follows.
                    Assert.Equal(UpdateUiPhase.Downloading, update.Phase);
                    // The manual download is committed when it is ready, and then installed.
                    await UiThread.Until(() => update.Phase == UpdateUiPhase.Installed, 20000);

                    // The center's current version code moving to 130 shows that the commit and
                    // install finished, not just the download.
                    Assert.Equal(130L, center.Client.GetUpdateStatus().CurrentVersionCode);
                    shell.Dispose();
                });
            }
        }

        [Fact]
        public void ClosingTheWindowCancelsAManualDownload()
        {
            using (var center = new SettingsCenter())
            {
                UiThread.Run(async () =>
                {
                    var shell = center.Shell(SettingsTab.UpdateFeedback);
                    await UiThread.Until(() => shell.Update.PrimaryActionEnabled);
                    await CheckFinished(center);
                    shell.Update.PrimaryActionCommand.Execute(null);
                    Assert.Equal(UpdateUiPhase.Downloading, shell.Update.Phase);

                    shell.Dispose();

                    // Disposing the shell cancels the manual download, so the center drops back to
                    // Available with the candidate still offered.
                    Assert.Equal(UpdateUiPhase.Available, center.Client.GetUpdateStatus().Phase);
                });
            }
        }

        [Fact]
        public void TheAutomaticUpdateSwitchIsSaved()
        {
            using (var center = new SettingsCenter())
            {
                UiThread.Run(async () =>
                {
                    var shell = center.Shell();
                    shell.Update.AutomaticUpdateEnabled = false;

                    // The switch reaches the center at once: both the stored update section and
                    // the live status read false with no wait.
                    Assert.Equal(false, center.Section("update")["automaticUpdateEnabled"]);
                    Assert.False(center.Client.GetUpdateStatus().AutomaticUpdateEnabled);
                    shell.Dispose();
                    // Awaiting a completed task gives the async delegate an await without any real
                    // wait.
                    await System.Threading.Tasks.Task.CompletedTask;
                });
            }
        }
    }
}
