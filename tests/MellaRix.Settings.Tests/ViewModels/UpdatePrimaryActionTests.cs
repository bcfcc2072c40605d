/*
 * Unit-tests which update call the primary button of the update page sends in each phase. An
 * in-memory ISettingsClient returns a fixed status and records check, install, commit and cancel
 * calls. ClickPrimaryAction builds that status, activates the model, clears what activation sent,
 * clicks once and copies the calls before disposing, so each test sees only the effect of the
 * click. The cases cover an available update, a ready task package, a failure with nothing newer,
 * and an install mode that cannot be installed.
 */
using System.Collections.Generic;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.Update;
using Xunit;

namespace MellaRix.Settings.Tests.ViewModels
{
    public class UpdatePrimaryActionTests
    {
        /// <summary>Records the update calls; every status read returns the given state.</summary>
        private sealed class RecordingClient : ISettingsClient
        {
            /// <summary>
            /// Every GetUpdateStatus call returns this object as is, so the status the model reads
            /// does not change after a click.
            /// </summary>
            public UpdateStatusSnapshot Status = new UpdateStatusSnapshot();
            /// <summary>
            /// Only check, install, commit and cancel are recorded; the other members return empty
            /// results or do nothing.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public IDictionary<string, object> GetSnapshot() => new Dictionary<string, object>();
            public IDictionary<string, object> ApplyPatch(IDictionary<string, object> patch) => patch;
            public MicrophoneListResult GetMicrophoneList() => new MicrophoneListResult();
            public UpdateCheckRequestStatus RequestUpdateCheck() { Calls.Add("check"); return UpdateCheckRequestStatus.Accepted; }
            public UpdateStatusSnapshot GetUpdateStatus() => Status;
            public UpdateCheckRequestStatus RequestInstallUpdate(string entrySource, bool reportButtonClick) { Calls.Add("install"); return UpdateCheckRequestStatus.Accepted; }
            public UpdateCheckRequestStatus CommitManualUpdate(bool reportButtonClick) { Calls.Add("commit"); return UpdateCheckRequestStatus.Accepted; }
            public UpdateCheckRequestStatus CancelManualUpdate() { Calls.Add("cancel"); return UpdateCheckRequestStatus.Accepted; }
            public void AcknowledgeAvailableUpdate() { }
            public void AcknowledgeInstalledUpdate() { }
            public RuntimeStatusResult GetRuntimeStatus() => new RuntimeStatusResult();
            public ShortcutValidationResult ValidateShortcut(int keyCode, IList<string> modifiers, string purpose) => ShortcutValidationResult.Pass();
            public bool StartShortcutRecording(long hwnd, string cookie) => true;
            public void StopShortcutRecording(string cookie) { }
            public void SetVoiceTryoutActive(bool active) { }
            public void StartMicMeter(string deviceId) { }
            public void StopMicMeter() { }
            public MicLevelResult GetMicLevel() => new MicLevelResult();
            public void CompleteOnboarding() { }
        }

        private static List<string> ClickPrimaryAction(UpdateUiPhase phase, UpdateInstallMode mode, long target, out UpdateSettingsViewModel model)
        {
            var client = new RecordingClient();
            // An automatic download, so that a ready package waits for the click.
            client.Status = new UpdateStatusSnapshot
            {
                Phase = phase, InstallMode = mode, Trigger = "auto",
                CurrentVersionCode = 10, TargetVersionCode = target, TargetVersionName = "1.2",
            };
            // The status uses Trigger auto, current version 10 and the given target, so a ready
            // package waits for the click instead of being committed on its own.
            model = new UpdateSettingsViewModel(client);
            model.Activate();
            // Activate may already call the client, so the list is cleared before the click to
            // keep only what the click sent.
            client.Calls.Clear();
            model.PrimaryActionCommand.Execute(null);
            // The calls are copied before Dispose so that a call made during disposal is not
            // counted.
            var calls = new List<string>(client.Calls);
            model.Dispose();
            return calls;
        }

        [Fact]
        public void AnAvailableUpdateIsInstalledAndShowsDownloading()
        {
            var calls = ClickPrimaryAction(UpdateUiPhase.Available, UpdateInstallMode.TaskPackage, 12, out var model);

            Assert.Equal(new[] { "install" }, calls);
            // The fake status stays Available, so Downloading is set by the model itself once the
            // install request is accepted.
            Assert.Equal(UpdateUiPhase.Downloading, model.Phase);
        }

        [Fact]
        public void AReadyTaskPackageIsCommitted()
        {
            // With a package already ready, the click commits it and starts no new install.
            Assert.Equal(new[] { "commit" }, ClickPrimaryAction(UpdateUiPhase.ReadyToInstall, UpdateInstallMode.TaskPackage, 12, out _));
        }

        [Fact]
        public void AFailureWithNothingNewerChecksAgain()
        {
            // Target 10 equals the current version 10, so nothing newer exists and the click
            // starts a fresh check.
            Assert.Equal(new[] { "check" }, ClickPrimaryAction(UpdateUiPhase.Failed, UpdateInstallMode.TaskPackage, 10, out _));
        }

        [Fact]
        public void AnUpdateThatCannotBeInstalledDoesNothing()
        {
            var calls = ClickPrimaryAction(UpdateUiPhase.Available, UpdateInstallMode.Unknown, 12, out var model);

            Assert.Empty(calls);
            // An Unknown install mode disables the action, and executing the command then sends
            // nothing.
            Assert.False(model.PrimaryActionEnabled);
        }
    }
}
