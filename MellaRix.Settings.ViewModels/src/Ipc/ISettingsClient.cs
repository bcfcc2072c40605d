/*
 * Declares the blocking settings-center calls: snapshot read and patch write, update checks and
 * installs, runtime status, shortcut validation and recording, voice tryout, microphone listing
 * and level metering, and onboarding completion. DictionarySyncViewModel moves these calls onto
 * the thread pool, while AppearanceSettingsViewModel calls ApplyPatch directly from its setters.
 */
using System.Collections.Generic;

namespace MellaRix.Settings.ViewModels.Ipc
{
    /// <summary>
    /// Synchronous request/response client for the settings-center command channel.
    /// </summary>
    public interface ISettingsClient
    {
        IDictionary<string, object> GetSnapshot();

        /// <summary>
        /// Takes a nested section-to-fields dictionary and returns a snapshot that the view models
        /// apply over their local values.
        /// </summary>
        IDictionary<string, object> ApplyPatch(IDictionary<string, object> patch);

        MicrophoneListResult GetMicrophoneList();

        UpdateCheckRequestStatus RequestUpdateCheck();

        UpdateStatusSnapshot GetUpdateStatus();

        UpdateCheckRequestStatus RequestInstallUpdate(
            string entrySource,
            bool reportButtonClick);

        UpdateCheckRequestStatus CommitManualUpdate(bool reportButtonClick);

        UpdateCheckRequestStatus CancelManualUpdate();

        void AcknowledgeAvailableUpdate();

        void AcknowledgeInstalledUpdate();

        RuntimeStatusResult GetRuntimeStatus();

        ShortcutValidationResult ValidateShortcut(
            int keyCode,
            IList<string> modifiers,
            string purpose);

        /// <summary>
        /// Recording is started and stopped with the same cookie.
        /// </summary>
        bool StartShortcutRecording(long hwnd, string cookie);

        void StopShortcutRecording(string cookie);

        void SetVoiceTryoutActive(bool active);

        void StartMicMeter(string deviceId);

        void StopMicMeter();

        MicLevelResult GetMicLevel();

        void CompleteOnboarding();
    }
}
