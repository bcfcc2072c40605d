/*
 * Connects a settings window's account entry to a web login page, an account SDK runtime, a native
 * network client and an optional persistent credential store, and mirrors the outcome into the
 * shared AccountEntryState. Setup is lazy. The first render, or WaitForStartupAsync, starts a
 * warmup that runs InitializeAsync once. CreateRuntimeAsync then runs just before the page's first
 * navigation to restore any saved session. User actions go through Run, which allows one operation
 * at a time. Flags such as closing, unavailable, invalidated, credentialRecovery and
 * State.CleanupPending are checked again after each await, because the window can close or another
 * window can change the shared session in between. Closing the window is cancelled and replaced by
 * an asynchronous drain of page, runtime, network and store, after which the window closes for
 * real.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MellaRix.Settings.UI.Views.Account;
using MellaRix.Settings.ViewModels.Account;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.Shell;
using MellaRix.Settings.App.Ipc;
using MellaRix.Settings.App.Logging;

namespace MellaRix.Settings.App.Account
{
    /// <summary>
    /// Uses no locks. Its fields are read and written across awaits, which resume on the WPF
    /// dispatcher's synchronization context when they start on the UI thread, as every event
    /// handler here does.
    /// </summary>
    internal sealed class SettingsAccountController
    {
        private readonly Window owner;
        private readonly Func<Task<SettingsAccountOptions>> loadOptions;
        private readonly AccountEventReporter events;
        /// <summary>
        /// Attached to the owner window through AccountEntryView.SetState, so every entry view
        /// inside the window reads its login, busy, status and retry label from this one instance.
        /// </summary>
        internal AccountEntryState State { get; } = new AccountEntryState();
        /// <summary>
        /// Cancelled as soon as a real shutdown begins. It is linked into the page metadata
        /// device-id request and the context reporter's device-id wait, so those waits end instead
        /// of holding the close drain open.
        /// </summary>
        private readonly CancellationTokenSource accountLifetime = new CancellationTokenSource();
        /// <summary>
        /// Starts as an in-memory store. InitializeAsync replaces it with the persistent store when
        /// a store module is configured, and a login retry resets it. The instance passed to SDK
        /// preparation and runtime creation is whatever this field holds at that moment.
        /// </summary>
        private AccountSdkNativeClient.IStore store = new AccountVolatileStore();
        private AccountPersistentStore persistent;
        /// <summary>
        /// Last snapshot read from the persistent store. Later code compares its Revision,
        /// Generation and UserId against fresh snapshots to notice changes made elsewhere, such as
        /// by another settings window sharing the store.
        /// </summary>
        private AccountPersistentStore.Snapshot saved;
        /// <summary>
        /// True only while RetireStoredAsync is running. If that method throws partway, the flag
        /// stays set, and the next LogoutAsync goes straight to retiring storage and clearing
        /// cookies instead of logging out remotely again.
        /// </summary>
        private bool localCleanup;
        /// <summary>
        /// Built once per dictionary-clearing logout and kept across retries. A later LogoutAsync
        /// call resumes the same operation instead of preparing a new cleanup in the store.
        /// </summary>
        private AccountCleanupOperation dictionaryCleanup;
        private bool dictionaryCleanupRequested;
        /// <summary>
        /// Set once the remote logout and cleanup confirmation have run but cookie cleanup may
        /// still be outstanding. A retry then only clears storage and logs out of the runtime
        /// again.
        /// </summary>
        private bool dictionaryCredentialCleanupPending;
        /// <summary>
        /// Records whether the runtime logout call returned. LogoutAsync's failure handler uses it
        /// to report "true" when the logout itself went through but a later step threw.
        /// </summary>
        private bool logoutTrackingSucceeded;
        private string dictionaryCleanupId;
        private AccountSessionMonitor sessionMonitor;
        /// <summary>
        /// Completed by CompleteStartup. WaitForStartupCoreAsync races it against a one-second
        /// timer, so callers never wait on it alone.
        /// </summary>
        private readonly TaskCompletionSource<bool> startupReady = new TaskCompletionSource<bool>();
        /// <summary>
        /// Read by the session monitor's readiness predicate. It becomes true only after
        /// CreateRuntimeAsync has finished any restore, and StopSessionMonitoring resets it.
        /// </summary>
        private bool accountRuntimeReady;
        private bool refreshingSession;
        private SettingsAccountOptions options;
        private AccountPageSession page;
        private AccountNativeNetworkClient network;
        private AccountContextReporter contextReporter;
        private AccountSdkPageRuntime runtime;
        /// <summary>
        /// Started without awaiting in InitializeAsync and handed to runtime creation. If the page
        /// never navigates, ClosePreparedRuntimeAsync awaits it and closes the unused runtime.
        /// </summary>
        private Task<AccountSdkPageRuntime> sdkPreparation;
        private Task initialization;
        private Task warmup;
        private Task startupWait;
        /// <summary>
        /// Set when the owner window starts closing. It is also set, with no drain, when the window
        /// closes before initialization ever started. A failed drain resets it so the user can
        /// close again.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Set once the drain begins and never reset here, so after a failed close the login
        /// request and open paths stay blocked.
        /// </summary>
        private bool shutdownStarted;
        private bool allowClose;
        /// <summary>
        /// Marks the account feature as unusable in this window. Together with retryInitialization
        /// or retryLoginUserId, it decides whether a later login click may attempt a retry.
        /// </summary>
        private bool unavailable;
        private bool retryInitialization;
        /// <summary>
        /// Set by the runtime callback passed to AccountSdkPageRuntime.CreateAsync. Once true,
        /// nothing here re-creates the SDK. Retries are refused and credential recovery asks the
        /// host to restart instead.
        /// </summary>
        private bool sdkLifetimeStarted;
        /// <summary>
        /// The store reported a local logout, meaning the credentials are gone but local data was
        /// kept. The next login must either re-create the store through a recovery login or request
        /// a process restart.
        /// </summary>
        private bool credentialRecovery;
        /// <summary>
        /// Raised when recovery needs a fresh SDK lifetime. If the handler throws,
        /// RecoveryRestartCancelled is raised and the exception goes on to RunAsync.
        /// </summary>
        internal Action RecoveryRestartRequested;
        internal Action RecoveryRestartCancelled;
        /// <summary>
        /// Returns a completed task before any warmup has started, so awaiting it during close or a
        /// retry never sees null.
        /// </summary>
        internal Task Warmup => warmup ?? Task.CompletedTask;
        internal bool IsClosing => closing || shutdownStarted;
        internal AccountPageSession Page => page;
        /// <summary>
        /// The task started by Run or by a passive logout. The close drain awaits it before tearing
        /// down the runtime.
        /// </summary>
        internal Task PendingOperation => operation;
        /// <summary>
        /// User id of a login whose commit failed with a storage error. When set, a retry does not
        /// rebuild everything. It re-checks the store against the page's current cookies and adopts
        /// the stored snapshot.
        /// </summary>
        private string retryLoginUserId;
        private Task<bool> retryPreparation;
        internal event Action<string> Diagnostic;
        /// <summary>
        /// Writes to the settings log first, then raises Diagnostic. Subscriber exceptions are
        /// swallowed so a diagnostics listener cannot abort an account flow halfway.
        /// </summary>
        private void Report(string value)
        {
            SettingsLog.Info("account " + value);
            try { Diagnostic?.Invoke(value); } catch (Exception) { }
        }
        /// <summary>
        /// Starts completed so the first Run call passes its IsCompleted check.
        /// </summary>
        private Task operation = Task.CompletedTask;
        /// <summary>
        /// Set when the session this window shows was revoked or replaced from outside.
        /// FinalizePageAsync and retry preparation then refuse to publish or commit.
        /// </summary>
        private bool invalidated;
        /// <summary>
        /// Set by OnPassiveLogout and cleared only when ClearExpiredCookiesAsync succeeds. While
        /// set, LogoutAsync clears expired cookies instead of calling the remote logout.
        /// </summary>
        private bool passiveCleanup;
        /// <summary>
        /// Set when verification found the identity or cookies inconsistent. While set, LogoutAsync
        /// only reruns CleanupCredentialsAsync.
        /// </summary>
        private bool credentialCleanup;
        /// <summary>
        /// Source of the current login attempt. It is used for the network-error event and to
        /// decide whether a successful login also enables the current device for transfer.
        /// </summary>
        private string loginSource = "setting";
        /// <summary>
        /// Guards against stale results. ClearProjection, FinalizePageAsync and LogoutAsync
        /// increment it, and async work compares the value it captured. For example,
        /// FinalizePageAsync captures 5, a passive logout's ClearProjection makes it 6, and the
        /// check after RefreshAsync returns without publishing.
        /// </summary>
        private long projectionRevision;
        /// <summary>
        /// User id last published. Account management compares it with the refreshed identity and
        /// rejects a different user.
        /// </summary>
        private string currentUserId;
        /// <summary>
        /// Whether the page currently presented is account management rather than login. It changes
        /// how verification results and failures are reported.
        /// </summary>
        private bool managing;
        /// <summary>
        /// Entry view that raised the last login, manage or logout request. Focus returns to it
        /// after the operation, if the window is still visible.
        /// </summary>
        private AccountEntryView lastEntry;
        /// <summary>
        /// Handlers are added on the owner with AddHandler, so routed events bubbling from any
        /// AccountEntryView inside the window arrive here. Each handler marks its event handled.
        /// </summary>
        internal SettingsAccountController(
            Window owner,
            Func<Task<SettingsAccountOptions>> loadOptions,
            Action<string, string> reportEvent = null)
        {
            this.owner = owner;
            this.loadOptions = loadOptions;
            events = new AccountEventReporter(reportEvent);
            AccountEntryView.SetState(owner, State);
            owner.AddHandler(
                AccountEntryView.LoginRequestedEvent,
                (RoutedEventHandler)OnLogin);
            owner.AddHandler(
                AccountEntryView.ManageRequestedEvent,
                (RoutedEventHandler)OnManage);
            owner.AddHandler(
                AccountEntryView.SyncRequestedEvent,
                (RoutedEventHandler)OnSync);
            owner.AddHandler(
                AccountEntryView.LogoutRequestedEvent,
                (RoutedEventHandler)OnLogout);
            owner.AddHandler(
                AccountEntryView.MenuOpenedEvent,
                (RoutedEventHandler)OnMenuOpened);
            owner.Closing += OnOwnerClosing;
            owner.ContentRendered += OnOwnerRendered;
            owner.Activated += OnOwnerActivated;
            State.PropertyChanged += OnAccountStateChanged;
        }
        /// <summary>
        /// Unsubscribes first so warmup starts only on the first render. The null check covers a
        /// warmup already started by WaitForStartupAsync.
        /// </summary>
        private void OnOwnerRendered(object sender, EventArgs e)
        {
            owner.ContentRendered -= OnOwnerRendered;
            if (warmup == null)
            {
                warmup = WarmupAsync();
            }
        }
        /// <summary>
        /// Returning to the window asks the monitor to re-read the shared session, so a logout or
        /// login in another window is noticed.
        /// </summary>
        private void OnOwnerActivated(object sender, EventArgs e)
        {
            sessionMonitor?.RequestRefresh();
        }
        /// <summary>
        /// The monitor's predicate refuses to refresh while State.IsBusy is true, so a deferred
        /// refresh is resumed as soon as busy clears.
        /// </summary>
        private void OnAccountStateChanged(
            object sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsBusy" && !State.IsBusy)
            {
                sessionMonitor?.ResumeIfPending();
            }
        }
        /// <summary>
        /// Clears the field before disposing, so later calls see no monitor. It returns the
        /// monitor's in-flight refresh, which the close drain awaits.
        /// </summary>
        private Task StopSessionMonitoring()
        {
            AccountSessionMonitor current = sessionMonitor;
            sessionMonitor = null;
            accountRuntimeReady = false;
            current?.Dispose();
            return current?.PendingRefresh ?? Task.CompletedTask;
        }
        /// <summary>
        /// Throws if called off the UI thread. The task is cached, so repeated calls share one wait
        /// and one IsRestoring period.
        /// </summary>
        internal Task WaitForStartupAsync()
        {
            owner.Dispatcher.VerifyAccess();
            return startupWait ?? (startupWait = WaitForStartupCoreAsync());
        }
        /// <summary>
        /// Marks the state as restoring and starts warmup if nothing else has. It returns when
        /// startup completes or after 1000 ms, whichever is first. The timer does not cancel the
        /// warmup.
        /// </summary>
        private async Task WaitForStartupCoreAsync()
        {
            Task timer = Task.Delay(1000);
            State.IsRestoring = true;
            if (warmup == null)
            {
                warmup = WarmupAsync();
            }
            await Task.WhenAny(startupReady.Task, timer);
        }
        /// <summary>
        /// Called from several paths, such as early returns, successful restore and finally blocks.
        /// TrySetResult makes repeat calls harmless.
        /// </summary>
        private void CompleteStartup()
        {
            State.IsRestoring = false;
            startupReady.TrySetResult(true);
        }
        /// <summary>
        /// Task.Yield lets the calling event handler return before any initialization work runs.
        /// Failures are logged and turned into a status message, never rethrown. The finally block
        /// releases any startup waiter either way.
        /// </summary>
        private async Task WarmupAsync()
        {
            await Task.Yield();
            try
            {
                if (closing || shutdownStarted)
                {
                    return;
                }
                // Shares a single InitializeAsync task with OpenCoreAsync, so a login click during
                // warmup awaits the same initialization.
                initialization = initialization ?? InitializeAsync();
                await initialization;
                if (!closing && page != null)
                {
                    // Preloads the page only after initialization succeeded and the window is not
                    // closing, so the first click shows content sooner.
                    await page.PreloadAsync();
                }
            }
            catch (Exception ex)
            {
                AccountPageException account = ex as AccountPageException;
                // The && binds tighter than ||, so a failed persistent store or either storage
                // error code selects the storage-specific status message.
                if (persistent != null && persistent.Failed ||
                    account?.Code == "STORAGE_UNAVAILABLE" ||
                    account?.Code == "STORAGE_CONFLICT")
                {
                    State.Status = "账号存储暂不可用，请关闭其他设置窗口后重新打开";
                }
                Report("preload_failed code=" + (account?.Code ?? ex.GetType().Name));
            }
            finally
            {
                CompleteStartup();
            }
        }
        private void OnLogin(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            lastEntry = e.OriginalSource as AccountEntryView;
            RequestLogin("setting");
        }
        /// <summary>
        /// Ignored once shutdown began, or when already logged in with nothing to clean up. When
        /// cleanup is pending outside credential recovery, a login click retries the logout or
        /// cleanup instead of opening the page.
        /// </summary>
        internal void RequestLogin(string source = "setting")
        {
            if (shutdownStarted || (State.IsLoggedIn && !State.CleanupPending))
            {
                return;
            }
            // Taken at the click, so login timing reported through BeginLogin includes any wait
            // before the page appears.
            long clickTimestamp = Stopwatch.GetTimestamp();
            Run(() => State.CleanupPending && !credentialRecovery
                ? LogoutAsync()
                : OpenAsync(false, source, clickTimestamp));
        }
        /// <summary>
        /// async void runs as a routed event handler, so every exception from the token check is
        /// caught here. The check runs only when the runtime exists, the user is logged in and
        /// nothing else is busy.
        /// </summary>
        private async void OnMenuOpened(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (runtime == null || closing || shutdownStarted ||
                State.IsBusy || !State.IsLoggedIn)
            {
                return;
            }
            try
            {
                events.HeadClick();
                await runtime.CheckTokenAsync();
            }
            catch
            {
                SettingsLog.Warn("account menu token check unavailable");
            }
        }
        /// <summary>
        /// Passes no source or timestamp. OpenAsync still refuses management when the user is not
        /// logged in.
        /// </summary>
        private void OnManage(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            lastEntry = e.OriginalSource as AccountEntryView;
            Run(() => OpenAsync(true));
        }
        /// <summary>
        /// Shows a modal sync dialog. The temporary PropertyChanged handler closes it if the user
        /// gets logged out while it is open. The finally block removes that handler even if
        /// ShowDialog throws.
        /// </summary>
        private void OnSync(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (closing || shutdownStarted || State.IsBusy || !State.IsLoggedIn)
            {
                return;
            }
            SettingsShellViewModel shell = owner.DataContext as SettingsShellViewModel;
            AccountSyncDialog dialog = new AccountSyncDialog(
                owner,
                new DictionarySyncViewModel(
                    new SettingsRpcClient(),
                    error => SettingsLog.AccountFailure(SettingsLog.AccountStage.SyncPreference, error),
                    shell?.SuperTransfer.TrackSink),
                shell?.SuperTransfer,
                () => shell?.ShowTab(SettingsTab.SuperTransfer, "account_head", false));
            System.ComponentModel.PropertyChangedEventHandler changed =
                delegate
                {
                    if (!State.IsLoggedIn) dialog.Close();
                };
            State.PropertyChanged += changed;
            try { dialog.ShowDialog(); }
            finally { State.PropertyChanged -= changed; }
        }
        /// <summary>
        /// The dialog offers dictionary clearing only when a persistent store holds an active
        /// session with no cleanup already in progress. The checkbox choice is reported even when
        /// the user cancels.
        /// </summary>
        private void OnLogout(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            lastEntry = e.OriginalSource as AccountEntryView;
            if (State.IsBusy || closing || !State.IsLoggedIn) return;
            AccountLogoutDialog dialog = new AccountLogoutDialog(
                owner,
                persistent != null && saved != null && saved.Active &&
                string.IsNullOrEmpty(saved.CleanupId));
            events.BeginLogout();
            bool confirmed = dialog.ShowDialog() == true;
            events.DeleteChoice(dialog.ClearDictionary.IsChecked == true);
            if (!confirmed)
            {
                events.LogoutResult("cancel");
                return;
            }
            // Read by LogoutAsync. It stays set across failed attempts until that dictionary
            // cleanup path finishes.
            dictionaryCleanupRequested = dialog.ClearDictionary.IsChecked == true;
            logoutTrackingSucceeded = false;
            Run(LogoutAsync);
        }
        /// <summary>
        /// Single-flight gate. A request is dropped silently while closing, while busy, or while
        /// the previous operation has not completed, so rapid clicks start at most one operation.
        /// </summary>
        private void Run(Func<Task> action)
        {
            if (closing || State.IsBusy || !operation.IsCompleted) return;
            operation = RunAsync(action);
        }
        /// <summary>
        /// Tags the login as "crosscopy" when the SuperTransfer tab is showing. FinalizePageAsync
        /// then enables the current device after a committed login.
        /// </summary>
        internal void RequestRecoveryLogin()
        {
            long clickTimestamp = Stopwatch.GetTimestamp();
            Run(() => OpenAsync(
                false,
                (owner.DataContext as SettingsShellViewModel)?.CurrentTab ==
                    SettingsTab.SuperTransfer ? "crosscopy" : "setting",
                clickTimestamp));
        }
        /// <summary>
        /// Turns a snapshot's storage-unavailable flag into an AccountPageException with code
        /// STORAGE_UNAVAILABLE, after logging the stored error.
        /// </summary>
        private void CheckStorage(AccountPersistentStore.Snapshot snapshot)
        {
            if (snapshot.StorageUnavailable)
            {
                SettingsLog.Account(
                    SettingsLog.AccountStage.Storage,
                    SettingsLog.AccountResult.Failed,
                    snapshot.StorageError);
                throw new AccountPageException(
                    "STORAGE_UNAVAILABLE",
                    "Account storage unavailable");
            }
        }
        /// <summary>
        /// IsBusy is set before the yield, so a second click handled before the action starts is
        /// rejected by Run. Exceptions become a status message instead of propagating. The finally
        /// block clears busy and returns focus to the entry that started the action.
        /// </summary>
        private async Task RunAsync(Func<Task> action)
        {
            State.IsBusy = true;
            await Task.Yield();
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                SettingsLog.Warn("account operation failed type=" + ex.GetType().Name);
                // An unavailable runtime takes priority in the message, then a pending cleanup,
                // then the generic retry text.
                State.Status = unavailable ? "账号暂不可用，请更新版本后重试" :
                    State.CleanupPending ? "退出未完成，请重试" : "操作未完成，请重试";
            }
            finally
            {
                State.IsBusy = false;
                if (!closing && owner.IsVisible) lastEntry?.FocusEntry();
            }
        }
        /// <summary>
        /// Works in three phases. It first leaves credential recovery, then prepares a retry when
        /// the runtime is unavailable, then opens the page while tracking the login start and
        /// result. Management opens skip recovery, retries and tracking.
        /// </summary>
        internal async Task OpenAsync(
            bool management,
            string source = "setting",
            long? clickTimestamp = null)
        {
            long startedAt = clickTimestamp ?? Stopwatch.GetTimestamp();
            // With the SDK already started in this process, recovery needs a restart, so it is
            // delegated to the host. Otherwise the store prepares a recovery login and is
            // disposed. Cached initialization state is cleared so OpenCoreAsync runs
            // InitializeAsync from scratch.
            if (!management && credentialRecovery && !closing && !shutdownStarted)
            {
                if (sdkLifetimeStarted)
                {
                    try
                    {
                        RecoveryRestartRequested?.Invoke();
                    }
                    catch
                    {
                        RecoveryRestartCancelled?.Invoke();
                        throw;
                    }
                    return;
                }
                AccountPersistentStore.Snapshot snapshot =
                    await persistent.SnapshotAsync();
                if (snapshot.StorageUnavailable)
                {
                    SettingsLog.Account(
                        SettingsLog.AccountStage.Storage,
                        SettingsLog.AccountResult.Failed,
                        snapshot.StorageError);
                    // A storage failure here ends the attempt quietly. credentialRecovery stays
                    // set, so the next click tries again.
                    return;
                }
                if (snapshot.RecoveryPending)
                {
                    await persistent.PrepareRecoveryLoginAsync(
                        snapshot.RecoveryId);
                }
                persistent.Dispose();
                persistent = null;
                saved = null;
                initialization = null;
                warmup = null;
                unavailable = false;
                retryInitialization = false;
                credentialRecovery = false;
                invalidated = false;
            }
            // A retry is attempted only for a login, with the runtime unavailable, nothing
            // closing, no cleanup pending, no outside invalidation, and something recorded to
            // retry: either a failed initialization or a failed commit.
            if (!management && unavailable && !closing && !shutdownStarted &&
                !State.CleanupPending && !invalidated &&
                (retryInitialization || retryLoginUserId != null))
            {
                // A retry already in progress makes this click return without starting a second
                // one.
                if (retryPreparation != null && !retryPreparation.IsCompleted)
                {
                    return;
                }
                retryPreparation = PrepareLoginRetryAsync();
                if (!await retryPreparation)
                {
                    return;
                }
            }
            // In these cases OpenCoreAsync only shows a blocked status or activates the existing
            // page, so no login start or result is tracked.
            if (closing || shutdownStarted || unavailable ||
                State.CleanupPending ||
                (page != null && page.IsPresented) ||
                (management && !State.IsLoggedIn))
            {
                await OpenCoreAsync(management);
                return;
            }
            if (!management)
            {
                loginSource = source;
                events.BeginLogin(source, startedAt);
            }
            try
            {
                await OpenCoreAsync(management);
                // A page that is shown but not ready has displayed its error state, so the login
                // is reported as failed.
                if (!management && page != null && page.IsPresented &&
                    !page.IsReady)
                {
                    events.LoginResult("false");
                    return;
                }
                // If the page is no longer presented when opening finishes, the login is reported
                // as cancelled.
                if (!management && (page == null || !page.IsPresented))
                {
                    events.LoginResult("cancel");
                }
            }
            catch
            {
                if (!management)
                {
                    events.LoginResult("false");
                }
                throw;
            }
        }
        /// <summary>
        /// Logs the numeric reason and returns false, so callers can return it directly. The
        /// reasons used below are: 1 closing, 2 invalidated or cleanup pending, 3 cleanup in store,
        /// 4 identity or cookie mismatch, 5 revision changed, 6 SDK started or prepared runtime not
        /// closed, 7 network not closed.
        /// </summary>
        private static bool RetryBlocked(int reason)
        {
            SettingsLog.Account(
                SettingsLog.AccountStage.LoginRetry,
                SettingsLog.AccountResult.Blocked,
                reason);
            return false;
        }
        /// <summary>
        /// Called only from OpenAsync. A true result lets the normal open continue. Any exception
        /// counts as "not ready", is logged, and leaves the unavailable state in place for another
        /// attempt.
        /// </summary>
        private async Task<bool> PrepareLoginRetryAsync()
        {
            await Task.Yield();
            try
            {
                await Warmup;
                if (closing || shutdownStarted || invalidated ||
                    State.CleanupPending)
                    return RetryBlocked(closing || shutdownStarted ? 1 : 2);
                // After a failed commit, the stored session is accepted only if it belongs to the
                // same user with exactly the page's current cookies. If there is no active
                // session, the store's revision must still match. That snapshot then becomes saved
                // and the retry marker is cleared.
                if (retryLoginUserId != null)
                {
                    await page.Closed;
                    AccountPersistentStore.Snapshot snapshot =
                        await persistent.SnapshotAsync();
                    CheckStorage(snapshot);
                    if (!string.IsNullOrEmpty(snapshot.CleanupId))
                        return RetryBlocked(3);
                    if (snapshot.Active)
                    {
                        var cookies = await page.Cookies.ExportSessionAsync(
                            CookieUrl);
                        if (snapshot.UserId != retryLoginUserId ||
                            !SameCookies(snapshot.Cookies, cookies))
                            return RetryBlocked(4);
                    }
                    else if (snapshot.Revision != saved.Revision)
                    {
                        return RetryBlocked(5);
                    }
                    if (closing || shutdownStarted || invalidated)
                        return RetryBlocked(closing || shutdownStarted ? 1 : 2);
                    saved = snapshot;
                    retryLoginUserId = null;
                }
                else
                {
                    if (sdkLifetimeStarted)
                        return RetryBlocked(6);
                    if (page != null)
                    {
                        try { await page.CloseAsync(); } catch { }
                    }
                    if (!await ClosePreparedRuntimeAsync())
                        return RetryBlocked(6);
                    if (network != null && !await network.CloseAsync())
                        return RetryBlocked(7);
                    // Waits for queued tracking writes before disposing the persistent store those
                    // writes may depend on.
                    await events.PendingWrites;
                    if (closing || shutdownStarted)
                        return RetryBlocked(1);
                    page?.DisposePage();
                    persistent?.Dispose();
                    page = null;
                    network = null;
                    persistent = null;
                    saved = null;
                    options = null;
                    sdkPreparation = null;
                    store = new AccountVolatileStore();
                    initialization = null;
                    warmup = null;
                    retryInitialization = false;
                }
                unavailable = false;
                State.Status = string.Empty;
                SettingsLog.Account(
                    SettingsLog.AccountStage.LoginRetry,
                    SettingsLog.AccountResult.Success);
                Report("login_retry_prepared=1");
                return true;
            }
            catch (Exception ex)
            {
                SettingsLog.AccountFailure(
                    SettingsLog.AccountStage.LoginRetry,
                    ex);
                Report("login_retry_pending=1");
                return false;
            }
        }
        /// <summary>
        /// Assumes InitializeAsync left page and options set. Early returns cover closing, an
        /// unavailable runtime, pending cleanup, an already presented page and management while
        /// logged out.
        /// </summary>
        private async Task OpenCoreAsync(bool management)
        {
            if (closing || shutdownStarted || unavailable || State.CleanupPending)
            {
                if (unavailable)
                {
                    SettingsLog.Account(
                        SettingsLog.AccountStage.Open,
                        SettingsLog.AccountResult.Blocked,
                        sdkLifetimeStarted ? 1 : 0);
                    State.Status = "账号暂不可用，请重新打开设置或更新版本";
                }
                return;
            }
            if (page != null && page.IsPresented)
            {
                page.Window.Activate();
                return;
            }
            if (management && !State.IsLoggedIn) return;
            // Opening clears invalidated, so a later FinalizePageAsync is allowed to commit again.
            invalidated = false;
            managing = management;
            State.Status = string.Empty;
            if (initialization == null)
            {
                initialization = InitializeAsync();
            }
            await initialization;
            // Initialization can end in credential recovery or an unavailable state without
            // throwing. In either case no page is presented.
            if (credentialRecovery || unavailable) return;
            if (closing) return;
            if (persistent != null)
            {
                saved = await persistent.SnapshotAsync();
                CheckStorage(saved);
                // A dictionary cleanup that has not reached the isolated phase blocks any new
                // login until it finishes. The user gets a retry label instead.
                if (!string.IsNullOrEmpty(saved.CleanupId) &&
                    saved.CleanupPhase != "isolated")
                {
                    State.CleanupPending = true;
                    State.RetryLabel = "重试清理";
                    State.Status = "本地词库清理尚未完成，请稍后重试";
                    return;
                }
            }
            if (runtime != null)
            {
                await runtime.ValidateForPageAsync();
            }
            // The page kind is set before reopening or presenting, so the same page window serves
            // both the login and management addresses.
            page.Window.SetPageKind(management);
            if (page.IsClosing)
            {
                await page.ReopenAsync(management
                    ? options.ManagementUrl : options.LoginUrl);
            }
            else
            {
                await page.PresentAsync(management
                    ? options.ManagementUrl : options.LoginUrl);
            }
        }
        /// <summary>
        /// Builds every account component in order: options, optional persistent store, network
        /// client, page session with its callbacks, and a background SDK preparation. Any failure
        /// marks the feature unavailable, records whether re-initialization is allowed, and
        /// rethrows.
        /// </summary>
        private async Task InitializeAsync()
        {
            SettingsLog.AccountStage stage =
                SettingsLog.AccountStage.Initialize;
            SettingsLog.Account(stage, SettingsLog.AccountResult.Begin);
            AccountBdmsSigner signer;
            try
            {
                // Stops a monitor left by an earlier initialization, so a recovery or retry never
                // runs two monitors.
                await StopSessionMonitoring();
                options = await loadOptions();
                if (options.RequirePrivateRuntime)
                {
                    PrivateWebViewRuntime.Validate(options.RuntimeDirectory);
                }
                SettingsLog.BindAccountLogger(options.NetworkModule);
                if (options.StoreModule != IntPtr.Zero)
                {
                    persistent = await AccountPersistentStore.CreateAsync(
                        options.StoreModule,
                        options.StoreDirectory);
                    saved = await persistent.SnapshotAsync();
                    CheckStorage(saved);
                    // A local logout puts the controller into credential recovery. If a recovery
                    // is still pending, initialization ends here with no page, and the next login
                    // runs the recovery path in OpenAsync.
                    if (saved.LocalLogout)
                    {
                        credentialRecovery = true;
                        ClearProjection();
                        State.Status = "登录信息已失效，本地词库已保留，请重新登录";
                        CompleteStartup();
                        if (saved.RecoveryPending)
                        {
                            return;
                        }
                        credentialRecovery = false;
                    }
                    await events.InitializeAsync(persistent.TrackingAsync);
                    UpdateTrackingIdentity(saved.Active ? saved.UserId : null);
                    events.ObserveLogin(saved.Active);
                    // An unconfirmed cleanup still in the prepared phase at startup is cancelled,
                    // so the stored session stays usable.
                    if (saved.CleanupPhase == "prepared")
                    {
                        saved = await persistent.CancelCleanupAsync(saved.CleanupId);
                        Report("unconfirmed_dictionary_cleanup_cancelled=1");
                    }
                    // When nothing is active, leftover stored state is cleared before the store
                    // becomes the SDK's store.
                    if (!saved.Active)
                    {
                        await persistent.ClearAsync();
                    }
                    store = persistent;
                }
                // With nothing to restore, startup waiters are released now. Otherwise
                // CreateRuntimeAsync releases them after the restore.
                if (persistent == null || !saved.Active)
                {
                    CompleteStartup();
                }
                if (closing) return;
                network = await AccountNativeNetworkClient.CreateAsync(
                    options.NetworkModule);
                if (closing) return;
                page = new AccountPageSession(
                    owner,
                    options.Policy,
                    options.Metadata(null),
                    options.LoginUrl,
                    options.ProfileDirectory,
                    network,
                    options.OpenBrowser,
                    options.RuntimeDirectory,
                    options.RequirePrivateRuntime,
                    options.StaticCacheDirectory);
                // Keeps the page alive after it closes, which is why OpenCoreAsync can reopen it
                // instead of creating a new one.
                page.RetainAfterClose = true;
                SettingsAccountOptions pageOptions = options;
                // Captures the options instance so a later retry replacing options cannot change
                // this page's metadata. The device-id wait ends when either the page's token or
                // the account lifetime is cancelled.
                page.MetadataAsync = async cancellation =>
                {
                    using (var linked = CancellationTokenSource.CreateLinkedTokenSource(
                        cancellation,
                        accountLifetime.Token))
                    {
                        string deviceId =
                            await pageOptions.GetWebDeviceIdAsync(linked.Token);
                        return pageOptions.Metadata(deviceId);
                    }
                };
                // A page process failure after the SDK has started is ignored here, because
                // re-initialization would no longer be possible.
                page.InitializationFailed += delegate(Exception error)
                {
                    if (closing || shutdownStarted || sdkLifetimeStarted)
                    {
                        return;
                    }
                    unavailable = true;
                    retryInitialization = true;
                    SettingsLog.AccountFailure(
                        SettingsLog.AccountStage.PageProcess,
                        error);
                };
                // The runtime is created lazily, right before the page's first navigation, not
                // during warmup.
                page.BeforeFirstNavigationAsync = CreateRuntimeAsync;
                signer = new AccountBdmsSigner(options.NetworkModule);
                page.SignAsync = signer.SignAsync;
                page.Diagnostic += Report;
                // Captured so events from a page that a retry has since replaced are ignored.
                AccountPageSession accountPage = page;
                page.PageStateDisplayed += delegate(bool ready)
                {
                    if (closing || shutdownStarted || !ReferenceEquals(page, accountPage))
                    {
                        return;
                    }
                    if (ready)
                    {
                        if (!managing)
                            events.LoginPageShown();
                    }
                    else
                    {
                        events.NetworkErrorShown(
                            managing,
                            managing ? "setting" : loginSource);
                    }
                };
                page.FinalizePageAsync = FinalizePageAsync;
                // A page that fails to close leaves this window's account feature unavailable
                // until settings is reopened.
                page.CloseFailed += delegate(Exception error)
                {
                    events.LoginResult("false");
                    unavailable = true;
                    ClearProjection();
                    State.Status = "账号页面未能正常关闭，请重新打开设置";
                    SettingsLog.AccountFailure(
                        SettingsLog.AccountStage.Close,
                        error);
                    SettingsLog.Warn("account page close failed type=" +
                        error.GetType().Name);
                };
                page.BridgeFailed += delegate(string method, string code)
                {
                    Report("page_request_failed code=" + code);
                };
                // Preparation starts now and is awaited inside AccountSdkPageRuntime.CreateAsync.
                // It receives the store chosen above, which is the persistent store when one
                // exists.
                sdkPreparation = AccountSdkPageRuntime.PrepareAsync(
                    options.BridgeModule,
                    store,
                    options.ProviderUrl);
                SettingsLog.Account(
                    stage,
                    SettingsLog.AccountResult.Success);
            }
            catch (Exception ex)
            {
                SettingsLog.AccountFailure(stage, ex);
                unavailable = true;
                retryInitialization = !sdkLifetimeStarted;
                throw;
            }
        }
        /// <summary>
        /// Runs once per page, before its first navigation. It restores saved cookies, creates the
        /// runtime, wires its events, starts the context reporter and session monitor, and restores
        /// the saved session. Any failure makes the feature unavailable and clears the shown
        /// account.
        /// </summary>
        private async Task CreateRuntimeAsync()
        {
            SettingsLog.AccountStage stage =
                SettingsLog.AccountStage.SdkInitialize;
            SettingsLog.Account(stage, SettingsLog.AccountResult.Begin);
            try
            {
                // Cookies are restored before the runtime is created, so the runtime sees the
                // stored session.
                if (persistent != null && saved.Active)
                {
                    await page.Cookies.RestoreSessionAsync(
                        CookieUrl,
                        saved.Cookies);
                }
                runtime = await AccountSdkPageRuntime.CreateAsync(
                    options.BridgeModule,
                    store,
                    page.Cookies,
                    network,
                    options.Aid,
                    options.AccountHost,
                    options.Version,
                    options.Channel,
                    new System.Collections.Generic.Dictionary<string, string>
                    {
                        {"ime.service.example", string.Empty},
                        {"speech.service.example", string.Empty},
                        {"frontier-ime.service.example", string.Empty}
                    },
                    options.ProviderUrl,
                    delegate { sdkLifetimeStarted = true; },
                    sdkPreparation);
                // Verification after login relies on the after-response hook, so a runtime without
                // it counts as unavailable.
                if (!runtime.SupportsAfterResponse)
                {
                    throw new AccountPageException(
                        "UNAVAILABLE",
                        "Account response handler unavailable");
                }
                page.AuthorizeAsync = runtime.AuthorizeAsync;
                page.AfterResponseAsync = runtime.AfterResponseAsync;
                runtime.LoggedOut += OnPassiveLogout;
                runtime.LogoutValidationPending += delegate
                {
                    State.Status = "账号状态待核验，请重新打开账号页重试";
                };
                // Clears the status only if it still shows the pending-validation message, so a
                // newer status is not erased.
                runtime.LogoutValidationSucceeded += delegate
                {
                    if (State.Status == "账号状态待核验，请重新打开账号页重试")
                    {
                        State.Status = string.Empty;
                    }
                };
                runtime.Diagnostic += Report;
                // Created only with a persistent store, because it reads the store's snapshots for
                // its reports.
                if (persistent != null)
                {
                    var reportOptions = options;
                    contextReporter = new AccountContextReporter(
                        persistent.SnapshotAsync,
                        runtime.AuthorizeAsync,
                        (url, body, headers) =>
                            network.SendContextAsync(
                                options.ProviderUrl == null
                                    ? url
                                    : options.ProviderUrl(url),
                                body,
                                headers),
                        () => reportOptions.WaitForDeviceIdAsync(
                            accountLifetime.Token),
                        options.Version,
                        network.LogContext);
                }
                // Watches for session changes made outside this window. Its predicate lets
                // refreshes run only when the runtime is ready, an active session is saved, and
                // the controller is idle, open and available.
                if (persistent != null && !closing)
                {
                    sessionMonitor = new AccountSessionMonitor(
                        owner.Dispatcher,
                        options.SessionChangeEventFactory
                            ?? persistent.OpenSessionChangeEvent,
                        () => accountRuntimeReady && persistent != null &&
                            saved != null && saved.Active && !closing &&
                            !unavailable && !State.IsBusy,
                        RefreshSharedSessionAsync,
                        error => SettingsLog.Warn(
                            "account session monitor fallback type=" +
                            error.GetType().Name));
                }
                SettingsLog.Account(stage, SettingsLog.AccountResult.Success);
                // Restores the stored session into the runtime and publishes it. After startup is
                // released, a token check runs whose failure is only reported.
                if (persistent != null && saved.Active)
                {
                    stage = SettingsLog.AccountStage.Restore;
                    try
                    {
                        AccountSdkNativeClient.EventData restored =
                            await runtime.RestoreSnapshotAsync(saved.UserId);
                        if (closing)
                        {
                            return;
                        }
                        Publish(restored);
                        SettingsLog.Account(
                            stage,
                            SettingsLog.AccountResult.Success);
                        Report("session_restored=1 storage=dpapi");
                        CompleteStartup();
                        accountRuntimeReady = true;
                        sessionMonitor?.ResumeIfPending();
                        try
                        {
                            await runtime.CheckTokenAsync();
                        }
                        catch
                        {
                            Report("restore_beat_pending=1");
                        }
                    }
                    catch (AccountPageException ex)
                        when (ex.Code == "CREDENTIAL_STATE_INVALID")
                    {
                        await runtime.QuarantineAsync();
                        await RetireStoredAsync();
                        throw;
                    }
                }
                // Also reached when there was nothing to restore, so the monitor can start either
                // way.
                accountRuntimeReady = true;
                sessionMonitor?.ResumeIfPending();
            }
            catch (Exception ex)
            {
                SettingsLog.AccountFailure(stage, ex);
                unavailable = true;
                retryInitialization = !sdkLifetimeStarted;
                ClearProjection();
                State.Status = "账号暂不可用，请重新打开设置或更新版本";
                throw;
            }
            finally
            {
                CompleteStartup();
            }
        }
        /// <summary>
        /// Runs when the page finishes. It verifies the login through the runtime, commits a new
        /// session to the store when the cookies differ from the saved ones, then publishes it. It
        /// returns early whenever closing, invalidation or a newer revision makes the result stale.
        /// </summary>
        private async Task FinalizePageAsync()
        {
            if (closing || invalidated || runtime == null || unavailable)
            {
                events.LoginResult(closing ? "cancel" : "false");
                return;
            }
            State.IsBusy = true;
            // Captured revision. Any ClearProjection or newer verification during the awaits below
            // makes this run give up.
            long revision = ++projectionRevision;
            string loginUserId = null;
            SettingsLog.AccountStage stage =
                SettingsLog.AccountStage.Verify;
            try
            {
                // Cookies exported before the refresh. If export fails this stays null, which
                // later makes the cookie comparison fail with CREDENTIAL_STATE_INVALID.
                Dictionary<string, string> preSnapshot = null;
                if (persistent != null)
                {
                    try
                    {
                        preSnapshot = await page.Cookies.ExportSessionAsync(
                            CookieUrl);
                    }
                    catch (AccountPageException)
                    {
                    }
                }
                AccountSdkNativeClient.EventData result =
                    await runtime.RefreshAsync();
                if (closing || invalidated || revision != projectionRevision)
                {
                    events.LoginResult(closing ? "cancel" : "false");
                    return;
                }
                // A refresh that is not logged in counts as a cancelled login. Cookies are cleared
                // and any stored session is retired.
                if (!result.LoggedIn)
                {
                    ClearProjection();
                    await page.Cookies.ClearAsync();
                    if (persistent != null)
                    {
                        await RetireStoredAsync();
                    }
                    State.Status = "未完成登录";
                    events.LoginResult("cancel");
                    return;
                }
                // Managing the account must not switch identity. A different user id is treated as
                // a credential error and triggers cleanup.
                if (managing && currentUserId != result.UserId)
                {
                    throw new AccountPageException(
                        "IDENTITY_MISMATCH",
                        "Account management changed identity");
                }
                if (persistent != null)
                {
                    Dictionary<string, string> cookies =
                        await page.Cookies.ExportSessionAsync(
                            CookieUrl);
                    // The cookies must be the same before and after the refresh. Otherwise the
                    // verified identity may not match what would be stored.
                    if (preSnapshot == null ||
                        !SameCookies(cookies, preSnapshot))
                    {
                        throw new AccountPageException(
                            "CREDENTIAL_STATE_INVALID",
                            "Account Cookies changed during verification");
                    }
                    if (closing || invalidated || revision !=
                        projectionRevision)
                    {
                        events.LoginResult(closing ? "cancel" : "false");
                        return;
                    }
                    // The same user with identical cookies is an unchanged session, so no commit
                    // is needed.
                    bool sameSession = saved.Active &&
                        saved.UserId == result.UserId &&
                        SameCookies(
                            cookies,
                            saved.Cookies);
                    if (!sameSession)
                    {
                        loginUserId = result.UserId;
                        string ticket = null;
                        result.Headers.TryGetValue("x-tt-token", out ticket);
                        stage = SettingsLog.AccountStage.Commit;
                        // The commit passes the saved revision, so a store changed in between can
                        // fail the commit instead of overwriting it.
                        saved = await persistent.CommitAsync(
                            saved.Revision,
                            result.UserId,
                            cookies,
                            ticket);
                        events.Established();
                        UpdateTrackingIdentity(saved.UserId);
                        if (!managing && contextReporter != null)
                        {
                            // Started without awaiting, so reporting the login does not delay
                            // publishing.
                            contextReporter.LoginAsync(saved.Generation);
                        }
                    }
                    else
                    {
                        // An unchanged session must still be active at the same revision.
                        // Otherwise another window changed the store during verification.
                        AccountPersistentStore.Snapshot snapshot =
                            await persistent.SnapshotAsync();
                        CheckStorage(snapshot);
                        if (!snapshot.Active ||
                            snapshot.Revision != saved.Revision)
                        {
                            throw new AccountPageException(
                                "STORAGE_CONFLICT",
                                "Account Session changed");
                        }
                    }
                    if (persistent.Failed)
                    {
                        throw new AccountPageException(
                            "STORAGE_UNAVAILABLE",
                            "SDK persistence failed");
                    }
                    if (closing || invalidated || revision !=
                        projectionRevision)
                    {
                        events.LoginResult(closing ? "cancel" : "false");
                        return;
                    }
                    SettingsLog.Account(
                        SettingsLog.AccountStage.Commit,
                        SettingsLog.AccountResult.Success);
                    Report("session_committed=1 storage=dpapi");
                }
                Publish(result);
                if (!managing)
                {
                    events.LoginResult("true");
                    // A login started from the transfer tab enables the current device, using the
                    // committed session's generation.
                    if (loginSource == "crosscopy" && saved != null && saved.Active)
                    {
                        SettingsShellViewModel shell = owner.DataContext as SettingsShellViewModel;
                        shell?.SuperTransfer.EnableCurrentDeviceAfterLogin(saved.Generation);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!managing)
                {
                    events.LoginResult("false");
                }
                // Sorts failures into storage problems, credential inconsistencies and other
                // errors. Each sets a different state and status.
                AccountPageException account = ex as AccountPageException;
                if (persistent != null && persistent.Failed ||
                    account?.Code == "STORAGE_UNAVAILABLE" ||
                    account?.Code == "STORAGE_CONFLICT")
                {
                    UpdateTrackingIdentity(null);
                    ClearProjection();
                    unavailable = true;
                    // Remembers the user only for a new login whose store did not fail, so the
                    // next click can check whether the commit reached the store.
                    retryLoginUserId = !managing &&
                        persistent != null && !persistent.Failed
                        ? loginUserId : null;
                    State.Status = "账号保存失败，请重新打开设置后重试";
                    if (persistent != null)
                    {
                        try
                        {
                            AccountPersistentStore.Snapshot committed =
                                await persistent.SnapshotAsync();
                            // If the store now reports a local logout, recovery takes over from
                            // the plain retry.
                            if (committed.LocalLogout &&
                                !committed.StorageUnavailable)
                            {
                                credentialRecovery = true;
                                retryLoginUserId = null;
                                State.Status =
                                    "登录信息已失效，本地词库已保留，请重新登录";
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                else if (account?.Code == "IDENTITY_MISMATCH" ||
                    account?.Code == "CREDENTIAL_STATE_INVALID")
                {
                    ClearProjection();
                    credentialCleanup = true;
                    State.CleanupPending = true;
                    State.RetryLabel = "重试清理";
                    await CleanupCredentialsAsync();
                }
                else
                {
                    // A management refresh that fails, without outside invalidation, keeps the
                    // shown account. Only the status changes.
                    if (managing && !invalidated)
                        State.Status = "资料刷新未完成，请重新打开账号管理重试";
                    else
                    {
                        ClearProjection();
                        State.Status = "登录核验未完成，请重新打开账号页重试";
                    }
                }
                SettingsLog.AccountFailure(stage, ex);
                SettingsLog.Warn("account verification failed type=" +
                    ex.GetType().Name);
                Report("verification_failed code=" +
                    (account?.Code ?? ex.GetType().Name));
            }
            finally
            {
                State.IsBusy = false;
                if (!closing && owner.IsVisible) lastEntry?.FocusEntry();
            }
        }
        /// <summary>
        /// Runs detached from Publish. The avatar is applied only if the projection is unchanged
        /// and still logged in when loading finishes.
        /// </summary>
        private async Task LoadAvatarAsync(string url, long revision)
        {
            var avatar = await AccountAvatarLoader.LoadAsync(url);
            if (!closing && revision == projectionRevision && State.IsLoggedIn)
            {
                State.Avatar = avatar;
            }
        }
        /// <summary>
        /// Reads options on each access, so it is valid only after InitializeAsync has loaded them.
        /// The URL goes through ProviderUrl when that mapping is configured.
        /// </summary>
        private string CookieUrl
        {
            get
            {
                string url = "https://" + options.AccountHost +
                    "/passport/account/info/v2/";
                return options.ProviderUrl != null
                    ? options.ProviderUrl(url)
                    : url;
            }
        }
        /// <summary>
        /// Tracking uses the stored identity when a persistent store exists, otherwise the
        /// runtime's user id. A blank screen name is replaced by a fixed default label.
        /// </summary>
        private void Publish(AccountSdkNativeClient.EventData snapshot)
        {
            UpdateTrackingIdentity(persistent != null
                ? (saved.Active ? saved.UserId : null)
                : snapshot.UserId);
            events.ObserveLogin(true);
            currentUserId = snapshot.UserId;
            State.IsLoggedIn = true;
            State.CleanupPending = false;
            State.ScreenName = string.IsNullOrWhiteSpace(snapshot.ScreenName)
                ? "输入法用户"
                : snapshot.ScreenName;
            State.Avatar = null;
            State.Status = string.Empty;
            // Not awaited. The current revision is passed, so a logout before the avatar arrives
            // discards it.
            LoadAvatarAsync(snapshot.AvatarUrl, projectionRevision);
        }
        /// <summary>
        /// Compares cookie sets regardless of order. For example, {a=1,b=2} and {b=2,a=1} match,
        /// while {a=1} and {a=1,b=2} differ at the count check.
        /// </summary>
        private static bool SameCookies(
            IDictionary<string, string> left,
            IDictionary<string, string> right)
        {
            return left.Count == right.Count && left.All(pair =>
                right.ContainsKey(pair.Key) && right[pair.Key] == pair.Value);
        }
        /// <summary>
        /// Revokes the active session by generation, updates tracking from the resulting snapshot,
        /// and clears stored data. It does nothing without a persistent store.
        /// </summary>
        private async Task RetireStoredAsync()
        {
            if (persistent == null)
            {
                return;
            }
            localCleanup = true;
            if (saved.Active)
            {
                saved = await persistent.RevokeAsync(saved.Generation);
            }
            UpdateTrackingIdentity(saved.Active ? saved.UserId : null);
            await persistent.ClearAsync();
            localCleanup = false;
            SettingsLog.Account(
                SettingsLog.AccountStage.Revoke,
                SettingsLog.AccountResult.Success);
            Report("session_revoked=1");
        }
        /// <summary>
        /// Called by the session monitor. It compares the store with the saved generation and shuts
        /// the account down in this window when another party logged out or replaced the session.
        /// The refreshingSession flag prevents overlapping runs.
        /// </summary>
        private async Task RefreshSharedSessionAsync()
        {
            if (persistent == null || saved == null || !saved.Active ||
                closing || unavailable || refreshingSession || State.IsBusy)
            {
                return;
            }
            refreshingSession = true;
            try
            {
                string generation = saved.Generation;
                AccountPersistentStore.Snapshot snapshot =
                    await persistent.SnapshotAsync();
                CheckStorage(snapshot);
                if (closing)
                {
                    return;
                }
                // If this window became busy or changed its own session during the await, the
                // comparison is stale, so another refresh is requested.
                if (State.IsBusy || saved.Generation != generation)
                {
                    sessionMonitor?.RequestRefresh();
                    return;
                }
                // A local logout elsewhere suspends the runtime here and switches to credential
                // recovery. Cleanup errors are only reported.
                if (snapshot.LocalLogout)
                {
                    invalidated = true;
                    unavailable = true;
                    credentialRecovery = true;
                    UpdateTrackingIdentity(null);
                    runtime.SuspendAccountUse();
                    ClearProjection();
                    State.Status = "登录信息已失效，本地词库已保留，请重新登录";
                    try
                    {
                        await page.CloseAsync();
                        await runtime.QuarantineAsync();
                    }
                    catch
                    {
                        Report("credential_recovery_cleanup_pending=1");
                    }
                    return;
                }
                // A changed or inactive session is adopted as saved. This window's page and
                // runtime are shut down, and the store is cleared if nothing is active.
                if (!snapshot.Active || snapshot.Generation != generation)
                {
                    invalidated = true;
                    unavailable = true;
                    runtime.SuspendAccountUse();
                    ClearProjection();
                    UpdateTrackingIdentity(snapshot.Active ? snapshot.UserId : null);
                    if (!snapshot.Active)
                    {
                        events.InvalidLogout();
                    }
                    saved = snapshot;
                    await page.CloseAsync();
                    await runtime.QuarantineAsync();
                    if (!snapshot.Active)
                    {
                        await persistent.ClearAsync();
                    }
                    State.Status = "登录状态已变化，请重新打开设置后登录";
                    SettingsLog.Account(
                        SettingsLog.AccountStage.SharedSession,
                        SettingsLog.AccountResult.Success);
                    Report("shared_session_changed=1");
                }
            }
            catch (Exception ex)
            {
                SettingsLog.AccountFailure(
                    SettingsLog.AccountStage.SharedSession,
                    ex);
                invalidated = true;
                unavailable = true;
                credentialRecovery = true;
                UpdateTrackingIdentity(null);
                runtime.SuspendAccountUse();
                ClearProjection();
                State.Status = "账号状态暂不可用，请重新打开设置后重试";
                try
                {
                    await page.CloseAsync();
                    await runtime.QuarantineAsync();
                }
                catch
                {
                    Report("shared_session_cleanup_pending=1");
                }
            }
            finally
            {
                refreshingSession = false;
            }
        }
        /// <summary>
        /// Handles logout and every cleanup retry. In order it waits on an existing store cleanup,
        /// activates an open page, retries credential cleanup, finishes a pending dictionary
        /// cleanup, runs a new dictionary-clearing logout, retires storage left over from a partial
        /// cleanup, or performs a plain or passive logout.
        /// </summary>
        internal async Task LogoutAsync()
        {
            // The store already holds a cleanup and the user did not ask for a new one, so only
            // its progress is awaited.
            if (!dictionaryCleanupRequested && persistent != null && saved != null &&
                !saved.Active && !string.IsNullOrEmpty(saved.CleanupId))
            {
                await WaitForDictionaryCleanupAsync();
                return;
            }
            if (runtime == null || closing) return;
            if (page.IsPresented)
            {
                page.Window.Activate();
                return;
            }
            // Logout waits until the page has fully closed, so the runtime is not logged out under
            // a live page.
            await page.Closed;
            if (credentialCleanup)
            {
                await CleanupCredentialsAsync();
                return;
            }
            // The catch block uses this revision to skip overwriting a projection that a newer
            // action already changed.
            long revision = ++projectionRevision;
            try
            {
                // The remote part already finished. Only storage and runtime cookies remain, and
                // if cookie cleanup stays pending the flag keeps the next retry on this branch.
                if (dictionaryCredentialCleanupPending)
                {
                    await persistent.ClearAsync();
                    if (await runtime.LogoutAsync() ==
                        AccountLogoutResult.CookieCleanupPending)
                    {
                        State.CleanupPending = true;
                        State.Status = "账号已退出，登录信息清理未完成";
                        return;
                    }
                    dictionaryCredentialCleanupPending = false;
                    dictionaryCleanupRequested = false;
                    dictionaryCleanup = null;
                    await WaitForDictionaryCleanupAsync();
                    return;
                }
                AccountLogoutResult result;
                if (dictionaryCleanupRequested && !passiveCleanup)
                {
                    if (persistent == null || saved == null)
                    {
                        throw new AccountPageException(
                            "STORAGE_UNAVAILABLE",
                            "Account storage unavailable");
                    }
                    // The six delegates, in order, prepare cleanup in the store, log out remotely,
                    // confirm cleanup, cancel cleanup, report whether the remote logout was
                    // accepted, and wait for the input service to isolate the old dictionary.
                    if (dictionaryCleanup == null)
                    {
                        dictionaryCleanup = new AccountCleanupOperation(
                            async () =>
                            {
                                saved = await persistent.PrepareCleanupAsync(
                                    saved.Generation);
                                dictionaryCleanupId = saved.CleanupId;
                            },
                            () => contextReporter == null ||
                                runtime.LogoutRemoteAccepted
                                ? LogoutReportedAsync()
                                : contextReporter.BeforeLogoutAsync(
                                    saved.Generation,
                                    LogoutReportedAsync),
                            async () =>
                            {
                                saved = await persistent.ConfirmCleanupAsync(
                                    dictionaryCleanupId);
                                UpdateTrackingIdentity(
                                    saved.Active ? saved.UserId : null);
                                events.ObserveLogin(saved.Active);
                            },
                            async () =>
                            {
                                saved = await persistent.CancelCleanupAsync(
                                    dictionaryCleanupId);
                            },
                            () => runtime.LogoutRemoteAccepted,
                            async () =>
                            {
                                var settingsClient = new MellaRix.Settings.App.Ipc.
                                    SettingsRpcClient();
                                var isolation = new AccountCleanupIsolationWait(
                                    settingsClient.GetStateAsync);
                                AccountCleanupIsolationResult observed =
                                    await isolation.WaitAsync(
                                        saved.CleanupId,
                                        saved.Generation);
                                Report("cleanup_isolation=" +
                                    observed.ToString().ToLowerInvariant());
                            });
                    }
                    // After the operation, the projection and store are cleared. A runtime logout
                    // is tried again if cookies were left. The dictionary flags are reset only
                    // when nothing is pending.
                    result = await dictionaryCleanup.ExecuteAsync();
                    events.LogoutResult("true");
                    ClearProjection();
                    dictionaryCredentialCleanupPending = true;
                    State.CleanupPending = true;
                    await persistent.ClearAsync();
                    if (result == AccountLogoutResult.CookieCleanupPending)
                    {
                        result = await runtime.LogoutAsync();
                    }
                    State.CleanupPending = result ==
                        AccountLogoutResult.CookieCleanupPending;
                    if (State.CleanupPending)
                    {
                        State.RetryLabel = "重试清理";
                        State.Status = "账号已退出，登录信息清理未完成";
                        return;
                    }
                    dictionaryCleanupRequested = false;
                    dictionaryCredentialCleanupPending = false;
                    dictionaryCleanup = null;
                    await WaitForDictionaryCleanupAsync();
                    return;
                }
                // A previous retirement stopped partway, so it is repeated and the cookies cleared
                // without a remote logout.
                if (localCleanup)
                {
                    await RetireStoredAsync();
                    await page.Cookies.ClearAsync();
                    State.CleanupPending = false;
                    State.Status = "已退出账号";
                    return;
                }
                // Expired sessions only clear local cookies. A normal logout calls the runtime and
                // records tracking success.
                result = passiveCleanup
                    ? await ClearExpiredCookiesAsync()
                    : await LogoutReportedAsync();
                ClearProjection();
                await RetireStoredAsync();
                events.LogoutResult("true");
                State.CleanupPending =
                    result == AccountLogoutResult.CookieCleanupPending;
                State.RetryLabel = "重试清理";
                State.Status = State.CleanupPending
                    ? "账号已退出，Cookie 清理未完成"
                    : "已退出账号";
            }
            catch (Exception ex)
            {
                SettingsLog.AccountFailure(
                    SettingsLog.AccountStage.Logout,
                    ex);
                events.LogoutResult(logoutTrackingSucceeded ? "true" : "false");
                if (revision == projectionRevision)
                {
                    ClearProjection();
                    State.CleanupPending = true;
                    State.RetryLabel = "重试退出";
                    State.Status = "退出未完成，请重试";
                }
                throw;
            }
        }
        /// <summary>
        /// Same as LogoutAsync, except dictionary clearing is forced without showing the logout
        /// dialog.
        /// </summary>
        internal Task LogoutAndClearDictionaryAsync()
        {
            dictionaryCleanupRequested = true;
            return LogoutAsync();
        }
        /// <summary>
        /// Sets the tracking flag only after the runtime logout returns, so a failure in the later
        /// steps still reports success.
        /// </summary>
        private async Task<AccountLogoutResult> LogoutReportedAsync()
        {
            try
            {
                AccountLogoutResult result = await runtime.LogoutAsync();
                logoutTrackingSucceeded = true;
                return result;
            }
            catch
            {
                events.LogoutResult("false");
                throw;
            }
        }
        /// <summary>
        /// A null id is sent as an empty string. Callback failures are ignored, since tracking must
        /// not break account flows.
        /// </summary>
        private void UpdateTrackingIdentity(string uid)
        {
            try
            {
                options?.UpdateTrackingUserId?.Invoke(uid ?? "");
            }
            catch
            {
            }
        }
        /// <summary>
        /// Polls the store every 250 ms for up to 8 seconds, about 32 checks, and stops early on
        /// close. It succeeds when the cleanup is isolated or gone. Otherwise it leaves a retry
        /// that re-enters here through LogoutAsync.
        /// </summary>
        private async Task WaitForDictionaryCleanupAsync()
        {
            DateTime started = DateTime.UtcNow;
            do
            {
                saved = await persistent.SnapshotAsync();
                if (saved.CleanupPhase == "isolated" ||
                    string.IsNullOrEmpty(saved.CleanupId))
                {
                    State.CleanupPending = false;
                    State.Status = saved.CleanupPhase == "isolated"
                        ? "已退出账号，旧词库已停用，后台继续清理"
                        : "已退出账号，本地数据已清理";
                    return;
                }
                State.Status = "已退出账号，正在清理本地个人词库，请先结束正在进行的输入";
                await Task.Delay(250);
            } while (!closing && DateTime.UtcNow - started <
                TimeSpan.FromSeconds(8));
            State.CleanupPending = true;
            State.RetryLabel = "检查清理进度";
            State.Status = "账号已退出，本地词库清理未完成，请稍后重试";
        }
        /// <summary>
        /// Raised by the runtime when the session expires. It bypasses Run and assigns operation
        /// directly, so cleanup starts even while busy. The passiveCleanup flag ignores repeat
        /// events.
        /// </summary>
        private void OnPassiveLogout()
        {
            if (closing || passiveCleanup) return;
            SettingsLog.Account(
                SettingsLog.AccountStage.PassiveLogout,
                SettingsLog.AccountResult.Begin);
            invalidated = true;
            passiveCleanup = true;
            ClearProjection();
            State.CleanupPending = true;
            State.RetryLabel = "重试清理";
            State.Status = "登录已失效，请重新登录";
            operation = CleanupPassiveLogoutAsync();
        }
        /// <summary>
        /// Closes the page and clears expired credentials. Whatever the outcome, the invalid logout
        /// is reported and busy is cleared.
        /// </summary>
        private async Task CleanupPassiveLogoutAsync()
        {
            await Task.Yield();
            State.IsBusy = true;
            try
            {
                await page.CloseAsync();
                State.CleanupPending = await ClearExpiredCookiesAsync() !=
                    AccountLogoutResult.Completed;
                if (State.CleanupPending)
                {
                    State.Status = "登录已失效，Cookie 清理未完成";
                }
            }
            catch (Exception ex)
            {
                SettingsLog.AccountFailure(
                    SettingsLog.AccountStage.PassiveLogout,
                    ex);
                State.Status = "登录已失效，请重试清理";
            }
            finally
            {
                events.InvalidLogout();
                State.IsBusy = false;
            }
        }
        /// <summary>
        /// The stage changes after retirement, so a failure is logged against the step that failed.
        /// passiveCleanup is cleared only on success, so LogoutAsync retries the passive path. A
        /// failure returns CookieCleanupPending instead of throwing.
        /// </summary>
        private async Task<AccountLogoutResult> ClearExpiredCookiesAsync()
        {
            SettingsLog.AccountStage stage =
                SettingsLog.AccountStage.Revoke;
            try
            {
                await RetireStoredAsync();
                stage = SettingsLog.AccountStage.CookieCleanup;
                await page.Cookies.ClearAsync();
                SettingsLog.Account(
                    stage,
                    SettingsLog.AccountResult.Success);
                passiveCleanup = false;
                return AccountLogoutResult.Completed;
            }
            catch (Exception ex)
            {
                SettingsLog.AccountFailure(stage, ex);
                return AccountLogoutResult.CookieCleanupPending;
            }
        }
        /// <summary>
        /// Quarantines runtime credentials, retires the store and empties a volatile store. Success
        /// leaves the feature unavailable until settings is reopened. On failure, a store reporting
        /// local logout switches to recovery instead of a cleanup retry.
        /// </summary>
        private async Task CleanupCredentialsAsync()
        {
            SettingsLog.AccountStage stage =
                SettingsLog.AccountStage.CredentialCleanup;
            try
            {
                await runtime.QuarantineAsync();
                stage = SettingsLog.AccountStage.Revoke;
                await RetireStoredAsync();
                (store as AccountVolatileStore)?.Clear();
                credentialCleanup = false;
                State.CleanupPending = false;
                unavailable = true;
                SettingsLog.Account(
                    SettingsLog.AccountStage.CredentialCleanup,
                    SettingsLog.AccountResult.Success);
                State.Status = "账号状态异常已清理，请重新打开设置后登录";
            }
            catch (Exception ex)
            {
                SettingsLog.AccountFailure(stage, ex);
                State.CleanupPending = true;
                State.RetryLabel = "重试清理";
                State.Status = "账号状态异常，清理未完成，请重试";
                if (persistent != null)
                {
                    try
                    {
                        AccountPersistentStore.Snapshot status =
                            await persistent.SnapshotAsync();
                        if (status.LocalLogout && !status.StorageUnavailable)
                        {
                            credentialRecovery = true;
                            State.CleanupPending = false;
                            State.Status =
                                "登录信息已失效，本地词库已保留，请重新登录";
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        /// <summary>
        /// Increments the revision first, so any in-flight verification, avatar load or logout
        /// result from before is treated as stale.
        /// </summary>
        private void ClearProjection()
        {
            projectionRevision++;
            currentUserId = null;
            State.IsLoggedIn = false;
            State.ScreenName = string.Empty;
            State.Avatar = null;
        }
        /// <summary>
        /// Returns true when there is nothing to close, when preparation itself failed, or when the
        /// runtime adopted the prepared instance and will close it itself. Otherwise it returns the
        /// result of closing the unused instance.
        /// </summary>
        private async Task<bool> ClosePreparedRuntimeAsync()
        {
            if (sdkPreparation == null)
            {
                return true;
            }
            AccountSdkPageRuntime prepared;
            try
            {
                prepared = await sdkPreparation;
            }
            catch
            {
                return true;
            }
            return ReferenceEquals(prepared, runtime) ||
                await prepared.CloseAsync();
        }
        /// <summary>
        /// async void, so e.Cancel must be set before the first await, and it is. Without
        /// initialization nothing was created, so the window may close at once. Otherwise the close
        /// is cancelled, the drain runs, and owner.Close is called again at the end.
        /// </summary>
        private async void OnOwnerClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (allowClose) return;
            if (initialization == null)
            {
                closing = true;
                owner.ContentRendered -= OnOwnerRendered;
                owner.Activated -= OnOwnerActivated;
                State.PropertyChanged -= OnAccountStateChanged;
                return;
            }
            e.Cancel = true;
            if (closing) return;
            closing = true;
            shutdownStarted = true;
            accountLifetime.Cancel();
            // Any login still in progress is reported as cancelled before the drain begins.
            events.LoginResult("cancel");
            Task pendingSessionRefresh = StopSessionMonitoring();
            owner.Activated -= OnOwnerActivated;
            State.PropertyChanged -= OnAccountStateChanged;
            State.IsBusy = true;
            int closeStage = 0;
            try
            {
                // Errors while waiting are ignored, because teardown must go on even after earlier
                // failures.
                await Task.Yield();
                try
                {
                    await initialization;
                    // The page starts closing before warmup and the current operation are awaited,
                    // so a page waiting on user input cannot stall them.
                    Task pageClose = page == null
                        ? Task.CompletedTask
                        : page.CloseAsync();
                    await Warmup;
                    await operation;
                    if (retryPreparation != null)
                    {
                        await retryPreparation;
                    }
                    await pendingSessionRefresh;
                    await pageClose;
                    await events.PendingWrites;
                }
                catch
                {
                }
                // Recorded in the failure log, so a failed close shows which teardown step it
                // reached.
                closeStage = 1;
                if (!await ClosePreparedRuntimeAsync())
                {
                    throw new InvalidOperationException(
                        "Account SDK preparation drain failed");
                }
                // A runtime that fails to close is tolerated only during credential recovery, when
                // it reports its recovery close as complete.
                if (runtime != null && !await runtime.CloseAsync())
                {
                    if (!credentialRecovery ||
                        !runtime.RecoveryCloseCompleted)
                        throw new InvalidOperationException(
                            "Account SDK drain failed");
                }
                closeStage = 2;
                if (network != null && !await network.CloseAsync())
                {
                    throw new InvalidOperationException(
                        "Account network drain failed");
                }
                closeStage = 3;
                page?.DisposePage();
                (store as AccountVolatileStore)?.Clear();
                persistent?.Dispose();
                // Set before calling Close, so the re-entrant Closing event returns at once and
                // the window actually closes.
                allowClose = true;
                closeStage = 4;
                SettingsLog.Account(
                    SettingsLog.AccountStage.Close,
                    SettingsLog.AccountResult.Success);
                owner.Close();
            }
            catch (Exception ex)
            {
                SettingsLog.Account(
                    SettingsLog.AccountStage.Close,
                    SettingsLog.AccountResult.Failed,
                    ex.HResult,
                    closeStage);
                RecoveryRestartCancelled?.Invoke();
                closing = false;
                State.IsBusy = false;
                unavailable = true;
                State.Status = "账号关闭未完成，请再次关闭设置重试";
            }
        }
    }
}
