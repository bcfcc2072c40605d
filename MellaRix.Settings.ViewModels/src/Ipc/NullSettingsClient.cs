/*
 * Implements ISettingsClient as a no-op: one shared instance answers every call without contacting
 * anything, so code written against the interface keeps working when no settings center exists.
 */
using System.Collections.Generic;

namespace MellaRix.Settings.ViewModels.Ipc
{
    /// <summary>
    /// A client with no settings center behind it, for a shell built without one: reads give
    /// empty results, update requests are Unavailable and writes change nothing.
    /// </summary>
    public sealed class NullSettingsClient : ISettingsClient
    {
        /// <summary>
        /// The constructor is private, so this field holds the only instance.
        /// </summary>
        public static readonly NullSettingsClient Instance = new NullSettingsClient();

        private NullSettingsClient()
        {
        }

        /// <summary>
        /// Each call builds a new empty dictionary, so a caller that edits the result does not
        /// affect what later callers receive.
        /// </summary>
        public IDictionary<string, object> GetSnapshot() => new Dictionary<string, object>();

        public IDictionary<string, object> ApplyPatch(IDictionary<string, object> patch) => new Dictionary<string, object>();

        public MicrophoneListResult GetMicrophoneList() => new MicrophoneListResult();

        public UpdateCheckRequestStatus RequestUpdateCheck() => UpdateCheckRequestStatus.Unavailable;

        public UpdateStatusSnapshot GetUpdateStatus() => new UpdateStatusSnapshot();

        public UpdateCheckRequestStatus RequestInstallUpdate(string entrySource, bool reportButtonClick) =>
            UpdateCheckRequestStatus.Unavailable;

        public UpdateCheckRequestStatus CommitManualUpdate(bool reportButtonClick) => UpdateCheckRequestStatus.Unavailable;

        public UpdateCheckRequestStatus CancelManualUpdate() => UpdateCheckRequestStatus.Unavailable;

        public void AcknowledgeAvailableUpdate()
        {
        }

        public void AcknowledgeInstalledUpdate()
        {
        }

        public RuntimeStatusResult GetRuntimeStatus() => new RuntimeStatusResult();

        /// <summary>
        /// Every shortcut passes, so pages using this client never show a rule or conflict error.
        /// </summary>
        public ShortcutValidationResult ValidateShortcut(int keyCode, IList<string> modifiers, string purpose) =>
            ShortcutValidationResult.Pass();

        /// <summary>
        /// Returning false reports that recording did not start, which matches
        /// StopShortcutRecording doing nothing.
        /// </summary>
        public bool StartShortcutRecording(long hwnd, string cookie) => false;

        public void StopShortcutRecording(string cookie)
        {
        }

        public void SetVoiceTryoutActive(bool active)
        {
        }

        public void StartMicMeter(string deviceId)
        {
        }

        public void StopMicMeter()
        {
        }

        public MicLevelResult GetMicLevel() => new MicLevelResult();

        public void CompleteOnboarding()
        {
        }
    }
}
