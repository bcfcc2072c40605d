/*
 * Backs the update settings page: it copies an update status snapshot fetched from ISettingsClient
 * into bindable display properties, and sends the user's switch changes and install actions back
 * through the same client. Activate reads the status synchronously, may start a check, then polls
 * every 500 ms on a timer thread; fetched results are posted to the captured UI context and
 * applied by ApplyStatus, which can also commit a downloaded manual task package on its own.
 * Generation counters let local, optimistic phase changes win over fetches that began before them.
 * Deactivate stops polling and may acknowledge or cancel the install.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using MellaRix.Settings.ViewModels.Base;
using MellaRix.Settings.ViewModels.Ipc;

namespace MellaRix.Settings.ViewModels.Update
{
    public sealed class UpdateSettingsViewModel : ObservableObject, IDisposable
    {
        private readonly ISettingsClient client;
        private readonly Action<string, Exception> errorSink;
        private readonly ISettingsTelemetry telemetry;
        private readonly SynchronizationContext uiContext;
        private readonly RelayCommand primaryActionCommand;
        /// <summary>
        /// Activate creates it and Deactivate disposes it; its callback runs on a thread-pool
        /// thread, not the UI thread.
        /// </summary>
        private Timer pollTimer;
        /// <summary>
        /// A 0/1 flag set through Interlocked, so a timer tick returns at once while an earlier
        /// GetUpdateStatus call is still running.
        /// </summary>
        private int pollInFlight;
        /// <summary>
        /// Bumped whenever a local change must win over fetches already under way; PollStatus
        /// applies its result only if the value it read before fetching is unchanged.
        /// </summary>
        private int statusRefreshGeneration;
        /// <summary>
        /// A 0/1 flag that allows at most one activation refresh at a time; PollStatus also skips
        /// while it is set.
        /// </summary>
        private int windowActivationRefreshInFlight;
        /// <summary>
        /// Bumped when a manual install or commit starts, so an activation refresh fetched before
        /// that is dropped.
        /// </summary>
        private int manualActionGeneration;
        /// <summary>
        /// Volatile because timer and thread-pool callbacks read it.
        /// </summary>
        private volatile bool active;
        /// <summary>
        /// While true, the switch setters only store the value and send neither telemetry nor a
        /// patch; it is used for server values and reverts.
        /// </summary>
        private bool suppressPatch;
        /// <summary>
        /// Set while a commit is pending, so ApplyStatus does not start a second automatic commit.
        /// </summary>
        private bool commitRequested;
        /// <summary>
        /// True after a commit failed to start and the status did not move on; VersionTitle then
        /// shows the generic failure text.
        /// </summary>
        private bool manualCommitFailed;
        /// <summary>
        /// Set when a manual run that had been downloading, ready or installing turns Failed;
        /// PrimaryActionText then shows the failure reason.
        /// </summary>
        private bool manualFailureObserved;
        /// <summary>
        /// Makes the window-closing path of Deactivate run only once.
        /// </summary>
        private bool closeHandled;
        private bool automaticUpdateEnabled = true;
        private bool experienceImprovementEnabled = true;
        private string entrySource = UpdateTelemetryValues.UpdateTab;
        private UpdateStatusSnapshot status = new UpdateStatusSnapshot();
        /// <summary>
        /// For example, target 120 with current 110 gives true; equal codes give false.
        /// </summary>
        private bool HasNewerCandidate { get { return status.TargetVersionCode > status.CurrentVersionCode; } }
        private bool HasConfiguredChangeLog => status.TargetVersionCode > 0L && !string.IsNullOrWhiteSpace(ChangeLog);
        /// <summary>
        /// A ready-to-install state counts as waiting only for a manual run that reports
        /// InstallWaiting.
        /// </summary>
        private bool IsReadyToInstallWaiting => status.Trigger == "manual" && status.InstallWaiting;

        public UpdateSettingsViewModel(ISettingsClient client, Action<string, Exception> errorSink = null,
            ISettingsTelemetry telemetry = null) {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.errorSink = errorSink;
            this.telemetry = telemetry ?? NullSettingsTelemetry.Instance;
            // Captured here; PostToUi posts worker-thread results to this context, or runs them
            // inline when it is null.
            uiContext = SynchronizationContext.Current;
            // The button reports its click (true); CanExecute follows PrimaryActionEnabled and is
            // re-queried by RefreshDerivedProperties.
            primaryActionCommand = new RelayCommand(() => {
                StartManualUpdate(true);
            }, () => PrimaryActionEnabled);
        }

        /// <summary>
        /// Raised from ApplyStatus, while active, for each snapshot with CandidateUnread set; the
        /// flag is then cleared on the stored status.
        /// </summary>
        public event EventHandler CandidateUnreadObserved;

        public bool AutomaticUpdateEnabled {
            get { return automaticUpdateEnabled; }
            set {
                bool previous = automaticUpdateEnabled;
                // SetProperty returns false when the value is unchanged, so nothing is reported or
                // sent; under suppressPatch the value is only stored.
                if (!SetProperty(ref automaticUpdateEnabled, value) || suppressPatch) return;
                // Example: switching it off reports old_state 1 and new_state 0.
                telemetry.Report("setting_switch_click",
                    new Dictionary<string, object> {
                        { "page_type", "update_feedback" }, { "item_name", "auto_update" },
                        { "old_state", previous ? "1" : "0" }, { "new_state", value ? "1" : "0" }
                    });
                // If the patch fails, the switch is set back to the previous value with
                // suppressPatch on, so the revert neither reports nor sends another patch.
                if (!SendAutomaticUpdatePatch(value))
                {
                    suppressPatch = true;
                    try { AutomaticUpdateEnabled = previous; }
                    finally { suppressPatch = false; }
                }
            }
        }

        public bool ExperienceImprovementEnabled {
            get { return experienceImprovementEnabled; }
            set {
                bool previous = experienceImprovementEnabled;
                // Follows the same flow as AutomaticUpdateEnabled, but patches the app section.
                if (!SetProperty(ref experienceImprovementEnabled, value) || suppressPatch) return;
                telemetry.Report("setting_switch_click",
                    new Dictionary<string, object> {
                        { "page_type", "update_feedback" }, { "item_name", "experience_improvement" },
                        { "old_state", previous ? "1" : "0" }, { "new_state", value ? "1" : "0" }
                    });
                if (!SendExperienceImprovementPatch(value))
                {
                    suppressPatch = true;
                    try { ExperienceImprovementEnabled = previous; }
                    finally { suppressPatch = false; }
                }
            }
        }

        public RelayCommand PrimaryActionCommand => primaryActionCommand;
        /// <summary>
        /// Only task packages offer the automatic update switch.
        /// </summary>
        public bool ShowAutomaticUpdateSwitch => status.InstallMode == UpdateInstallMode.TaskPackage;
        public bool ShowAutomaticUpdateSeparator => ShowAutomaticUpdateSwitch && ShowVersionCard;

        public void SetEntrySource(string source) {
            // Null or blank falls back to the update tab value; this source is what
            // RequestInstallUpdate receives.
            entrySource = string.IsNullOrWhiteSpace(source) ? UpdateTelemetryValues.UpdateTab : source;
        }

        public void StartFromExternalEntry(string source) {
            SetEntrySource(source);
            CheckForUpdatesOnEntry();
        }

        public UpdateUiPhase Phase => status.Phase;

        public string VersionTitle
        {
            get
            {
                // A failed commit takes precedence over every phase; an empty reason maps to the
                // generic failure text.
                if (manualCommitFailed) return FailureText(string.Empty);
                if (status.Phase == UpdateUiPhase.Checking) return "正在检查更新";
                if (status.Phase == UpdateUiPhase.Failed) return FailureText(status.ErrorReason);
                if (status.Phase == UpdateUiPhase.Installed)
                {
                    // Installed prefers the target version name and falls back to the current one.
                    var versionName = !string.IsNullOrWhiteSpace(status.TargetVersionName)
                        ? status.TargetVersionName
                        : status.CurrentVersionName;
                    return string.IsNullOrWhiteSpace(versionName) ? "已更新至最新版本" : "已更新至版本 " + versionName;
                }
                // Other phases show the new version only when both a target code and a target name
                // are known; otherwise the title is empty.
                return status.TargetVersionCode > 0L && !string.IsNullOrWhiteSpace(status.TargetVersionName)
                    ? "发现新版本 " + status.TargetVersionName
                    : string.Empty;
            }
        }

        public string ChangeLog => status.ChangeLog ?? string.Empty;
        /// <summary>
        /// Clamped into 0..100: for example, 130 shows 100 and -5 shows 0.
        /// </summary>
        public int ProgressPercent => Math.Max(0, Math.Min(status.ProgressPercent, 100));
        /// <summary>
        /// Outside downloading, the progress button is drawn full.
        /// </summary>
        public int ActionProgressPercent => status.Phase == UpdateUiPhase.Downloading ? ProgressPercent : 100;
        /// <summary>
        /// Needs both the unread flag and a non-blank change log for a known target.
        /// </summary>
        public bool HasChangeLog => status.ChangeLogUnread && HasConfiguredChangeLog;

        public string PrimaryActionText
        {
            get
            {
                switch (status.Phase)
                {
                    case UpdateUiPhase.Available: return status.InstallMode == UpdateInstallMode.InstallerExe ? "立即安装" : "立即更新";
                    case UpdateUiPhase.Failed:
                        // Failed with no newer candidate means the check itself failed, so the
                        // action is a re-check.
                        if (!HasNewerCandidate) return "重新检查";
                        // If a failure was seen during this manual run, the button shows the
                        // reason; otherwise it offers the install or update label again.
                        return manualFailureObserved ? FailureText(status.ErrorReason)
                            : status.InstallMode == UpdateInstallMode.InstallerExe ? "立即安装" : "立即更新";
                    case UpdateUiPhase.Downloading: return "正在下载";
                    case UpdateUiPhase.ReadyToInstall:
                        // When not waiting, the label depends on whether the run was automatic.
                        return IsReadyToInstallWaiting ? "等待安装" : (status.Trigger == "auto" ? "立即安装" : "立即更新");
                    case UpdateUiPhase.Installing: return "等待安装";
                    case UpdateUiPhase.Installed: return "已升级至最新版本";
                    case UpdateUiPhase.Checking: return "检查中...";
                    // Covers Idle and any other phase.
                    default: return HasChangeLog ? "已升级至最新版本" : "当前已是最新版本";
                }
            }
        }

        /// <summary>
        /// Matches ShowImmediateUpdateAction, except that the re-check case is enabled only while
        /// the page is active.
        /// </summary>
        public bool PrimaryActionEnabled =>
            (status.InstallMode != UpdateInstallMode.None && (
                status.Phase == UpdateUiPhase.Available ||
                (status.Phase == UpdateUiPhase.ReadyToInstall && !IsReadyToInstallWaiting) ||
                (status.Phase == UpdateUiPhase.Failed && HasNewerCandidate))) ||
            (status.Phase == UpdateUiPhase.Failed && !HasNewerCandidate && active);
        public bool ShowVersionCard =>
            (status.Phase == UpdateUiPhase.Installed && HasChangeLog) ||
            status.Phase == UpdateUiPhase.Failed ||
            (status.Phase != UpdateUiPhase.Idle && status.Phase != UpdateUiPhase.Checking &&
                (HasChangeLog || HasNewerCandidate));
        public bool ShowPlainLatest => status.Phase == UpdateUiPhase.Installed;

        public bool ShowImmediateUpdateAction =>
            (status.InstallMode != UpdateInstallMode.None && (
                status.Phase == UpdateUiPhase.Available ||
                (status.Phase == UpdateUiPhase.ReadyToInstall && !IsReadyToInstallWaiting) ||
                (status.Phase == UpdateUiPhase.Failed && HasNewerCandidate))) ||
            (status.Phase == UpdateUiPhase.Failed && !HasNewerCandidate);
        /// <summary>
        /// Shown while downloading, while installing, or while a ready manual install is waiting.
        /// </summary>
        public bool ShowProgressUpdateAction =>
            status.Phase == UpdateUiPhase.Downloading || status.Phase == UpdateUiPhase.Installing ||
            (status.Phase == UpdateUiPhase.ReadyToInstall && IsReadyToInstallWaiting);
        /// <summary>
        /// Installed shows the change log only while it is unread.
        /// </summary>
        public bool ShowChangeLogCard =>
            HasConfiguredChangeLog &&
            status.Phase != UpdateUiPhase.Idle && status.Phase != UpdateUiPhase.Checking &&
            (status.Phase != UpdateUiPhase.Installed || HasChangeLog);

        /// <summary>
        /// Reads update.automaticUpdateEnabled and app.experienceImprovementEnabled; a missing
        /// section, a missing key or a value that cannot be converted keeps the current setting.
        /// suppressPatch stops these server values from being reported or sent back.
        /// </summary>
        public void LoadFrom(IDictionary<string, object> snapshot) {
            if (snapshot == null) return;
            suppressPatch = true;
            try {
                var update = ReadDict(snapshot, "update");
                if (update != null) {
                    AutomaticUpdateEnabled = ReadBool(update, "automaticUpdateEnabled", automaticUpdateEnabled);
                }
                var app = ReadDict(snapshot, "app");
                if (app != null) {
                    ExperienceImprovementEnabled = ReadBool(app, "experienceImprovementEnabled", experienceImprovementEnabled);
                }
            } finally { suppressPatch = false; }
        }

        /// <summary>
        /// Repeated calls while active do nothing. The first status read runs synchronously on the
        /// caller's thread, before the entry check, so NeedsManualCheckOnEntry sees current data.
        /// </summary>
        public void Activate() {
            if (active) return;
            active = true;
            commitRequested = false;
            manualFailureObserved = false;
            RefreshStatus();
            CheckForUpdatesOnEntry();
            // The first tick comes after 250 ms, then one every 500 ms.
            pollTimer = new Timer(PollStatus, null, 250, 500);
        }

        public void CheckForUpdatesOnEntry() {
            // Skips the check during a download, and during an install unless confirmation is
            // required; failures of this check are not shown at once.
            if (!active || !NeedsManualCheckOnEntry()) return;
            RequestManualCheck(false);
        }

        public void RefreshAfterWindowActivated() {
            // Only one activation refresh runs at a time; calls made while one is running return
            // at once.
            if (!active || Interlocked.CompareExchange(ref windowActivationRefreshInFlight, 1, 0) != 0) return;
            // Invalidates poll results fetched before this refresh.
            Interlocked.Increment(ref statusRefreshGeneration);
            // Captured so the result is dropped if the user starts an install or commit before it
            // arrives.
            int actionGeneration = Volatile.Read(ref manualActionGeneration);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var latestStatus = client.GetUpdateStatus();
                    PostToUi(() =>
                    {
                        if (!active || actionGeneration != Volatile.Read(ref manualActionGeneration)) return;
                        ApplyStatus(latestStatus);
                    });
                }
                catch (Exception ex)
                {
                    errorSink?.Invoke("refresh update state after window activation failed", ex);
                }
                finally { Interlocked.Exchange(ref windowActivationRefreshInFlight, 0); }
            });
        }

        private bool NeedsManualCheckOnEntry() =>
            status.Phase != UpdateUiPhase.Downloading
            && (status.Phase != UpdateUiPhase.Installing || status.InstallConfirmationRequired);

        /// <summary>
        /// When closing, this runs once even if inactive; otherwise it runs only while active.
        /// </summary>
        public void Deactivate(bool closingWindow) {
            if (closingWindow)
            {
                if (closeHandled) return;
                closeHandled = true;
            }
            else if (!active) return;
            active = false;
            pollTimer?.Dispose();
            pollTimer = null;
            try {
                // An installed update is acknowledged on any deactivation that gets this far; a
                // manual download, an unconfirmed ready install or an install that is not
                // InstallerExe is cancelled only when the window closes.
                if (status.Phase == UpdateUiPhase.Installed) {
                    client.AcknowledgeInstalledUpdate();
                } else if (closingWindow && status.Trigger == "manual" && (
                    status.Phase == UpdateUiPhase.Downloading ||
                    (status.Phase == UpdateUiPhase.ReadyToInstall && !status.InstallConfirmationRequired) ||
                    (status.Phase == UpdateUiPhase.Installing && status.InstallMode != UpdateInstallMode.InstallerExe))) {
                    client.CancelManualUpdate();
                }
            } catch (Exception ex) { errorSink?.Invoke("cancel manual update on close failed", ex); }
        }

        public void Dispose() {
            // Deactivate(true) returns early once a close has been handled, so the timer is
            // disposed here as well.
            Deactivate(true);
            pollTimer?.Dispose();
        }

        private void PollStatus(object state) {
            // Runs on a timer thread; it skips while inactive, during an activation refresh, or
            // while an earlier tick is still fetching.
            if (!active || Volatile.Read(ref windowActivationRefreshInFlight) != 0 || Interlocked.CompareExchange(ref pollInFlight, 1, 0) != 0) return;
            // Read before fetching, so a local change made in the meantime discards this result.
            int generation = Volatile.Read(ref statusRefreshGeneration);
            try {
                var latestStatus = client.GetUpdateStatus();
                PostToUi(() =>
                {
                    if (active && generation == Volatile.Read(ref statusRefreshGeneration)) {
                        ApplyStatus(latestStatus);
                    }
                });
            } catch (Exception ex) { errorSink?.Invoke("update status poll failed", ex); }
            finally { Interlocked.Exchange(ref pollInFlight, 0); }
        }

        private void RefreshStatus() {
            // Runs synchronously on the caller's thread, unlike PollStatus.
            try { ApplyStatus(client.GetUpdateStatus()); }
            catch (Exception ex) { errorSink?.Invoke("initial update status failed", ex); }
        }

        private void ApplyStatus(UpdateStatusSnapshot snapshot) {
            if (snapshot == null) return;
            snapshot.ChangeLog = NormalizeChangeLog(snapshot.ChangeLog);
            // A new target, or a phase that shows install progress or an outcome, clears a
            // previous commit failure.
            if (snapshot.TargetVersionCode != status.TargetVersionCode || HasInstallFeedback(snapshot))
                manualCommitFailed = false;
            // Only a manual run seen failing after the download, ready or install phases counts,
            // so PrimaryActionText can show the reason.
            if (active && snapshot.Phase == UpdateUiPhase.Failed && snapshot.Trigger == "manual" &&
                (status.Phase == UpdateUiPhase.Downloading || status.Phase == UpdateUiPhase.ReadyToInstall ||
                    status.Phase == UpdateUiPhase.Installing))
                manualFailureObserved = true;
            // The fetched object itself becomes the status, and later optimistic updates change it
            // in place.
            status = snapshot;
            suppressPatch = true;
            // Syncs the server value without telemetry or a patch.
            try { AutomaticUpdateEnabled = snapshot.AutomaticUpdateEnabled; }
            finally { suppressPatch = false; }
            RefreshDerivedProperties();
            if (snapshot.CandidateUnread && active) {
                CandidateUnreadObserved?.Invoke(this, EventArgs.Empty);
                status.CandidateUnread = false;
            }
            // A downloaded manual task package that is neither waiting nor needing confirmation is
            // committed without a button click, unless a commit is pending or the last commit
            // failed.
            if (snapshot.Phase == UpdateUiPhase.ReadyToInstall && snapshot.InstallMode == UpdateInstallMode.TaskPackage &&
                snapshot.Trigger == "manual" && !snapshot.InstallWaiting && !snapshot.InstallConfirmationRequired &&
                !commitRequested && !manualCommitFailed)
                CommitManualInstall(false);
        }

        private void StartManualUpdate(bool reportButtonClick) {
            // Cleared first so the title stops showing the old commit failure.
            manualCommitFailed = false;
            RefreshDerivedProperties();
            try {
                // A newer candidate with no install mode cannot be installed, so nothing happens.
                if (status.InstallMode == UpdateInstallMode.None && HasNewerCandidate) return;
                if (status.Phase == UpdateUiPhase.Failed && !HasNewerCandidate) {
                    RequestManualCheck(true);
                    return;
                }
                // A ready package is committed; other install modes do nothing here.
                if (status.Phase == UpdateUiPhase.ReadyToInstall) {
                    if (status.InstallMode != UpdateInstallMode.TaskPackage) return;
                    CommitManualInstall(reportButtonClick);
                    return;
                }
                // Drops any activation refresh fetched before this request.
                Interlocked.Increment(ref manualActionGeneration);
                manualFailureObserved = false;
                // On Started, the UI moves to Downloading at 0% without waiting for the next poll;
                // any other result leaves the status to polling.
                if (client.RequestInstallUpdate(entrySource, reportButtonClick) ==
                    UpdateInstallRequestStatus.Started) {
                    status.Phase = UpdateUiPhase.Downloading;
                    status.Trigger = "manual";
                    status.ProgressPercent = 0;
                    status.ErrorReason = string.Empty;
                    RefreshDerivedProperties();
                }
            } catch (Exception ex) { errorSink?.Invoke("manual update start failed", ex); }
        }

        private void CommitManualInstall(bool reportButtonClick) {
            // Stops ApplyStatus from committing again until RecoverManualInstallCommit clears the
            // flag.
            commitRequested = true;
            Interlocked.Increment(ref manualActionGeneration);
            try {
                // Any result other than Started, and any exception, goes to recovery.
                if (client.CommitManualUpdate(reportButtonClick) == UpdateInstallRequestStatus.Started)
                    CompleteManualInstallCommit();
                else RecoverManualInstallCommit();
            } catch (Exception ex) {
                RecoverManualInstallCommit();
                errorSink?.Invoke("manual update commit failed", ex);
            }
        }

        private void RecoverManualInstallCommit() {
            // Example: if the target is 120 before and after the refresh and the status is still
            // ReadyToInstall and not waiting, manualCommitFailed ends true and the title shows the
            // generic failure text; a Downloading or Failed phase, or a new target, ends it false.
            long requestedVersionCode = status.TargetVersionCode;
            // Bumped before and after the synchronous refresh, so polls started around it cannot
            // overwrite its result.
            Interlocked.Increment(ref statusRefreshGeneration);
            manualCommitFailed = true;
            RefreshStatus();
            Interlocked.Increment(ref statusRefreshGeneration);
            commitRequested = false;
            manualCommitFailed = status.TargetVersionCode == requestedVersionCode && !HasInstallFeedback(status);
            RefreshDerivedProperties();
        }

        /// <summary>
        /// True for Downloading, Installing, Installed, Idle and Failed, and for a waiting manual
        /// ready install; Available, Checking and a ready install that is not waiting do not count.
        /// </summary>
        private static bool HasInstallFeedback(UpdateStatusSnapshot snapshot) =>
            snapshot.Phase == UpdateUiPhase.Downloading || snapshot.Phase == UpdateUiPhase.Installing ||
            snapshot.Phase == UpdateUiPhase.Installed || snapshot.Phase == UpdateUiPhase.Idle ||
            snapshot.Phase == UpdateUiPhase.Failed ||
            (snapshot.Phase == UpdateUiPhase.ReadyToInstall && snapshot.Trigger == "manual" && snapshot.InstallWaiting);

        private void CompleteManualInstallCommit() {
            // Stops a poll fetched before the commit from reverting the optimistic Installing
            // state.
            Interlocked.Increment(ref statusRefreshGeneration);
            status.Phase = UpdateUiPhase.Installing;
            status.Trigger = "manual";
            status.InstallWaiting = true;
            RefreshDerivedProperties();
        }

        private void RequestManualCheck(bool showImmediateFailure) {
            // With a known target and no check under way, the phase is left alone whatever the
            // result, so an update already found stays on screen.
            bool hasConfirmedTarget = status.TargetVersionCode > 0L && status.Phase != UpdateUiPhase.Checking;
            try {
                var result = client.RequestUpdateCheck();
                if (result == UpdateCheckRequestStatus.Started && !hasConfirmedTarget) {
                    status.Phase = UpdateUiPhase.Checking;
                    status.Trigger = "manual";
                    status.ErrorReason = string.Empty;
                    RefreshDerivedProperties();
                } else if (result == UpdateCheckRequestStatus.Unavailable && !hasConfirmedTarget && showImmediateFailure) {
                    status.Phase = UpdateUiPhase.Failed;
                    status.Trigger = "manual";
                    status.ErrorReason = "service_unavailable";
                    RefreshDerivedProperties();
                }
            } catch (Exception ex) {
                if (!hasConfirmedTarget && showImmediateFailure) {
                    status.Phase = UpdateUiPhase.Failed;
                    status.Trigger = "manual";
                    status.ErrorReason = "service_unavailable";
                    RefreshDerivedProperties();
                }
                errorSink?.Invoke("manual update check failed", ex);
            }
        }

        private bool SendAutomaticUpdatePatch(bool enabled) {
            // Builds {update: {automaticUpdateEnabled: enabled}} and applies the returned settings
            // snapshot through LoadFrom; returning false makes the setter revert.
            var update = new Dictionary<string, object>(StringComparer.Ordinal) { { "automaticUpdateEnabled", enabled } };
            var patch = new Dictionary<string, object>(StringComparer.Ordinal) { { "update", update } };
            try {
                var snapshot = client.ApplyPatch(patch);
                LoadFrom(snapshot);
                return true;
            } catch (Exception ex) {
                errorSink?.Invoke("automatic update setting failed", ex);
                return false;
            }
        }

        private bool SendExperienceImprovementPatch(bool enabled) {
            var app = new Dictionary<string, object>(StringComparer.Ordinal) {
                { "experienceImprovementEnabled", enabled }
            };
            var patch = new Dictionary<string, object>(StringComparer.Ordinal) { { "app", app } };
            try {
                var snapshot = client.ApplyPatch(patch);
                LoadFrom(snapshot);
                return true;
            } catch (Exception ex) {
                errorSink?.Invoke("experience improvement setting failed", ex);
                return false;
            }
        }

        /// <summary>
        /// The two switch properties are not listed here because SetProperty raises their
        /// notifications; the command's CanExecute is re-queried last.
        /// </summary>
        private void RefreshDerivedProperties() {
            OnPropertyChanged(nameof(Phase));
            OnPropertyChanged(nameof(VersionTitle));
            OnPropertyChanged(nameof(ChangeLog));
            OnPropertyChanged(nameof(ProgressPercent));
            OnPropertyChanged(nameof(ActionProgressPercent));
            OnPropertyChanged(nameof(HasChangeLog));
            OnPropertyChanged(nameof(PrimaryActionText));
            OnPropertyChanged(nameof(PrimaryActionEnabled));
            OnPropertyChanged(nameof(ShowVersionCard));
            OnPropertyChanged(nameof(ShowPlainLatest));
            OnPropertyChanged(nameof(ShowImmediateUpdateAction));
            OnPropertyChanged(nameof(ShowProgressUpdateAction));
            OnPropertyChanged(nameof(ShowChangeLogCard));
            OnPropertyChanged(nameof(ShowAutomaticUpdateSwitch));
            OnPropertyChanged(nameof(ShowAutomaticUpdateSeparator));
            primaryActionCommand.RaiseCanExecuteChanged();
        }

        private void PostToUi(Action action) {
            // Without a captured context, the action runs on the worker thread that called.
            if (uiContext == null) { action(); return; }
            uiContext.Post(_ => action(), null);
        }

        /// <summary>
        /// Unifies line breaks, drops leading and trailing blank lines, trims each line and
        /// collapses runs of blank lines to one. For example, lines blank, " a ", blank, blank, "
        /// b" become "a", blank, "b", joined with Environment.NewLine.
        /// </summary>
        private static string NormalizeChangeLog(string value) {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var lines = value.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int start = 0;
            int end = lines.Length - 1;
            while (start <= end && string.IsNullOrWhiteSpace(lines[start])) start++;
            while (end >= start && string.IsNullOrWhiteSpace(lines[end])) end--;
            var normalized = new List<string>();
            bool previousBlank = false;
            for (int i = start; i <= end; i++) {
                var line = lines[i].Trim();
                bool blank = line.Length == 0;
                if (blank && previousBlank) continue;
                normalized.Add(line);
                previousBlank = blank;
            }
            return string.Join(Environment.NewLine, normalized);
        }

        private static string FailureText(string reason) {
            // Any other reason, including empty and service_unavailable, gets the generic text.
            if (reason == "network_error" || reason == "http_status_invalid" || reason == "download_failed") return "网络连接失败，请重试";
            if (reason == "disk_space_insufficient") return "磁盘空间不足，请清理";
            return "更新失败，请稍后重试";
        }

        private static IDictionary<string, object> ReadDict(IDictionary<string, object> source, string key) {
            // Returns null unless the value is an IDictionary<string, object>.
            if (source.TryGetValue(key, out var value) && value is IDictionary<string, object> dictionary) return dictionary;
            return null;
        }

        private static bool ReadBool(IDictionary<string, object> source, string key, bool fallback) {
            if (!source.TryGetValue(key, out var value) || value == null) return fallback;
            // Convert.ToBoolean accepts bools, numbers (nonzero is true) and "True"/"false"
            // strings; any value it rejects yields the fallback.
            try { return Convert.ToBoolean(value, CultureInfo.InvariantCulture); } catch { return fallback; }
        }
    }
}
