/*
 * Maps update-service status snapshots onto the bound properties of the update and feedback page,
 * and turns the primary button into the right service request for the current phase. Activate
 * reads the status once, may request a check, and then starts a timer that polls on pool threads.
 * Poll results are posted to the captured UI context and applied only if no newer refresh or
 * manual action has started since; generation counters track this. Local phase changes made after
 * an accepted request last until the next applied snapshot replaces them. The two switches report
 * telemetry and patch settings through the client, and roll back on failure; suppressPatch stops
 * assignments made in code from doing either.
 */
using MellaRix.Settings.ViewModels.Base;
using MellaRix.Settings.ViewModels.Ipc;
using System;
using System.Collections.Generic;
using System.Threading;

namespace MellaRix.Settings.ViewModels.Update
{
    /// <summary>更新反馈页入口枚举值。</summary>
    public static class UpdateTelemetryValues
    {
        /// <summary>
        /// Entry source values. SetEntrySource keeps one of these, or any other non-blank string,
        /// and every install request carries it.
        /// </summary>
        public const string Popup = "popup";
        public const string Guide = "guide";
        public const string MenuBar = "menu_bar";
        public const string StatusBar = "statusbar";
        public const string PopupGuide = "popup_guide";
        public const string ToastGuide = "toast_guide";
        public const string RedDot = "red_dot";
        public const string UpdateTab = "update_tab";
        public const string Push = "push";
        public const string AccountHead = "account_head";
        public const string UpdateNotification = "update_notification";
        public const string PhrasesClipboardFeature = "phrases_clipboard_feature";
        public const string ToolwidgetPanel = "toolwidget_panel";
        public const string SettingsSidebar = "settings_sidebar";

        /// <summary>
        /// Gives the telemetry label for the auto-update switch state: true gives auto_update and
        /// false gives manual_update.
        /// </summary>
        public static string UpdateType(bool automaticUpdateEnabled)
        {
            return automaticUpdateEnabled ? "auto_update" : "manual_update";
        }
    }

    /// <summary>「更新与反馈」页的状态与命令边界。</summary>
    public sealed class UpdateSettingsViewModel : ObservableObject, IDisposable
    {
        private readonly ISettingsClient client;
        private readonly Action<string, Exception> errorSink;
        private readonly ISettingsTelemetry telemetry;
        private readonly SynchronizationContext uiContext;
        private readonly RelayCommand primaryActionCommand;
        /// <summary>
        /// Created by Activate and disposed by Deactivate, so it exists only while the page is
        /// active.
        /// </summary>
        private System.Threading.Timer pollTimer;
        /// <summary>
        /// Holds 1 while a poll is calling the client, so a slow GetUpdateStatus makes later ticks
        /// skip instead of piling up.
        /// </summary>
        private int pollInFlight;
        /// <summary>
        /// Bumped whenever a poll result already in flight must be thrown away; PollStatus captures
        /// it before the blocking call and applies the result only if it is unchanged.
        /// </summary>
        private int statusRefreshGeneration;
        /// <summary>
        /// Holds 1 while an activation refresh runs; polls skip during that time and a second
        /// activation refresh is ignored.
        /// </summary>
        private int windowActivationRefreshInFlight;
        /// <summary>
        /// Bumped by every install or commit request, so an activation refresh that started earlier
        /// cannot overwrite the local phase set after the request.
        /// </summary>
        private int manualActionGeneration;
        /// <summary>
        /// Read from timer and pool threads, hence volatile.
        /// </summary>
        private volatile bool active;
        /// <summary>
        /// While true, the switch setters still store and notify, but send no telemetry or patch;
        /// it is set around loads, status application and rollbacks.
        /// </summary>
        private bool suppressPatch;
        /// <summary>
        /// Set when a commit is sent, so repeated ReadyToInstall snapshots do not commit again;
        /// only Activate and a failed commit clear it.
        /// </summary>
        private bool commitRequested;
        /// <summary>
        /// True after a rejected or throwing commit while the target version is unchanged and no
        /// install feedback has arrived; it blocks the automatic commit and makes VersionTitle show
        /// the generic failure text.
        /// </summary>
        private bool manualCommitFailed;
        /// <summary>
        /// Set when a manual download or install turns Failed while the page is active; the button
        /// then shows the failure reason instead of an install label.
        /// </summary>
        private bool manualFailureObserved;
        /// <summary>
        /// Makes the window-close path run once, so Dispose after a close does nothing more.
        /// </summary>
        private bool closeHandled;
        private bool automaticUpdateEnabled = true;
        private bool experienceImprovementEnabled = true;
        private string entrySource = UpdateTelemetryValues.UpdateTab;
        /// <summary>
        /// The latest snapshot. Every derived property reads it, and local changes after accepted
        /// requests edit it in place.
        /// </summary>
        private UpdateStatusSnapshot status = new UpdateStatusSnapshot();

        public UpdateSettingsViewModel(
            ISettingsClient client,
            Action<string, Exception> errorSink = null,
            ISettingsTelemetry telemetry = null)
        {
            this.client = client ?? throw new ArgumentNullException("client");
            this.errorSink = errorSink;
            this.telemetry = telemetry ?? NullSettingsTelemetry.Instance;
            // Captures the creating thread's context; if there is none, PostToUi runs results on
            // the pool thread.
            uiContext = SynchronizationContext.Current;
            // The button always reports a click; its enabled state follows PrimaryActionEnabled
            // and is queried again each time RefreshDerivedProperties runs.
            primaryActionCommand = new RelayCommand(() => StartManualUpdate(true), () => PrimaryActionEnabled);
        }

        /// <summary>
        /// Raised by ApplyStatus for every snapshot that has CandidateUnread set while the page is
        /// active; only the local copy of the flag is then cleared.
        /// </summary>
        public event EventHandler CandidateUnreadObserved;

        public bool AutomaticUpdateEnabled
        {
            get => automaticUpdateEnabled;
            set
            {
                var oldValue = automaticUpdateEnabled;
                // When SetProperty reports no change, or suppressPatch is set, nothing is reported
                // or sent.
                if (!SetProperty(ref automaticUpdateEnabled, value) || suppressPatch)
                {
                    return;
                }
                // Telemetry goes out before the patch, so a click is reported even if the patch
                // then fails.
                telemetry.Report("setting_switch_click", new Dictionary<string, object>
                {
                    { "page_type", "update_feedback" },
                    { "item_name", "auto_update" },
                    { "old_state", oldValue ? "1" : "0" },
                    { "new_state", value ? "1" : "0" }
                });
                // Restoring the old value with suppressPatch on makes the switch snap back without
                // a second patch or telemetry event.
                if (!SendAutomaticUpdatePatch(value))
                {
                    suppressPatch = true;
                    try { AutomaticUpdateEnabled = oldValue; }
                    finally { suppressPatch = false; }
                }
            }
        }

        /// <summary>
        /// Follows the same flow as AutomaticUpdateEnabled, but patches the app section.
        /// </summary>
        public bool ExperienceImprovementEnabled
        {
            get => experienceImprovementEnabled;
            set
            {
                var oldValue = experienceImprovementEnabled;
                if (!SetProperty(ref experienceImprovementEnabled, value) || suppressPatch)
                {
                    return;
                }
                telemetry.Report("setting_switch_click", new Dictionary<string, object>
                {
                    { "page_type", "update_feedback" },
                    { "item_name", "experience_improvement" },
                    { "old_state", oldValue ? "1" : "0" },
                    { "new_state", value ? "1" : "0" }
                });
                if (!SendExperienceImprovementPatch(value))
                {
                    suppressPatch = true;
                    try { ExperienceImprovementEnabled = oldValue; }
                    finally { suppressPatch = false; }
                }
            }
        }

        public RelayCommand PrimaryActionCommand => primaryActionCommand;

        /// <summary>
        /// Shown only for TaskPackage installs, although ApplyStatus copies the service's
        /// auto-update value in every mode.
        /// </summary>
        public bool ShowAutomaticUpdateSwitch =>
            status.InstallMode == UpdateInstallMode.TaskPackage;

        public bool ShowAutomaticUpdateSeparator => ShowAutomaticUpdateSwitch && ShowVersionCard;

        public void SetEntrySource(string source)
        {
            // A null or blank source falls back to update_tab.
            entrySource = string.IsNullOrWhiteSpace(source)
                ? UpdateTelemetryValues.UpdateTab
                : source;
        }

        /// <summary>
        /// Records the source first, so a later install request carries it; the check itself runs
        /// only if the page is active.
        /// </summary>
        public void StartFromExternalEntry(string source)
        {
            SetEntrySource(source);
            CheckForUpdatesOnEntry();
        }

        public UpdateUiPhase Phase => status.Phase;

        public string VersionTitle
        {
            get
            {
                // A failed commit outranks every phase and shows the generic failure text.
                if (manualCommitFailed)
                {
                    return FailureText(string.Empty);
                }
                if (status.Phase == UpdateUiPhase.Checking)
                {
                    return "正在检查更新";
                }
                if (status.Phase == UpdateUiPhase.Failed)
                {
                    // A version-check timeout leaves the title empty; IsVersionCheckTimeout also
                    // hides the card and the button.
                    return IsVersionCheckTimeout ? string.Empty : FailureText(status.ErrorReason);
                }
                if (status.Phase == UpdateUiPhase.Installed)
                {
                    // Prefers the target version name and falls back to the current version name.
                    var installedVersionName = !string.IsNullOrWhiteSpace(status.TargetVersionName)
                        ? status.TargetVersionName
                        : status.CurrentVersionName;
                    return string.IsNullOrWhiteSpace(installedVersionName)
                        ? "已更新至最新版本"
                        : "已更新至版本 " + installedVersionName;
                }
                // Without a positive target code and a non-blank name there is no offer to show;
                // for example, target code 0 gives an empty title.
                if (status.TargetVersionCode <= 0 || string.IsNullOrWhiteSpace(status.TargetVersionName))
                {
                    return string.Empty;
                }
                return "发现新版本 " + status.TargetVersionName;
            }
        }

        public string ChangeLog => status.ChangeLog ?? string.Empty;

        /// <summary>
        /// Clamped to 0..100; for example, -5 gives 0 and 130 gives 100.
        /// </summary>
        public int ProgressPercent => Math.Max(0, Math.Min(status.ProgressPercent, 100));

        public int ActionProgressPercent =>
            status.Phase == UpdateUiPhase.Downloading ? ProgressPercent : 100;

        public bool HasChangeLog =>
            status.ChangeLogUnread && HasConfiguredChangeLog;

        public string PrimaryActionText
        {
            get
            {
                switch (status.Phase)
                {
                    case UpdateUiPhase.Available:
                        return status.InstallMode == UpdateInstallMode.InstallerExe ? "立即安装" : "立即更新";

                    case UpdateUiPhase.Failed:
                        // In Failed, a fallback manual install wins, and its label depends on
                        // whether the fallback installer is ready.
                        if (HasNewerCandidate && status.FallbackManualInstallAllowed)
                        {
                            return status.FallbackInstallerReady ? "立即安装" : "立即更新";
                        }
                        // With no newer version the button retries the check, which
                        // StartManualUpdate routes to RequestManualCheck.
                        if (!HasNewerCandidate)
                        {
                            return "重新检查";
                        }
                        // A newer version without a fallback shows the failure reason after an
                        // observed manual failure, and the normal install label otherwise.
                        return manualFailureObserved
                            ? FailureText(status.ErrorReason)
                            : (status.InstallMode == UpdateInstallMode.InstallerExe ? "立即安装" : "立即更新");

                    case UpdateUiPhase.Downloading:
                        return "正在下载";

                    case UpdateUiPhase.ReadyToInstall:
                        if (status.FallbackManualInstallAllowed)
                        {
                            return status.FallbackInstallerReady ? "立即安装" : "立即更新";
                        }
                        // A waiting manual install shows the waiting text; otherwise the label
                        // depends on whether the download was triggered automatically.
                        return IsReadyToInstallWaiting ? "等待安装" : (status.Trigger == "auto" ? "立即安装" : "立即更新");

                    case UpdateUiPhase.Installing:
                        return status.FallbackManualInstallAllowed
                            ? (status.FallbackInstallerReady ? "立即安装" : "立即更新")
                            : "等待安装";

                    case UpdateUiPhase.Installed:
                        return "已升级至最新版本";

                    case UpdateUiPhase.Checking:
                        return "检查中...";

                    default:
                        // Covers Latest and any other phase; an unread changelog here means an
                        // update was just applied.
                        return HasChangeLog ? "已升级至最新版本" : "当前已是最新版本";
                }
            }
        }

        /// <summary>
        /// Matches ShowImmediateUpdateAction except that the recheck case (Failed with no newer
        /// version) also needs the page to be active. For example, Failed with target 12 over
        /// current 10 in TaskPackage mode is enabled, while any version-check timeout disables the
        /// button.
        /// </summary>
        public bool PrimaryActionEnabled =>
            !IsVersionCheckTimeout && (
            (status.InstallMode != UpdateInstallMode.Unknown &&
                (status.Phase == UpdateUiPhase.Available ||
                 (status.Phase == UpdateUiPhase.ReadyToInstall && (!IsReadyToInstallWaiting || status.FallbackManualInstallAllowed)) ||
                 (status.Phase == UpdateUiPhase.Installing && status.FallbackManualInstallAllowed) ||
                 (status.Phase == UpdateUiPhase.Failed && HasNewerCandidate))) ||
            (status.Phase == UpdateUiPhase.Failed && !HasNewerCandidate && active));

        /// <summary>
        /// Failed always shows the card unless it is a timeout; other settled phases show it when
        /// there is an unread changelog or a newer version.
        /// </summary>
        public bool ShowVersionCard =>
            !IsVersionCheckTimeout &&
            ((status.Phase == UpdateUiPhase.Installed && HasChangeLog) ||
             status.Phase == UpdateUiPhase.Failed ||
             (status.Phase != UpdateUiPhase.Latest &&
              status.Phase != UpdateUiPhase.Checking &&
              (HasChangeLog || HasNewerCandidate)));

        public bool ShowPlainLatest => status.Phase == UpdateUiPhase.Installed;

        public bool ShowImmediateUpdateAction =>
            !IsVersionCheckTimeout &&
            ((status.InstallMode != UpdateInstallMode.Unknown &&
                (status.Phase == UpdateUiPhase.Available ||
                 (status.Phase == UpdateUiPhase.ReadyToInstall && (!IsReadyToInstallWaiting || status.FallbackManualInstallAllowed)) ||
                 (status.Phase == UpdateUiPhase.Installing && status.FallbackManualInstallAllowed) ||
                 (status.Phase == UpdateUiPhase.Failed && HasNewerCandidate))) ||
            (status.Phase == UpdateUiPhase.Failed && !HasNewerCandidate));

        /// <summary>
        /// The progress bar is shown while downloading, while installing without a fallback, and
        /// while a manual install is waiting.
        /// </summary>
        public bool ShowProgressUpdateAction =>
            status.Phase == UpdateUiPhase.Downloading ||
            (status.Phase == UpdateUiPhase.Installing && !status.FallbackManualInstallAllowed) ||
            (status.Phase == UpdateUiPhase.ReadyToInstall && IsReadyToInstallWaiting);

        public bool ShowChangeLogCard =>
            HasConfiguredChangeLog &&
            status.Phase != UpdateUiPhase.Latest &&
            status.Phase != UpdateUiPhase.Checking &&
            (status.Phase != UpdateUiPhase.Installed || HasChangeLog);

        /// <summary>
        /// Reads update.automaticUpdateEnabled and app.experienceImprovementEnabled. A missing
        /// section, key or unconvertible value keeps the current value, and a null snapshot changes
        /// nothing.
        /// </summary>
        public void LoadFrom(IDictionary<string, object> snapshot)
        {
            if (snapshot == null)
            {
                return;
            }
            // Keeps these assignments, including ones from a patch reply, from sending patches or
            // telemetry back.
            suppressPatch = true;
            try
            {
                var updateDict = ReadDict(snapshot, "update");
                if (updateDict != null)
                {
                    AutomaticUpdateEnabled = ReadBool(updateDict, "automaticUpdateEnabled", automaticUpdateEnabled);
                }

                var appDict = ReadDict(snapshot, "app");
                if (appDict != null)
                {
                    ExperienceImprovementEnabled = ReadBool(appDict, "experienceImprovementEnabled", experienceImprovementEnabled);
                }
            }
            finally
            {
                suppressPatch = false;
            }
        }

        public void Activate()
        {
            // Does nothing while already active; otherwise it resets the per-visit flags before
            // the first status read.
            if (active)
            {
                return;
            }
            active = true;
            commitRequested = false;
            manualFailureObserved = false;
            // The status is read synchronously first, so the entry check decides on real data
            // rather than the empty initial snapshot.
            RefreshStatus();
            CheckForUpdatesOnEntry();
            // The first tick comes after 250 ms, then one every 500 ms, on pool threads.
            pollTimer = new Timer(PollStatus, null, 250, 500);
        }

        public void CheckForUpdatesOnEntry()
        {
            // Silent check: failures here do not replace the status with a failure state.
            if (active && NeedsManualCheckOnEntry())
            {
                RequestManualCheck(false);
            }
        }

        /// <summary>窗口重新激活时刷新真实状态，但不触发更新检查。</summary>
        public void RefreshAfterWindowActivated()
        {
            // CompareExchange lets only one activation refresh run at a time; other calls return
            // at once.
            if (!active || Interlocked.CompareExchange(ref windowActivationRefreshInFlight, 1, 0) != 0)
            {
                return;
            }
            // Voids any poll already in flight, so its older result cannot land after this one.
            Interlocked.Increment(ref statusRefreshGeneration);
            // Captured so that an install or commit request made during this fetch causes its
            // result to be thrown away.
            var actionGeneration = Volatile.Read(ref manualActionGeneration);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var snapshot = client.GetUpdateStatus();
                    PostToUi(() =>
                    {
                        if (active && actionGeneration == Volatile.Read(ref manualActionGeneration))
                        {
                            ApplyStatus(snapshot);
                        }
                    });
                }
                catch (Exception ex)
                {
                    errorSink?.Invoke("refresh update state after window activation failed", ex);
                }
                finally
                {
                    // Released even when the fetch fails, so polling resumes.
                    Interlocked.Exchange(ref windowActivationRefreshInFlight, 0);
                }
            });
        }

        private bool NeedsManualCheckOnEntry()
        {
            // No check while downloading, nor while installing unless the service asks for install
            // confirmation.
            return status.Phase != UpdateUiPhase.Downloading &&
                (status.Phase != UpdateUiPhase.Installing || status.InstallConfirmationRequired);
        }

        public void Deactivate(bool closingWindow)
        {
            // A window close runs once even if the page is already inactive, while a plain
            // deactivate needs the page to be active.
            if (closingWindow)
            {
                if (closeHandled)
                {
                    return;
                }
                closeHandled = true;
            }
            else if (!active)
            {
                return;
            }
            active = false;
            pollTimer?.Dispose();
            pollTimer = null;
            try
            {
                // An installed update is acknowledged on any deactivate; only a window close
                // cancels a manual download, a ready install that needs no confirmation, or a
                // non-installer install.
                if (status.Phase == UpdateUiPhase.Installed)
                {
                    client.AcknowledgeInstalledUpdate();
                }
                else if (closingWindow && status.Trigger == "manual" &&
                    (status.Phase == UpdateUiPhase.Downloading ||
                     (status.Phase == UpdateUiPhase.ReadyToInstall && !status.InstallConfirmationRequired) ||
                     (status.Phase == UpdateUiPhase.Installing && status.InstallMode != UpdateInstallMode.InstallerExe)))
                {
                    client.CancelManualUpdate();
                }
            }
            catch (Exception ex)
            {
                errorSink?.Invoke("cancel manual update on close failed", ex);
            }
        }

        public void Dispose()
        {
            // Treated as a window close, so a page that is already closed does nothing more.
            Deactivate(true);
            pollTimer?.Dispose();
        }

        private void PollStatus(object state)
        {
            // Skips the tick when inactive, while an activation refresh runs, or while the
            // previous poll has not finished.
            if (!active || Volatile.Read(ref windowActivationRefreshInFlight) != 0 || Interlocked.CompareExchange(ref pollInFlight, 1, 0) != 0)
            {
                return;
            }
            // Captured before the blocking call; any refresh, commit or recovery that bumps it
            // meanwhile makes this result stale.
            var generation = Volatile.Read(ref statusRefreshGeneration);
            try
            {
                var snapshot = client.GetUpdateStatus();
                PostToUi(() =>
                {
                    // Checked on the UI context, so a result posted late, after Deactivate or a
                    // newer refresh, is dropped.
                    if (active && generation == Volatile.Read(ref statusRefreshGeneration))
                    {
                        ApplyStatus(snapshot);
                    }
                });
            }
            catch (Exception ex)
            {
                errorSink?.Invoke("update status poll failed", ex);
            }
            finally
            {
                Interlocked.Exchange(ref pollInFlight, 0);
            }
        }

        /// <summary>
        /// Reads and applies the status on the caller's thread; on failure it only reports to
        /// errorSink and keeps the current status.
        /// </summary>
        private void RefreshStatus()
        {
            try
            {
                ApplyStatus(client.GetUpdateStatus());
            }
            catch (Exception ex)
            {
                errorSink?.Invoke("initial update status failed", ex);
            }
        }

        private void ApplyStatus(UpdateStatusSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }
            // Normalized before it is stored, so ChangeLog and HasConfiguredChangeLog see the
            // trimmed text.
            snapshot.ChangeLog = NormalizeChangeLog(snapshot.ChangeLog);
            // A new target version or any install feedback clears an earlier commit failure.
            if (snapshot.TargetVersionCode != status.TargetVersionCode || HasInstallFeedback(snapshot))
            {
                manualCommitFailed = false;
            }
            // A manual transfer that was in progress and now reports Failed means the user's own
            // attempt failed, which switches the button to the failure reason.
            if (active &&
                snapshot.Phase == UpdateUiPhase.Failed &&
                snapshot.Trigger == "manual" &&
                (status.Phase == UpdateUiPhase.Downloading ||
                 status.Phase == UpdateUiPhase.ReadyToInstall ||
                 status.Phase == UpdateUiPhase.Installing))
            {
                manualFailureObserved = true;
            }
            // The snapshot replaces all local state, including edits StartManualUpdate made after
            // an accepted request.
            status = snapshot;
            // Syncs the switch from the service without sending a patch or telemetry.
            suppressPatch = true;
            try
            {
                AutomaticUpdateEnabled = snapshot.AutomaticUpdateEnabled;
            }
            finally
            {
                suppressPatch = false;
            }
            RefreshDerivedProperties();
            if (snapshot.CandidateUnread && active)
            {
                CandidateUnreadObserved?.Invoke(this, EventArgs.Empty);
                status.CandidateUnread = false;
            }
            // A ready manual TaskPackage download that needs no waiting, confirmation or fallback
            // is committed without a click; commitRequested and manualCommitFailed stop later
            // polls from committing again.
            if (snapshot.Phase == UpdateUiPhase.ReadyToInstall &&
                snapshot.InstallMode == UpdateInstallMode.TaskPackage &&
                snapshot.Trigger == "manual" &&
                !snapshot.InstallWaiting &&
                !snapshot.InstallConfirmationRequired &&
                !snapshot.FallbackManualInstallAllowed &&
                !commitRequested &&
                !manualCommitFailed)
            {
                CommitManualInstall(false);
            }
        }

        /// <summary>
        /// Routes the button by phase: an offer that cannot be installed, a recheck, a fallback
        /// install, a commit, or a fresh install request.
        /// </summary>
        private void StartManualUpdate(bool reportButtonClick)
        {
            // A new attempt clears the earlier commit failure before routing.
            manualCommitFailed = false;
            RefreshDerivedProperties();
            try
            {
                // A newer version that this install mode cannot install does nothing.
                if (status.InstallMode == UpdateInstallMode.Unknown && HasNewerCandidate)
                {
                    return;
                }
                if (status.Phase == UpdateUiPhase.Failed && !HasNewerCandidate)
                {
                    RequestManualCheck(true);
                    return;
                }
                if (status.Phase == UpdateUiPhase.Failed && status.FallbackManualInstallAllowed)
                {
                    // 使之前挂起的补偿 action 全部失效。
                    Interlocked.Increment(ref manualActionGeneration);
                    client.RequestInstallUpdate(entrySource, reportButtonClick);
                    return;
                }
                if (status.Phase == UpdateUiPhase.ReadyToInstall)
                {
                    if (status.FallbackManualInstallAllowed)
                    {
                        Interlocked.Increment(ref manualActionGeneration);
                        client.RequestInstallUpdate(entrySource, reportButtonClick);
                        return;
                    }
                    // Without a fallback, only TaskPackage can be committed; other modes do
                    // nothing.
                    if (status.InstallMode != UpdateInstallMode.TaskPackage)
                    {
                        return;
                    }
                    CommitManualInstall(reportButtonClick);
                    return;
                }
                if (status.Phase == UpdateUiPhase.Installing && status.FallbackManualInstallAllowed)
                {
                    Interlocked.Increment(ref manualActionGeneration);
                    // 安装中不把本地状态改回下载态。
                    client.RequestInstallUpdate(entrySource, reportButtonClick);
                    return;
                }
                // The remaining phases, such as Available or Failed with a newer version and no
                // fallback, start a new install.
                Interlocked.Increment(ref manualActionGeneration);
                manualFailureObserved = false;
                // Only an accepted request sets the local phase to a manual Downloading at 0%, so
                // the progress bar appears at once until the next applied snapshot.
                if (client.RequestInstallUpdate(entrySource, reportButtonClick) == UpdateCheckRequestStatus.Accepted)
                {
                    status.Phase = UpdateUiPhase.Downloading;
                    status.Trigger = "manual";
                    status.ProgressPercent = 0;
                    status.ErrorReason = string.Empty;
                    RefreshDerivedProperties();
                }
            }
            catch (Exception ex)
            {
                errorSink?.Invoke("manual update start failed", ex);
            }
        }

        private void CommitManualInstall(bool reportButtonClick)
        {
            // Set before the call, so the automatic commit in ApplyStatus cannot fire again while
            // this one is pending.
            commitRequested = true;
            // Voids an activation refresh that started before the commit.
            Interlocked.Increment(ref manualActionGeneration);
            try
            {
                if (client.CommitManualUpdate(reportButtonClick) == UpdateCheckRequestStatus.Accepted)
                {
                    CompleteManualInstallCommit();
                }
                else
                {
                    RecoverManualInstallCommit();
                }
            }
            catch (Exception ex)
            {
                RecoverManualInstallCommit();
                errorSink?.Invoke("manual update commit failed", ex);
            }
        }

        private void RecoverManualInstallCommit()
        {
            // Remembered so that a later snapshot for another version does not inherit this
            // failure.
            var targetVersionCode = status.TargetVersionCode;
            // Drops polls already in flight; marking the failure before RefreshStatus keeps that
            // synchronous apply from starting another commit.
            Interlocked.Increment(ref statusRefreshGeneration);
            manualCommitFailed = true;
            RefreshStatus();
            // 合并并发轮询回包后才释放 commit 锁，保留刚到达的本次 commit 失败反馈。
            Interlocked.Increment(ref statusRefreshGeneration);
            commitRequested = false;
            // Keeps the failure only if the version is unchanged and the fresh status shows no
            // install feedback; for example, target 12 still in ReadyToInstall and not waiting
            // keeps it, while Failed or Downloading clears it.
            manualCommitFailed = status.TargetVersionCode == targetVersionCode && !HasInstallFeedback(status);
            RefreshDerivedProperties();
        }

        private static bool HasInstallFeedback(UpdateStatusSnapshot snapshot)
        {
            // Available, Checking, and ReadyToInstall without a waiting manual install do not
            // count as a response to the commit.
            return snapshot.Phase == UpdateUiPhase.Downloading ||
                snapshot.Phase == UpdateUiPhase.Installing ||
                snapshot.Phase == UpdateUiPhase.Installed ||
                snapshot.Phase == UpdateUiPhase.Latest ||
                snapshot.Phase == UpdateUiPhase.Failed ||
                (snapshot.Phase == UpdateUiPhase.ReadyToInstall &&
                 snapshot.Trigger == "manual" &&
                 snapshot.InstallWaiting);
        }

        private void CompleteManualInstallCommit()
        {
            // Stops a poll started before the commit from reverting the page; the local status
            // then shows a waiting manual install until the next applied snapshot.
            Interlocked.Increment(ref statusRefreshGeneration);
            status.Phase = UpdateUiPhase.Installing;
            status.Trigger = "manual";
            status.InstallWaiting = true;
            RefreshDerivedProperties();
        }

        private void RequestManualCheck(bool showImmediateFailure)
        {
            // A known candidate keeps its card, so the local phase changes only when there is
            // none; an earlier Checking phase does not count as one.
            var hadCandidate = status.TargetVersionCode > 0
                && status.Phase != UpdateUiPhase.Checking;
            try
            {
                var result = client.RequestUpdateCheck();
                // If the request is accepted and there is no candidate, the page shows Checking
                // until polls report.
                if (result == UpdateCheckRequestStatus.Accepted && !hadCandidate)
                {
                    status.Phase = UpdateUiPhase.Checking;
                    status.Trigger = "manual";
                    status.ErrorReason = string.Empty;
                    RefreshDerivedProperties();
                }
                else if (result == UpdateCheckRequestStatus.Unavailable && !hadCandidate && showImmediateFailure)
                {
                    status.Phase = UpdateUiPhase.Failed;
                    status.Trigger = "manual";
                    status.ErrorReason = "service_unavailable";
                    RefreshDerivedProperties();
                }
            }
            catch (Exception ex)
            {
                // A thrown call is treated like an unavailable service: a failure state only for
                // an explicit retry without a candidate, and always reported to errorSink.
                if (!hadCandidate && showImmediateFailure)
                {
                    status.Phase = UpdateUiPhase.Failed;
                    status.Trigger = "manual";
                    status.ErrorReason = "service_unavailable";
                    RefreshDerivedProperties();
                }
                errorSink?.Invoke("manual update check failed", ex);
            }
        }

        private bool SendAutomaticUpdatePatch(bool enabled)
        {
            // Builds the update section with ordinal keys and sends only the changed key.
            var update = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "automaticUpdateEnabled", enabled }
            };
            var patch = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "update", update }
            };
            try
            {
                // LoadFrom adopts whatever the service returns; it returns false only when a call
                // throws, which makes the setter roll back.
                LoadFrom(client.ApplyPatch(patch));
                return true;
            }
            catch (Exception ex)
            {
                errorSink?.Invoke("automatic update setting failed", ex);
                return false;
            }
        }

        private bool SendExperienceImprovementPatch(bool enabled)
        {
            // Has the same shape as the auto-update patch, but under the app section.
            var app = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "experienceImprovementEnabled", enabled }
            };
            var patch = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "app", app }
            };
            try
            {
                LoadFrom(client.ApplyPatch(patch));
                return true;
            }
            catch (Exception ex)
            {
                errorSink?.Invoke("experience improvement setting failed", ex);
                return false;
            }
        }

        private void RefreshDerivedProperties()
        {
            // Every computed property depends on status or the flags, so all are raised together
            // and the command queries its enabled state again; call this after any change to them.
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

        private void PostToUi(Action action)
        {
            // Without a captured context, the action runs inline on the calling pool thread.
            if (uiContext == null)
            {
                action();
            }
            else
            {
                uiContext.Post(_ => action(), null);
            }
        }

        private bool HasNewerCandidate =>
            status.TargetVersionCode > status.CurrentVersionCode;

        private bool IsVersionCheckTimeout =>
            status.Phase == UpdateUiPhase.Failed &&
            status.ErrorReason == "version_check_timeout";

        private bool HasConfiguredChangeLog =>
            status.TargetVersionCode > 0 && !string.IsNullOrWhiteSpace(ChangeLog);

        private bool IsReadyToInstallWaiting =>
            status.Trigger == "manual" && status.InstallWaiting;

        private static string NormalizeChangeLog(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            // Turns CRLF and lone CR into LF before splitting, so every line break style gives the
            // same lines.
            var lines = value
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split('\n');
            var start = 0;
            var end = lines.Length - 1;
            // Drops leading and then trailing blank lines; for input made only of blank lines, end
            // falls below start and the result is empty.
            while (start <= end && string.IsNullOrWhiteSpace(lines[start]))
            {
                start++;
            }
            while (end >= start && string.IsNullOrWhiteSpace(lines[end]))
            {
                end--;
            }
            var normalized = new List<string>();
            var previousEmpty = false;
            for (var index = start; index <= end; index++)
            {
                // Trims each line and folds runs of blank lines into one; for example, lines ' ',
                // ' a ', '', ' ', 'b', '' become 'a', '', 'b', joined with Environment.NewLine.
                var text = lines[index].Trim();
                var empty = text.Length == 0;
                if (empty && previousEmpty)
                {
                    continue;
                }
                normalized.Add(text);
                previousEmpty = empty;
            }
            return string.Join(Environment.NewLine, normalized);
        }

        private static string FailureText(string reason)
        {
            // Three network-related reasons share one message, disk space and installer cancel
            // each have their own, and any other reason, including empty, gets the generic retry
            // text.
            if (reason == "network_error" ||
                reason == "http_status_invalid" ||
                reason == "download_failed")
            {
                return "网络连接失败，请重试";
            }
            if (reason == "disk_space_insufficient")
            {
                return "磁盘空间不足，请清理";
            }
            if (reason == "installer_launch_canceled")
            {
                return "安装已取消";
            }
            return "更新失败，请稍后重试";
        }

        private static IDictionary<string, object> ReadDict(IDictionary<string, object> source, string key)
        {
            if (source.TryGetValue(key, out var value))
            {
                // Returns null when the key is missing or its value is not a string-keyed object
                // dictionary.
                return value as IDictionary<string, object>;
            }
            return null;
        }

        private static bool ReadBool(IDictionary<string, object> source, string key, bool fallback)
        {
            // A missing key or null value gives the fallback.
            if (!source.TryGetValue(key, out var value) || value == null)
            {
                return fallback;
            }
            try
            {
                // Convert.ToBoolean accepts booleans, numbers (non-zero is true) and the strings
                // true or false in any case; anything it rejects gives the fallback.
                return Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return fallback;
            }
        }
    }
}
