/*
 * Hosts the native account SDK on one WPF dispatcher thread and sits between it and the page. It
 * answers the SDK's cookie and network callbacks. It runs account info, authorization, logout and
 * snapshot reads through a request tracker, and it gates each account use on a set of state flags.
 * A provider epoch and a cancellation generation fence the callback answers. This lets logout, an
 * SDK logout hint or quarantine retire in-flight providers before identity changes. A logout hint
 * starts a snapshot validation that either clears the hint or raises LoggedOut. Closing closes the
 * tracker and the SDK, and drains providers only once callbacks have detached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace MellaRix.Settings.App.Account
{
    internal sealed class AccountSdkPageRuntime
    {
        /// <summary>
        /// Set by the first Kind 1 event. CreateAsync waits on it after StartAsync, and CloseAsync
        /// cancels it. Continuations run asynchronously, so Receive does not run startup code
        /// inline.
        /// </summary>
        private readonly TaskCompletionSource<AccountSdkNativeClient.EventData> started =
            new TaskCompletionSource<AccountSdkNativeClient.EventData>(TaskCreationOptions.RunContinuationsAsynchronously);
        private AccountCookieProvider cookies;
        /// <summary>
        /// Each provider gets this source's token. Replacing the source and cancelling the old one
        /// marks the answers of running providers as stale.
        /// </summary>
        private CancellationTokenSource providerGeneration = new CancellationTokenSource();
        /// <summary>
        /// The only epoch Receive accepts on Kind 2 and 3 events. It is set only from an SDK fence
        /// reply that must be strictly higher.
        /// </summary>
        private ulong providerEpoch = 1;
        private readonly Func<string, string> providerUrl;
        private readonly AccountRequestTracker requests;
        private readonly AccountProviderTasks providers;
        private readonly AccountLogoutOperation logout;
        private readonly Dispatcher dispatcher;
        private AccountSdkNativeClient sdk;
        private AccountSdkNetworkProvider provider;
        private bool closed;
        private Task<bool> closeTask;
        private bool unknownEventReported;
        /// <summary>
        /// Bumped whenever identity may change: logout, a confirmed logout hint, or suspension.
        /// RefreshAsync compares it across its request to reject results that straddle a change.
        /// </summary>
        private long identityRevision;
        private bool explicitLogout;
        /// <summary>
        /// The latest epoch advance. While it runs, Receive refuses provider callbacks. While it
        /// runs, or after it faulted or was cancelled, EnsureAccountUseAllowed blocks account use.
        /// </summary>
        private Task providerTransition;
        private Task logoutValidation;
        /// <summary>
        /// Count of logout hints. ValidateLogoutAsync re-reads the snapshot until no hint arrives
        /// during a read.
        /// </summary>
        private long logoutHints;
        private bool validationPending;
        private bool quarantined;
        /// <summary>
        /// Last user id confirmed by a restore or refresh. A later logged-in snapshot with a
        /// different id keeps logout validation pending.
        /// </summary>
        private string verifiedUserId;

        internal event Action LoggedOut;
        internal event Action LogoutValidationPending;
        internal event Action LogoutValidationSucceeded;
        internal bool SupportsAfterResponse { get { return sdk != null && sdk.SupportsAfterResponse; } }

        internal async Task<AccountSdkNativeClient.EventData> RestoreSnapshotAsync(string expectedUserId)
        {
            var snapshot = await requests.ExecuteAsync(sdk.ReadSnapshotAsync, 5, 30000);
            // Any non-zero status, a logged-out snapshot or a different user id rejects the
            // restore. The id comparison is ordinal, and a null expected id matches only a null
            // snapshot id.
            if ((snapshot.BridgeStatus != 0) || (snapshot.SdkStatus != 0) || (snapshot.StorageError != 0) ||
                !snapshot.LoggedIn || (snapshot.UserId != expectedUserId))
                throw new AccountPageException("CREDENTIAL_STATE_INVALID", "Stored identity does not match SDK");
            // On success this id becomes the reference for later hint validation, and logout state
            // resets.
            verifiedUserId = snapshot.UserId;
            logout.ResetAfterVerifiedLogin();
            return snapshot;
        }

        internal Task CheckTokenAsync()
        {
            // This does not run a pending logout validation first, unlike RefreshAsync, so a
            // pending hint makes it throw.
            EnsureAccountUseAllowed();
            return sdk.CheckTokenAsync();
        }

        internal event Action<string> Diagnostic;

        private AccountSdkPageRuntime(Func<string, string> providerUrl)
        {
            // Without a mapper, provider URLs pass through unchanged.
            this.providerUrl = providerUrl ?? new Func<string, string>(url => url);
            dispatcher = Dispatcher.CurrentDispatcher;
            requests = new AccountRequestTracker(dispatcher, 128);
            providers = new AccountProviderTasks(dispatcher);
            // The cleanup delegate reads the cookies field only when invoked, so it needs
            // CreateAsync to have attached a cookie provider.
            logout = new AccountLogoutOperation(dispatcher, SendLogoutAsync, ConfirmLoggedOutAsync,
                () => cookies.ClearAsync());
            requests.Diagnostic += Report;
            logout.Diagnostic += Report;
        }

        /// <summary>
        /// Loads the native SDK before cookies and network are attached. Receive is the event sink,
        /// and the caller's synchronization context goes to the SDK client. The dispatcher captured
        /// at construction must be the thread that events arrive on, because Receive verifies
        /// access.
        /// </summary>
        internal static async Task<AccountSdkPageRuntime> PrepareAsync(Func<IntPtr> loadModule,
            AccountSdkNativeClient.IStore store,
            Func<string, string> providerUrl = null)
        {
            var runtime = new AccountSdkPageRuntime(providerUrl);
            runtime.sdk = await AccountSdkNativeClient.CreateAsync(loadModule, store, runtime.Receive,
                SynchronizationContext.Current);
            return runtime;
        }

        internal static async Task<AccountSdkPageRuntime> CreateAsync(Func<IntPtr> loadModule,
            AccountSdkNativeClient.IStore store, AccountCookieProvider cookies,
            AccountNativeNetworkClient network, string aid, string host, string version, string channel,
            IDictionary<string, string> domains, Func<string, string> providerUrl = null,
            Action startingSdk = null,
            Task<AccountSdkPageRuntime> preparation = null)
        {
            // A passed-in preparation is reused, and loadModule, store and providerUrl are then
            // ignored.
            var runtime = await (preparation ?? PrepareAsync(loadModule, store, providerUrl));
            try
            {
                runtime.dispatcher.VerifyAccess();
                // A runtime attaches once. A second attach throws, and the catch below then closes
                // that runtime.
                if ((runtime.closed) || (runtime.cookies != null))
                    throw new InvalidOperationException("Account runtime already attached or closed");
                runtime.cookies = cookies ?? throw new ArgumentNullException("cookies");
                // Network callbacks read cookies through ReadTransportCookiesAsync, which also
                // reports which session cookies are present.
                runtime.provider = new AccountSdkNetworkProvider(runtime.sdk, network,
                    (url, headers, cancellation) => cookies.ApplyAsync(url, headers, cancellation),
                    runtime.ReadTransportCookiesAsync);
                startingSdk?.Invoke();
                await runtime.sdk.StartAsync(aid, host, "MellaRix", version, channel, domains);
                // Deadline bounds this wait to 30 seconds. A close meanwhile cancels started,
                // which surfaces here as cancellation.
                var startup = await Deadline(runtime.started.Task);
                if ((startup.BridgeStatus != 0) || (startup.SdkStatus != 0))
                    throw new AccountPageException("SDK_INIT_FAILED", "Account SDK initialization failed");
                return runtime;
            }
            catch
            {
                // Any failure after preparation, including a startup timeout, closes the runtime
                // before rethrowing.
                await runtime.CloseAsync();
                throw;
            }
        }

        private void Receive(AccountSdkNativeClient.EventData value)
        {
            dispatcher.VerifyAccess();
            // Events after close are dropped without answering the SDK.
            if (closed) return;
            if (value.Kind == 1) started.TrySetResult(value);
            else if (value.Kind == 2 || value.Kind == 3)
            {
                // While quarantined, on an epoch mismatch or during an epoch advance, callbacks
                // are answered at once with empty results and no provider starts. Cookie replies
                // use status 0 and network replies use error -1.
                if ((quarantined) || (value.ProviderEpoch != providerEpoch) ||
                    ((providerTransition != null) && !providerTransition.IsCompleted))
                {
                    if (value.Kind == 2) sdk.CompleteNetwork(value.RequestId, value.Url, 0, string.Empty, -1, null);
                    else sdk.CompleteCookie(value.RequestId, string.Empty, 0);
                    return;
                }
                // The token is captured now, so a later retirement cancels this provider.
                var generation = providerGeneration.Token;
                providers.Start(() => ProvideAsync(value, generation));
            }
            else if (value.Kind == 4 || value.Kind == 5 || value.Kind == 6 || value.Kind == 9 || value.Kind == 10)
                requests.Receive(value);
            else if (value.Kind == 7 && value.LoginEvent == 1)
            {
                // Hints during an explicit logout are ignored. Otherwise each hint bumps the
                // counter, and validation starts only if none is running, because a running one
                // loops until the counter settles.
                if (!explicitLogout)
                {
                    ++logoutHints;
                    validationPending = true;
                    if ((logoutValidation == null) || logoutValidation.IsCompleted)
                        logoutValidation = ValidateLogoutAsync();
                }
            }
            else if (value.Kind == 7 || value.Kind == 8)
            {
            }
            else if (!unknownEventReported)
            {
                // Only the first unknown kind is reported.
                unknownEventReported = true;
                Report("unknown_bridge_event");
            }
        }

        private void Report(string value)
        {
            // Handler exceptions are swallowed, so a failing diagnostic sink does not disturb the
            // caller.
            try
            {
                Diagnostic?.Invoke(value);
            }
            catch { }
        }

        private async Task<string> ReadTransportCookiesAsync(string url)
        {
            var value = await cookies.ReadAsync(url);
            // A cookie name is the text before the first '=' in each ';' part; "a=1; sessionid=x"
            // yields a and sessionid. Only presence flags are reported, not values.
            var names = new HashSet<string>(value.Split(';').Select(
                part => part.Trim().Split('=')[0]), StringComparer.Ordinal);
            Report("transport-cookie present=" + (value.Length == 0 ? "0" : "1") +
                " sessionid=" + (names.Contains("sessionid") ? "1" : "0") +
                " sessionid_ss=" + (names.Contains("sessionid_ss") ? "1" : "0"));
            return value;
        }

        private async Task ProvideAsync(AccountSdkNativeClient.EventData value, CancellationToken generation)
        {
            // Receive only routes Kinds 2 and 3 here. Kind 3 is answered with CompleteCookie, and
            // anything else goes to the network provider.
            if (value.Kind == 3)
            {
                try
                {
                    string result = await cookies.ReadAsync(providerUrl(value.Url));
                    // A generation retired during the read still answers, but with an empty cookie
                    // string and status 0 instead of the value read.
                    generation.ThrowIfCancellationRequested();
                    sdk.CompleteCookie(value.RequestId, result, 0);
                }
                catch (OperationCanceledException)
                {
                    sdk.CompleteCookie(value.RequestId, string.Empty, 0);
                }
                catch { sdk.CompleteCookie(value.RequestId, string.Empty, -1); }
            }
            else
            {
                // HandleAsync completes the request itself. This catch covers failures outside it,
                // such as a throwing URL mapper.
                try
                {
                    // The mapped URL is written back into the event, so the provider sends to it
                    // and completes with it.
                    value.Url = providerUrl(value.Url);
                    await provider.HandleAsync(value, generation);
                }
                catch { sdk.CompleteNetwork(value.RequestId, string.Empty, 0, string.Empty, -1, null); }
            }
        }

        internal async Task<AccountSdkNativeClient.EventData> RefreshAsync()
        {
            // A pending logout hint is validated first. If it stays pending, the next check
            // throws.
            await ValidateBeforeUseAsync();
            EnsureAccountUseAllowed();
            // Captured before the request, so a logout or suspension during it makes a logged-in
            // result fail below.
            long revision = identityRevision;
            var result = await requests.ExecuteAsync(sdk.RequestAccountInfoAsync, 4, 30000);
            EnsureAccountUseAllowed();
            MellaRix.Settings.App.Logging.SettingsLog.Account(
                MellaRix.Settings.App.Logging.SettingsLog.AccountStage.AccountInfo,
                result.HttpStatus == 200 && result.NetworkError == 0 && result.SdkStatus == 0 &&
                    result.BridgeStatus == 0 && result.AccountError == 0 && result.StorageError == 0
                    ? MellaRix.Settings.App.Logging.SettingsLog.AccountResult.Success
                    : MellaRix.Settings.App.Logging.SettingsLog.AccountResult.Failed,
                result.HttpStatus, result.NetworkError, result.SdkStatus, result.BridgeStatus, result.AccountError);
            Report("account-info http=" + result.HttpStatus + " network=" + result.NetworkError +
                " sdk=" + result.SdkStatus + " bridge=" + result.BridgeStatus + " account=" + result.AccountError);
            // Storage errors and bridge statuses 5 and 10 count as untrusted credential state
            // rather than an ordinary failure.
            if ((result.StorageError != 0) || (result.BridgeStatus == 5) || (result.BridgeStatus == 10))
                throw new AccountPageException("CREDENTIAL_STATE_INVALID", "Account state could not be trusted");
            if ((result.BridgeStatus != 0) || (result.SdkStatus != 0) || (result.NetworkError != 0) || (result.HttpStatus != 200))
                throw new AccountPageException("ACCOUNT_INFO_FAILED", "Account verification failed");
            var snapshot = await requests.ExecuteAsync(sdk.ReadSnapshotAsync, 5, 30000);
            // AccountError 13 with a healthy logged-in snapshot is treated as expiry.
            // CheckTokenAsync runs, then the snapshot is re-read every 50 ms for at most 2 seconds
            // until it stops reporting a healthy login.
            if ((result.AccountError == 13) && snapshot.LoggedIn && (snapshot.BridgeStatus == 0) &&
                (snapshot.SdkStatus == 0) && (snapshot.StorageError == 0))
            {
                // Unless the runtime closed, any failure while polling becomes an expiry error.
                // After close, the original exception propagates.
                try
                {
                    await sdk.CheckTokenAsync();
                    var expiryWait = System.Diagnostics.Stopwatch.StartNew();
                    // check_token's local redirect is asynchronous. Poll only
                    // until the SDK snapshot confirms expiry, then report the
                    // truthful unauthenticated verification result.
                    while (snapshot.LoggedIn && snapshot.BridgeStatus == 0 && snapshot.SdkStatus == 0 &&
                           snapshot.StorageError == 0 && expiryWait.Elapsed < TimeSpan.FromSeconds(2))
                    {
                        await Task.Delay(50);
                        await ValidateBeforeUseAsync();
                        snapshot = await requests.ExecuteAsync(sdk.ReadSnapshotAsync, 5, 30000);
                    }
                }
                catch (Exception) when (!closed)
                {
                    throw new AccountPageException("CREDENTIAL_STATE_INVALID", "Account session has expired");
                }
            }
            // Polling can time out with the snapshot still logged in. That case fails as expired
            // just below.
            EnsureAccountUseAllowed();
            if (snapshot.StorageError != 0)
                throw new AccountPageException("CREDENTIAL_STATE_INVALID", "Account state could not be trusted");
            if ((snapshot.BridgeStatus == 0) && (snapshot.SdkStatus == 0) && snapshot.LoggedIn && result.AccountError == 13)
                throw new AccountPageException("CREDENTIAL_STATE_INVALID", "Account session has expired");
            // A logged-in result is also rejected if identity changed during the request or the
            // account call reported any error.
            if ((snapshot.BridgeStatus != 0) || (snapshot.SdkStatus != 0) ||
                (snapshot.LoggedIn && ((revision != identityRevision) || (result.AccountError != 0))))
                throw new AccountPageException("ACCOUNT_INFO_FAILED", "Account verification failed");
            string responseUserId;
            try
            {
                // Parse failures of these two exception types become identity errors, and other
                // exceptions propagate unchanged.
                responseUserId = ReadResponseUserId(result.Body);
            }
            catch(ArgumentException) { throw new AccountPageException("IDENTITY_MISMATCH", "Account response identity is invalid"); }
            catch(InvalidOperationException) { throw new AccountPageException("IDENTITY_MISMATCH", "Account response identity is invalid"); }
            Report("identity logged_in=" + (snapshot.LoggedIn ? "1" : "0") +
                " response_id_present=" + (!string.IsNullOrEmpty(responseUserId) ? "1" : "0") +
                " response_matches_sdk=" + ((responseUserId == snapshot.UserId) &&
                    !string.IsNullOrEmpty(responseUserId) ? "1" : "0"));
            // User info and snapshot are separate calls. Both must describe the
            // same positive account; otherwise presenting the snapshot as
            // verified would invite an identity-confusion refresh.
            if (snapshot.LoggedIn && (string.IsNullOrEmpty(responseUserId) || responseUserId == "0" || responseUserId != snapshot.UserId))
                throw new AccountPageException("IDENTITY_MISMATCH", "Account identity could not be verified");
            // Only a fully matched logged-in refresh records the verified id and resets logout
            // state. A logged-out snapshot is returned without either.
            if (snapshot.LoggedIn)
            {
                logout.ResetAfterVerifiedLogin();
                verifiedUserId = snapshot.UserId;
            }
            return snapshot;
        }

        /// <summary>
        /// Returns data.user_id_str only when it is a string of at most 128 ASCII digits; "12ab" or
        /// a numeric JSON value yields null. An empty string passes the digit check, because All is
        /// true on empty, but RefreshAsync rejects it for a logged-in snapshot. Bodies beyond the
        /// serializer's length limit are refused by the serializer.
        /// </summary>
        private static string ReadResponseUserId(string body)
        {
            var root = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 1048576 }
                .Deserialize<Dictionary<string, object>>(body);
            object data;
            if (root == null || !root.TryGetValue("data", out data)) return null;
            var fields = data as IDictionary<string, object>;
            if (fields == null || !fields.TryGetValue("user_id_str", out data)) return null;
            var text = data as string;
            return text != null && text.Length <= 128 && text.All(c => c >= '0' && c <= '9') ? text : null;
        }

        internal async Task<AccountLogoutResult> LogoutAsync()
        {
            dispatcher.VerifyAccess();
            if (closed) throw new OperationCanceledException("Account runtime closed");
            // Suppresses hint validation only while the logout runs, and finally clears it even on
            // failure.
            explicitLogout = true;
            try
            {
                return await logout.ExecuteAsync();
            }
            finally { explicitLogout = false; }
        }

        internal bool LogoutRemoteAccepted { get { return logout.RemoteAccepted; } }

        private async Task SendLogoutAsync()
        {
            // Before the remote call, identity is bumped, providers are fenced to a new epoch and
            // current providers are awaited. Old-epoch callbacks are therefore refused during the
            // logout request.
            ++identityRevision;
            await RetireProviderGenerationAsync();
            await providers.WaitCurrentAsync();
            var result = await requests.ExecuteAsync(() => sdk.SendAccountRequestAsync("/passport/web/logout/", 1, null,
                new Dictionary<string, string> { { "need_redirect", "0" } }), 4, 30000);
            MellaRix.Settings.App.Logging.SettingsLog.Account(
                MellaRix.Settings.App.Logging.SettingsLog.AccountStage.SdkLogout,
                result.HttpStatus >= 200 && result.HttpStatus < 300 && result.NetworkError == 0 &&
                    result.SdkStatus == 0 && result.BridgeStatus == 0 && result.AccountError == 0
                    ? MellaRix.Settings.App.Logging.SettingsLog.AccountResult.Success
                    : MellaRix.Settings.App.Logging.SettingsLog.AccountResult.Failed,
                result.HttpStatus, result.NetworkError, result.SdkStatus, result.BridgeStatus, result.AccountError);
            Report("logout http=" + result.HttpStatus + " network=" + result.NetworkError +
                " sdk=" + result.SdkStatus + " bridge=" + result.BridgeStatus + " account=" + result.AccountError);
            // Anything but a 2xx status with all error fields zero fails the logout.
            if ((result.BridgeStatus != 0) || (result.SdkStatus != 0) || (result.NetworkError != 0) ||
                (result.HttpStatus < 200) || (result.HttpStatus >= 300) || (result.AccountError != 0))
                throw new AccountPageException("LOGOUT_FAILED", "Account logout failed");
        }

        private Task RetireProviderGenerationAsync()
        {
            dispatcher.VerifyAccess();
            // A transition still running is shared instead of starting another. A finished or
            // failed one is replaced.
            if ((providerTransition != null) && !providerTransition.IsCompleted) return providerTransition;
            return providerTransition = AdvanceProvidersAsync();
        }

        private async Task AdvanceProvidersAsync()
        {
            // Cancel asynchronously: a provider must not observe "current" after
            // receiving an epoch whose command has not yet entered Task.
            await Task.Yield();
            // The new source is installed before the old one is cancelled, so providers started
            // from here get a fresh token.
            var retired = providerGeneration;
            providerGeneration = new CancellationTokenSource();
            retired.Cancel();
            try
            {
                // The SDK must return an epoch strictly above the current one. Otherwise the
                // transition faults, and account use stays blocked until another retirement
                // succeeds.
                var fence = await requests.ExecuteAsync(sdk.AdvanceProviderEpochAsync, 10, 30000);
                if ((fence.BridgeStatus != 0) || (fence.ProviderEpoch <= providerEpoch))
                    throw new AccountPageException("PROVIDER_FENCE_FAILED", "Account requests could not be isolated");
                providerEpoch = fence.ProviderEpoch;
                // Providers started before the epoch moved are awaited before the transition
                // completes.
                await providers.WaitCurrentAsync();
            }
            finally { retired.Dispose(); }
        }

        private async Task ValidateBeforeUseAsync()
        {
            // Shares a running validation. Failures are swallowed inside ValidateLogoutAsync, so
            // this can return normally with validation still pending.
            if (!validationPending) return;
            if ((logoutValidation == null) || logoutValidation.IsCompleted)
                logoutValidation = ValidateLogoutAsync();
            await logoutValidation;
        }

        private async Task ValidateLogoutAsync()
        {
            // SDK events and mutation completions arrive on this WPF thread.
            // Give their dispatcher posts and a possible local-only mutation a
            // chance to enter the request queue before validation mutates it.
            await Task.Yield();
            try
            {
                AccountSdkNativeClient.EventData snapshot;
                long observed;
                do
                {
                    // If logoutHints was 3 when a read began and a hint raised it to 4, the loop
                    // reads again.
                    observed = logoutHints;
                    snapshot = await requests.ExecuteAsync(sdk.ReadSnapshotAsync, 5, 30000);
                    if ((snapshot.BridgeStatus != 0) || (snapshot.SdkStatus != 0) || (snapshot.StorageError != 0))
                        throw new AccountPageException("ACCOUNT_STATE_PENDING", "Account state could not be checked");
                } while (observed != logoutHints);
                // A logged-in snapshot clears the hint only with a real id that matches the last
                // verified id, or when no id was verified yet.
                if (snapshot.LoggedIn)
                {
                    if (string.IsNullOrEmpty(snapshot.UserId) || snapshot.UserId == "0" ||
                        ((verifiedUserId != null) && (verifiedUserId != snapshot.UserId)))
                        throw new AccountPageException("ACCOUNT_STATE_PENDING", "Account state could not be checked");
                    validationPending = false;
                    Report("logout_hint current_sdk_logged_in=1");
                    LogoutValidationSucceeded?.Invoke();
                    return;
                }
                // A logged-out snapshot retires identity: the revision bumps and providers are
                // fenced. A second snapshot must still show logged out, with no new hints, before
                // LoggedOut fires.
                ++identityRevision;
                await RetireProviderGenerationAsync();
                snapshot = await requests.ExecuteAsync(sdk.ReadSnapshotAsync, 5, 30000);
                if ((snapshot.BridgeStatus != 0) || (snapshot.SdkStatus != 0) || (snapshot.StorageError != 0) ||
                    (observed != logoutHints) || snapshot.LoggedIn)
                    throw new AccountPageException("ACCOUNT_STATE_PENDING", "Account state changed during verification");
                verifiedUserId = null;
                validationPending = false;
                var loggedOut = LoggedOut;
                loggedOut?.Invoke();
            }
            catch (Exception)
            {
                // Failures leave validationPending set, which blocks account use until a later
                // validation succeeds. After close they are silent.
                if (!closed)
                {
                    Report("logout_hint verification_pending=1");
                    LogoutValidationPending?.Invoke();
                }
            }
        }

        internal async Task QuarantineAsync()
        {
            // Suspends first, so use is blocked and running providers see cancellation before the
            // epoch fence.
            SuspendAccountUse();
            // An external logout hint can require an SDK snapshot before the
            // bridge reports itself closed. Cancel provider answers first, then
            // settle native work while the identity remains quarantined.
            if (!closed) await RetireProviderGenerationAsync();
            // Cookies are cleared even when already closed. A false close result is reported as
            // incomplete cleanup.
            await cookies.ClearAsync();
            if (!await CloseAsync()) throw new AccountPageException("ACCOUNT_CLEANUP_PENDING", "Account cleanup is incomplete");
        }

        internal void SuspendAccountUse()
        {
            dispatcher.VerifyAccess();
            // Nothing in this class clears quarantine. The cancelled generation source stays in
            // place until a retirement replaces it.
            quarantined = true;
            ++identityRevision;
            providerGeneration.Cancel();
        }

        internal async Task ValidateForPageAsync()
        {
            await ValidateBeforeUseAsync();
            EnsureAccountUseAllowed();
        }

        private async Task ConfirmLoggedOutAsync()
        {
            // Unlike hint validation, a storage error alone does not fail this confirmation.
            var snapshot = await requests.ExecuteAsync(sdk.ReadSnapshotAsync, 5, 30000);
            Report("logout logged_in=" + (snapshot.LoggedIn ? "1" : "0"));
            if ((snapshot.BridgeStatus != 0) || (snapshot.SdkStatus != 0) || snapshot.LoggedIn)
                throw new AccountPageException("LOGOUT_FAILED", "Account logout was not confirmed");
            verifiedUserId = null;
        }

        internal async Task<IDictionary<string, string>> AuthorizeAsync(string url, IDictionary<string, string> headers)
        {
            await ValidateBeforeUseAsync();
            EnsureAccountUseAllowed();
            var result = await requests.ExecuteAsync(() => sdk.AuthorizeAsync(url, headers), 6, 30000);
            // Checked again because identity may have changed while the request ran.
            EnsureAccountUseAllowed();
            if ((result.BridgeStatus != 0) || (result.SdkStatus != 0))
                throw new AccountPageException("AUTHORIZE_FAILED", "Account authorization failed");
            return result.Headers;
        }

        internal async Task AfterResponseAsync(AccountNativeNetworkClient.Result response)
        {
            // No pending logout validation runs first, so a pending hint makes this throw.
            EnsureAccountUseAllowed();
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var header in response.Headers) headers[header.Key] = header.Value;
            string body;
            // Strict UTF-8 decoding. An invalid body is sent as an empty string, not with
            // replacement characters.
            try { body = new System.Text.UTF8Encoding(false, true).GetString(response.BodyBytes); }
            catch(System.Text.DecoderFallbackException) { body = string.Empty; }
            var result = await requests.ExecuteAsync(() => sdk.AfterResponseAsync(response.Url, response.Status,
                response.NetworkError, body, headers), 9, 30000);
            if ((result.BridgeStatus != 0) || (result.SdkStatus != 0) || (result.StorageError != 0))
                throw new AccountPageException("ACCOUNT_RESPONSE_FAILED", "Account response could not be processed");
        }

        private void EnsureAccountUseAllowed()
        {
            dispatcher.VerifyAccess();
            // Close reports as cancellation. Pending identity work and unfinished logout cleanup
            // report as account errors, checked in that order.
            if (closed) throw new OperationCanceledException("Account runtime closed");
            if (quarantined || validationPending || ((providerTransition != null) &&
                (!providerTransition.IsCompleted || providerTransition.IsFaulted || providerTransition.IsCanceled)))
                throw new AccountPageException("ACCOUNT_STATE_PENDING", "Account state requires verification or cleanup");
            if (logout.BlocksAccountUse) throw new AccountPageException("LOGOUT_CLEANUP_PENDING", "Account logout must finish before reuse");
        }

        // A shutdown event cannot be delivered to unmanaged code that is inside
        // a blocked callback. Bound only the managed wait; a faulted task still
        // propagates its exception normally.
        private static async Task<T> Deadline<T>(Task<T> task)
        {
            // On timeout the task keeps running; only this wait ends.
            if (await Task.WhenAny(task, Task.Delay(30000)) != task)
                throw new TimeoutException("Account SDK completion timed out");
            return await task;
        }
        internal Task<bool> CloseAsync()
        {
            dispatcher.VerifyAccess();
            // A confirmed cleanup permanently closes the runtime. A pending
            // close, or one that produced false, must never be replaced.
            if (closeTask != null &&
                (!closeTask.IsCompleted ||
                 (closeTask.Status == TaskStatus.RanToCompletion && closeTask.Result)))
                return closeTask;
            // Set before stopping, so Receive drops events and use is refused at once. A close
            // that finished with false, faulted or was cancelled falls through to here and stops
            // again.
            closed = true;
            requests.Close();
            started.TrySetCanceled();
            return closeTask = StopAsync();
        }

        internal bool RecoveryCloseCompleted
        {
            // True after any close that ran to completion, whatever boolean it returned, when the
            // SDK reports detaching with only storage failures.
            get { return closeTask != null && closeTask.Status == TaskStatus.RanToCompletion && sdk.DetachedWithStorageFailureOnly; }
        }

        private async Task<bool> StopAsync()
        {
            // Let callbacks that synchronously submitted native work finish
            // submitting before the native wrapper snapshots active callers.
            await Task.Yield();
            // This result is returned even when providers were not drained.
            bool success = await sdk.CloseAsync();
            // Never drain while callbacks remain attached: older cookie/network
            // callbacks may start a new provider if the native threads are
            // still live. A retryable close leaves providers active until a
            // later close confirms that the callback lifetime actually ended.
            if (sdk.CallbacksDetached) await providers.DrainAsync();
            return success;
        }
    }
}
