/*
 * Hosts an account web page in a WebView2 control inside its own window and answers the page's
 * JSON bridge messages with native work: metadata, signing, proxied HTTP requests, opening a
 * browser and closing. The window can be preloaded off screen, then presented, closed and, when
 * RetainAfterClose is set, reopened. Initialization runs once and builds the environment, the
 * navigation and resource policy hooks and the injected bridge script. Main-page navigations and
 * frame navigations bump generation counters and cancel per-frame tokens, so a bridge reply
 * produced for an older document is dropped. Closing hides the window, moves the page to
 * about:blank, waits for tracked bridge operations and then disposes unless the page is retained.
 */
using MellaRix.Settings.App.Logging;
using MellaRix.Settings.UI.Themes;
using MellaRix.Settings.ViewModels.Account;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Color = System.Windows.Media.Color;

namespace MellaRix.Settings.App.Account
{
    /// <summary>
    /// Owns one WebView2 and its window. Most members check the dispatcher or are raised by
    /// WebView2 and WPF events, so shared fields such as frames, operations and navigation are read
    /// and written on the UI thread.
    /// </summary>
    internal sealed class AccountPageSession
    {
        private readonly AccountPagePolicy policy;
        private readonly IDictionary<string, object> metadata;
        private readonly string profileDirectory;
        private readonly string runtimeDirectory;
        private readonly bool requirePrivateRuntime;
        private readonly string staticCacheDirectory;
        /// <summary>
        /// Starts as a disabled cache if loading has not finished when WebView2 is ready, and is
        /// swapped for the loaded cache by AdoptStaticCacheAsync.
        /// </summary>
        private AccountStaticAssetCache staticCache;
        /// <summary>
        /// Updated by every allowed main-frame NavigationStarting, so a later reload or
        /// PresentAsync without a URL goes back to the last allowed page rather than the
        /// constructor URL.
        /// </summary>
        private string initialUrl;
        private readonly AccountPageViewModel model;
        private readonly WebView2 web;
        private readonly AccountNativeNetworkClient network;
        private readonly Func<string, bool> openBrowser;
        /// <summary>
        /// The 2097152-character limit matches the length check in Receive, so any message that
        /// passes that check is within the serializer's limit.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2097152 };
        /// <summary>
        /// Stands for the top-level document; its Frame stays null, which is how replies choose
        /// Core rather than a child frame to post to.
        /// </summary>
        private readonly FrameState main = new FrameState();
        private readonly List<FrameState> frames = new List<FrameState>();
        /// <summary>
        /// Bridge tasks still running; close waits for all of them, and Receive refuses new work
        /// once 128 are in flight.
        /// </summary>
        private readonly HashSet<Task> operations = new HashSet<Task>();
        /// <summary>
        /// Allows one theme write at a time, so a late native call cannot interleave with a newer
        /// one.
        /// </summary>
        private readonly SemaphoreSlim themeUpdate = new SemaphoreSlim(1, 1);
        private Task initialization;
        private Task closeTask;
        private bool closing;
        private bool disposed;
        private bool clearingDocument;
        private Task preparation;
        /// <summary>
        /// Page generation, bumped on each allowed main navigation; HandleAsync compares it before
        /// replying.
        /// </summary>
        private long navigation;
        /// <summary>
        /// Identify the single successful closeModal reply that a later __closeAck must echo before
        /// the close is acknowledged.
        /// </summary>
        private string closeDocument, closeId;
        private FrameState closeFrame;
        private Task preload;
        private bool presented;
        private bool rendererFailed;
        private bool webInitialized;
        private bool browserExited;
        /// <summary>
        /// Counts QueuePageStateDisplay calls so that only the most recently queued dispatcher
        /// callback may raise PageStateDisplayed.
        /// </summary>
        private long displayRevision;
        private bool pageStateDisplayed;
        private DateTime lastSignDiagnostic;

        /// <summary>
        /// Requires both a present call and an actually visible window, so a hidden preloaded
        /// window never counts as presented.
        /// </summary>
        internal bool IsPresented => presented && Window.IsVisible;
        internal bool IsReady => model.IsReady;
        internal event Action<string> Diagnostic;
        internal AccountWebWindow Window { get; }
        internal CoreWebView2 Core => web.CoreWebView2;
        internal AccountCookieProvider Cookies { get; private set; }
        internal Func<Task> FinalizePageAsync { get; set; }
        internal Func<Task> BeforeFirstNavigationAsync { get; set; }
        internal Func<string, IDictionary<string, string>, Task<IDictionary<string, string>>> AuthorizeAsync { get; set; }
        internal Func<AccountNativeNetworkClient.Result, Task> AfterResponseAsync { get; set; }
        internal Func<CancellationToken, Task<IDictionary<string, object>>> MetadataAsync { get; set; }
        internal Func<AccountPageRequest, System.Threading.CancellationToken, Task<AccountBdmsSigner.Result>> SignAsync { get; set; }
        internal bool RetainAfterClose { get; set; }
        internal bool IsDisposed => disposed;
        internal bool IsClosing => closing;
        internal event Action<string> MethodObserved;
        internal event Action<string, string> BridgeFailed;
        internal event Action<string, Uri> TargetObserved;
        internal event Action<bool> NavigationFinished;
        internal event Action<Exception> CloseFailed;
        internal event Action CloseAcknowledged;
        internal event Action<Exception> InitializationFailed;
        internal event Action<bool> PageStateDisplayed;
        /// <summary>
        /// Completes at once when no close has started, so callers can await it without a null
        /// check.
        /// </summary>
        internal Task Closed => closeTask ?? Task.CompletedTask;

        internal AccountPageSession(Window owner, AccountPagePolicy policy, IDictionary<string, object> metadata,
            string initialUrl, string profileDirectory, AccountNativeNetworkClient network, Func<string, bool> openBrowser,
            string runtimeDirectory = null, bool requirePrivateRuntime = false, string staticCacheDirectory = null)
        {
            this.policy = policy;
            this.metadata = metadata;
            this.initialUrl = initialUrl;
            this.profileDirectory = profileDirectory;
            this.runtimeDirectory = runtimeDirectory;
            this.requirePrivateRuntime = requirePrivateRuntime;
            this.staticCacheDirectory = staticCacheDirectory;
            this.network = network;
            this.openBrowser = openBrowser;
            web = new WebView2();
            // The view model receives LoadAsync as its loader, so opening the model is what
            // initializes WebView2 and navigates.
            model = new AccountPageViewModel(LoadAsync);
            model.PropertyChanged += (_, e) =>
            {
                // Each state change clears the shown flag so the new Ready or Failed state is
                // reported once more.
                if (e.PropertyName == nameof(AccountPageViewModel.State))
                {
                    pageStateDisplayed = false;
                    // Before WebView2 exists the control stays visible; afterwards it is only
                    // shown once the page is ready, so a failed or loading page is covered by the
                    // window's own content.
                    web.Visibility = model.IsReady || !webInitialized
                        ? Visibility.Visible : Visibility.Hidden;
                    if (model.IsReady) QueuePageFocus();
                    QueuePageStateDisplay();
                }
            };
            Window = new AccountWebWindow(model);
            Window.PageBackgroundChanged += UpdateWebBackground;
            // Applies the current color at once because the event only reports later changes.
            UpdateWebBackground(Window.PageBackgroundColor);
            if (owner != null) Window.Owner = owner;
            ((ContentControl)Window.FindName("PageContent")).Content = web;
            Window.Closing += OnClosing;
            // Becoming visible may be the first moment a finished state can be reported, so
            // visibility changes retry the report.
            Window.IsVisibleChanged += (_, __) => QueuePageStateDisplay();
            ThemeManager.ThemeChanged += OnThemeChanged;
        }

        private void QueuePageStateDisplay()
        {
            // The counter is bumped even when the method returns early, which cancels any callback
            // queued before it.
            long revision = ++displayRevision;
            // Only settled states are reported, and only for a window that the user can see.
            if (closing || disposed || !IsPresented || Window.IsPreloading ||
                model.State != AccountPageState.Ready && model.State != AccountPageState.Failed) return;
            // Loaded priority runs after layout, so the report happens once the window has
            // rendered the new state; the checks are repeated because state may change before the
            // callback runs.
            Window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)(() =>
            {
                if (revision != displayRevision || closing || disposed || !IsPresented ||
                    Window.IsPreloading || pageStateDisplayed) return;
                pageStateDisplayed = true;
                PageStateDisplayed?.Invoke(model.IsReady);
            }));
        }

        private void UpdateWebBackground(Color color)
        {
            if (disposed) return;
            try
            {
                // WPF and System.Drawing colors both carry 0–255 channels, so the alpha, red,
                // green and blue values copy over directly.
                web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
            }
            catch (Exception ex) when (ex is COMException || ex is InvalidOperationException) { }
        }

        private void QueuePageFocus()
        {
            // Input priority lets pending layout and activation settle first; focus is only taken
            // when the page is ready, visible, active and WebView2 exists.
            Window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() =>
            {
                if (closing || disposed || !presented || Window.IsPreloading || !model.IsReady ||
                    !Window.IsVisible || !Window.IsActive ||
                    web.Visibility != Visibility.Visible || Core == null) return;
                try { web.Focus(); }
                catch (Exception ex) when (ex is COMException || ex is InvalidOperationException) { }
            }));
        }

        /// <summary>
        /// Runs as an event handler, so every exception is swallowed here rather than reaching the
        /// theme manager.
        /// </summary>
        private async void OnThemeChanged(object sender, EventArgs e)
        {
            try
            {
                if (disposed || rendererFailed) return;
                await ApplyThemeAsync();
            }
            catch { }
        }

        private async Task ApplyThemeAsync(System.Threading.CancellationToken cancellation = default)
        {
            // The linked source lets either the caller's token or the 250ms deadline stop the core
            // update.
            using (System.Threading.CancellationTokenSource limit = System.Threading.CancellationTokenSource
                .CreateLinkedTokenSource(cancellation))
            {
                limit.CancelAfter(250);
                // A superseded theme may ignore cancellation. Race only the result,
                // while the next theme waits for this serialized operation itself.
                Task update = ApplyThemeCoreAsync(limit.Token);
                // The delay uses only the caller's token, so cancelling the caller completes the
                // race early and takes the else path, where the final check throws.
                Task completed = await Task.WhenAny(update, Task.Delay(250, cancellation));
                if (completed == update)
                {
                    try { await update; }
                    // The caller's token wins; limit.IsCancellationRequested cannot
                    // distinguish this from the 250ms deadline once it is cancelled.
                    catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { }
                }
                else
                {
                    // Cancels the still-running update and leaves it observed in the background so
                    // its failure is not unobserved.
                    limit.Cancel();
                    ObserveThemeAsync(update);
                }
                // Converts a caller cancellation into OperationCanceledException even when the
                // update itself finished in time.
                cancellation.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Awaits a task only to absorb its exception; callers use it for work they no longer wait
        /// for.
        /// </summary>
        private static async Task ObserveThemeAsync(Task update)
        {
            try { await update; }
            catch { }
        }

        private async Task ApplyThemeCoreAsync(System.Threading.CancellationToken cancellation)
        {
            try
            {
                // Waiting on the semaphore can be cancelled by the 250ms deadline; in that case
                // nothing was acquired, so the method returns before the finally that releases.
                await themeUpdate.WaitAsync(cancellation);
            }
            catch (OperationCanceledException) { return; }
            try
            {
                cancellation.ThrowIfCancellationRequested();
                if (disposed || Core == null || rendererFailed) return;
                bool dark;
                // A late native setting cannot be cancelled. Re-sample once after it
                // returns so the current UI state is the last write.
                do
                {
                    // Example: the theme is light when sampled, dark is set by the time the
                    // DevTools call returns; the loop sees the change and writes dark as well.
                    dark = ThemeManager.IsDark;
                    Core.Profile.PreferredColorScheme = dark
                        ? CoreWebView2PreferredColorScheme.Dark
                        : CoreWebView2PreferredColorScheme.Light;
                    // Setting the profile scheme alone is complemented by emulating the
                    // prefers-color-scheme media feature for the current page.
                    await Core.CallDevToolsProtocolMethodAsync(
                        "Emulation.setEmulatedMedia", "{\"features\":[{\"name\":\"prefers-color-scheme\",\"value\":\""
                        + (dark ? "dark" : "light") + "\"}]}");
                    cancellation.ThrowIfCancellationRequested();
                    if (disposed || rendererFailed) return;
                } while (dark != ThemeManager.IsDark);
                // Calls the page's theme hook only if the page has defined it, so pages without
                // the bridge script are unaffected.
                await Core.ExecuteScriptAsync(
                    "window.__flow_account_update_theme && window.__flow_account_update_theme()");
            }
            finally { themeUpdate.Release(); }
        }

        internal void Show()
        {
            // Setting presented before Show makes the visibility handler's state report see a
            // presented window.
            presented = true;
            Window.Show();
            Window.AcquireOwner();
        }

        /// <summary>
        /// Memoized, so repeated preload or present calls share one load until PresentAsync or
        /// ReopenAsync clears it.
        /// </summary>
        internal Task PreloadAsync()
        {
            return preload ?? (preload = PreloadCoreAsync());
        }

        private async Task PreloadCoreAsync()
        {
            if (closing || disposed) return;
            Stopwatch timer = Stopwatch.StartNew();
            // Only a not-yet-presented window is parked off screen; a window already shown keeps
            // its place.
            if (!presented)
            {
                Window.IsPreloading = true;
                Window.ShowActivated = false;
                Window.WindowStartupLocation = WindowStartupLocation.Manual;
                // Keep the unfinished page off the visible desktop while preloading.
                Window.Left = SystemParameters.VirtualScreenLeft - Window.Width - 100;
                Window.Top = SystemParameters.VirtualScreenTop - Window.Height - 100;
            }
            // The load is started before Show so that showing the window does not wait on it; Show
            // is still needed for WebView2 to get a host window.
            Task load = model.OpenAsync();
            Window.Show();
            await load;
            Diagnostic?.Invoke("page_preload_ms=" + timer.ElapsedMilliseconds
                + " ready=" + (model.IsReady ? "1" : "0"));
        }

        internal async Task PresentAsync(string url = null)
        {
            // A different URL discards the current load and navigation so the memoized preload
            // restarts with the new address.
            if (!closing && !disposed && url != null && initialUrl != url)
            {
                initialUrl = url;
                model.Close();
                Core?.Stop();
                preload = null;
            }
            if (closing || disposed) return;
            Window.IsPreloading = false;
            Window.ShowActivated = true;
            if (Window.Owner != null)
            {
                // Do not rely on WPF returning an invalid manual startup position to
                // CenterOwner after an early off-screen preload.
                Window.Left = Window.Owner.Left + (Window.Owner.ActualWidth - Window.Width) / 2;
                Window.Top = Window.Owner.Top + (Window.Owner.ActualHeight - Window.Height) / 2;
            }
            presented = true;
            // Cleared so the state the user now sees is reported again, even if it was reached
            // during preloading.
            pageStateDisplayed = false;
            Task load = PreloadAsync();
            Window.Show();
            Window.AcquireOwner();
            Window.Activate();
            QueuePageStateDisplay();
            await load;
            // Focus is requested again after loading because the state-change focus may have run
            // while the window was still inactive.
            QueuePageFocus();
        }

        internal async Task ReopenAsync(string url)
        {
            Window.Dispatcher.VerifyAccess();
            // A page that disposes itself on close has no WebView2 left to reuse.
            if (disposed || !RetainAfterClose) throw new InvalidOperationException("Account page cannot be reused");
            Task previousClose = closeTask;
            // Waits for an earlier close to finish so its blank navigation and operation waits
            // cannot overlap the new load.
            if (previousClose != null) await previousClose;
            initialUrl = url;
            closeTask = null;
            // Clearing closing re-enables navigation, bridge messages and caching that close had
            // blocked.
            closing = false;
            model.Close();
            preload = null;
            await PresentAsync();
        }

        internal Task InitializeAsync()
        {
            Window.Dispatcher.VerifyAccess();
            // The first task is cached, including a faulted one, so every caller awaits the same
            // single initialization and sees the same failure.
            return initialization ?? (initialization = InitializeCheckedAsync());
        }

        private async Task InitializeCheckedAsync()
        {
            try { await InitializeCoreAsync(); }
            catch (Exception ex)
            {
                // Listeners are told before the exception continues to the awaiting caller.
                InitializationFailed?.Invoke(ex);
                throw;
            }
        }

        private async Task InitializeCoreAsync()
        {
            // The asset cache opens in parallel with creating the WebView2 environment.
            Task<AccountStaticAssetCache> cacheLoading = AccountStaticAssetCache.OpenAsync(staticCacheDirectory);
            if (requirePrivateRuntime) PrivateWebViewRuntime.Configure(runtimeDirectory);
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                runtimeDirectory, profileDirectory, new CoreWebView2EnvironmentOptions(null, null, null, false)
                { Language = "zh-CN" });
            CoreWebView2ControllerOptions options = environment.CreateCoreWebView2ControllerOptions();
            options.ProfileName = "AccountPreview";
            options.IsInPrivateModeEnabled = true;
            await web.EnsureCoreWebView2Async(environment, options);
            // Uses the cache only if it is already loaded; otherwise a disabled cache serves
            // requests until the load completes.
            staticCache = cacheLoading.Status == TaskStatus.RanToCompletion ? cacheLoading.Result : AccountStaticAssetCache.Disabled();
            // Not awaited: it swaps in the loaded cache whenever the load finishes.
            AdoptStaticCacheAsync(cacheLoading);
            if (requirePrivateRuntime) PrivateWebViewRuntime.VerifyProcess(
                runtimeDirectory, checked((int)web.CoreWebView2.BrowserProcessId));
            // From here the state handler is allowed to hide the control while the page is not
            // ready.
            webInitialized = true;
            Core.Profile.PreferredColorScheme = ThemeManager.IsDark
                ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;
            // Cookies are created after the controller exists because the provider needs the core
            // cookie manager.
            Cookies = new AccountCookieProvider(Window.Dispatcher, Core.CookieManager, policy);
            Core.Settings.AreDevToolsEnabled = false;
            Core.Settings.AreDefaultContextMenusEnabled = false;
            Core.Settings.AreHostObjectsAllowed = false;
            Core.Settings.IsStatusBarEnabled = false;
            // Permission prompts, new windows and downloads are refused outright so the page stays
            // inside this one host.
            Core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            Core.NewWindowRequested += (_, e) => e.Handled = true;
            Core.DownloadStarting += (_, e) => e.Cancel = true;
            // The internal empty-page transition during close must not retarget the page.
            Core.NavigationStarting += (_, e) =>
            {
                // During the close sequence the blank page is let through without counting as a
                // navigation, so it neither changes initialUrl nor invalidates frames twice.
                if (closing && clearingDocument && e.Uri == "about:blank") return;
                if (closing || !policy.CanNavigate(e.Uri)) { e.Cancel = true; return; }
                // An accepted navigation becomes the URL used for later reloads, and the
                // generation bump orphans all replies still pending for the old document.
                initialUrl = e.Uri;
                navigation++;
                Invalidate(main);
                foreach (FrameState frame in frames) Invalidate(frame);
            };
            Core.FrameNavigationStarting += (_, e) =>
            {
                // Frames may load about:blank even when the policy would not allow it as a
                // resource.
                if (!policy.CanLoadResource(e.Uri) && e.Uri != "about:blank") e.Cancel = true;
            };
            Core.FrameCreated += (_, e) =>
            {
                // Each child frame gets its own generation, pending ids and cancellation source so
                // its replies are judged separately from the main page.
                FrameState frame = new FrameState { Frame = e.Frame };
                frames.Add(frame);
                e.Frame.NavigationStarting += (frameSender, frameEvent) => Invalidate(frame);
                e.Frame.Destroyed += (frameSender, frameEvent) =>
                {
                    // Marks the frame before invalidating so a reply finishing at the same time
                    // sees it as gone and is not posted.
                    frame.Destroyed = true;
                    Invalidate(frame);
                    frame.Cancellation.Dispose();
                    frames.Remove(frame);
                };
                e.Frame.WebMessageReceived += (frameSender, message) => Receive(frame, message);
            };
            Core.WebMessageReceived += (_, message) => Receive(main, message);
            Core.NavigationCompleted += (_, e) =>
            {
                // Cancelled navigations are expected when a newer navigation or Stop replaces one,
                // so they do not mark the page as failed.
                if (!closing && !disposed && !e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                {
                    SettingsLog.Account(SettingsLog.AccountStage.Navigation,
                        SettingsLog.AccountResult.Failed, (int)e.WebErrorStatus);
                    model.ReportPageFailure();
                }
                NavigationFinished?.Invoke(e.IsSuccess);
            };
            Core.SourceChanged += async (_, __) =>
            {
                // Only allowed pages get the layout hook, and failures of the script call are
                // ignored.
                if (closing || disposed || !policy.CanNavigate(Core.Source)) return;
                try { await Core.ExecuteScriptAsync("window.__flow_account_update_layout && window.__flow_account_update_layout()"); }
                catch { }
            };
            Core.ProcessFailed += (_, e) =>
            {
                // Other failure kinds, such as frame or utility process failures, are ignored
                // here.
                if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited &&
                    e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited &&
                    e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessUnresponsive) return;
                if (!closing && !disposed)
                    SettingsLog.Account(SettingsLog.AccountStage.PageProcess,
                        SettingsLog.AccountResult.Failed, (int)e.ProcessFailedKind);
                rendererFailed = true;
                // After the browser process exits Core can no longer be stopped or navigated, so
                // close and NavigateAsync check this flag.
                browserExited = e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited;
                if (!closing && !disposed) model.ReportPageFailure();
                NavigationFinished?.Invoke(false);
            };
            // The wildcard filter routes every request of every context through
            // WebResourceRequested.
            Core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            Core.WebResourceRequested += (_, e) =>
            {
                // Disallowed resources get an empty 403 response instead of reaching the network.
                if (!policy.CanLoadResource(e.Request.Uri))
                    e.Response = environment.CreateWebResourceResponse(new MemoryStream(), 403, "Blocked", "");
                else if (e.ResourceContext == CoreWebView2WebResourceContext.Document
                    && policy.CanNavigate(e.Request.Uri))
                    e.Request.Headers.SetHeader("x-flow-env", "mellarix");
                else if (!closing && (e.ResourceContext == CoreWebView2WebResourceContext.Script
                    || e.ResourceContext == CoreWebView2WebResourceContext.Stylesheet)
                    && CanCacheRequest(e.Request))
                {
                    // A hit is answered from memory with the stored headers; a miss lets the
                    // request go to the network, where OnStaticResourceReceived may capture it.
                    AccountStaticAssetCache.Entry cached = staticCache.Find(e.Request.Uri);
                    if (cached != null)
                    {
                        e.Response = environment.CreateWebResourceResponse(
                            new MemoryStream(cached.Body, false), 200, "OK", cached.Headers);
                        // A listener's exception must not escape the WebView2 callback.
                        try { Diagnostic?.Invoke("static_cache_hit=1"); }
                        catch { }
                    }
                }
            };
            Core.WebResourceResponseReceived += OnStaticResourceReceived;
            // The bridge script is embedded in the assembly and registered for every new document,
            // with the aid placeholder replaced by the JSON form of the metadata value.
            using (Stream stream = typeof(AccountPageSession).Assembly.GetManifestResourceStream(
                "MellaRix.Settings.App.Account.AccountPageBridge.js"))
            using (StreamReader reader = new StreamReader(stream))
                await Core.AddScriptToExecuteOnDocumentCreatedAsync(reader.ReadToEnd()
                    .Replace("__ACCOUNT_AID__", json.Serialize(metadata["aid"])));
        }

        /// <summary>
        /// A request is cacheable only as a plain GET on an eligible URL with no credentials,
        /// partial-range or cache-control headers, so cached bodies never depend on the user or a
        /// byte range.
        /// </summary>
        private static bool CanCacheRequest(CoreWebView2WebResourceRequest request)
        {
            if (request.Method != "GET" || !AccountStaticAssetCache.EligibleUrl(request.Uri)) return false;
            foreach (string name in new[] { "Cookie", "Authorization", "Proxy-Authorization", "x-tt-token", "Range", "If-Range", "Cache-Control", "Pragma" })
                if (request.Headers.Contains(name)) return false;
            return true;
        }

        /// <summary>
        /// async void because it is a WebView2 event handler; every failure ends in the catch, and
        /// the finally releases the capture slot taken by BeginCapture.
        /// </summary>
        private async void OnStaticResourceReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            string url = null;
            bool capturing = false;
            try
            {
                if (closing || disposed || !CanCacheRequest(e.Request)) return;
                url = e.Request.Uri;
                Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, string> header in e.Response.Headers)
                {
                    // A response with the same header twice under case-insensitive comparison is
                    // not cached, since one dictionary entry could not hold both values.
                    if (headers.ContainsKey(header.Key)) return;
                    headers.Add(header.Key, header.Value);
                }
                string type; DateTime expires;
                // The cache decides from URL, status and headers whether the response qualifies
                // and supplies its content type and expiry.
                if (!AccountStaticAssetCache.TryResponse(url, e.Response.StatusCode, headers, out type, out expires)) return;
                string rawLength; int length;
                // A declared Content-Length is required, and MaxAssetBytes (4 MiB) is the upper
                // limit.
                if (!headers.TryGetValue("Content-Length", out rawLength) || !int.TryParse(rawLength, out length) || length <= 0 || length > AccountStaticAssetCache.MaxAssetBytes) return;
                // BeginCapture returning false means this URL is already being captured or cannot
                // be, so only one capture per URL runs.
                if (!staticCache.BeginCapture(url)) return;
                capturing = true;
                Task<Stream> content = e.Response.GetContentAsync();
                // A content task that completes after the timeout is still
                // observed and released, and its capture is ended then.
                if (await Task.WhenAny(content, Task.Delay(3000)) != content)
                {
                    DisposeLateContentAsync(content, staticCache, url);
                    // Ownership of EndCapture passes to DisposeLateContentAsync, so the finally
                    // must not end the capture a second time.
                    capturing = false;
                    return;
                }
                using (Stream stream = await content)
                {
                    if (stream == null || closing || disposed) return;
                    // The synchronous read runs off the UI thread; returning null aborts once the
                    // buffer would pass the size cap.
                    byte[] body = await Task.Run(() =>
                    {
                        using (MemoryStream buffer = new MemoryStream())
                        {
                            byte[] chunk = new byte[8192];
                            int read;
                            while ((read = stream.Read(chunk, 0, chunk.Length)) != 0)
                            {
                                if (buffer.Length + read > AccountStaticAssetCache.MaxAssetBytes) return null;
                                buffer.Write(chunk, 0, read);
                            }
                            return buffer.ToArray();
                        }
                    });
                    if (body == null || body.Length == 0 || closing || disposed) return;
                    string encoding;
                    // The length check applies only to unencoded bodies, since an encoded body's
                    // byte count may differ from its declared length.
                    if (!headers.TryGetValue("Content-Encoding", out encoding) || encoding == "identity")
                        if (body.Length != length) return;
                    // Reject binary data and residual gzip content.
                    if (body.Any(value => value == 0) || body.Length >= 2 && body[0] == 0x1F && body[1] == 0x8B) return;
                    // The strict decoder throws on invalid UTF-8, and the surrounding catch turns
                    // that into skipping the save; the count itself is unused.
                    new UTF8Encoding(false, true).GetCharCount(body);
                    await staticCache.SaveAsync(new AccountStaticAssetCache.Entry { Url = url, ContentType = type, Expires = expires, Body = body });
                }
            }
            catch { return; }
            finally
            {
                if (capturing) staticCache.EndCapture(url);
            }
        }

        private async Task AdoptStaticCacheAsync(Task<AccountStaticAssetCache> loading)
        {
            // The disposed check stops a late load from replacing the cache of a page that has
            // already been torn down.
            AccountStaticAssetCache cache = await loading;
            if (!disposed) staticCache = cache;
        }

        /// <summary>
        /// Static and given the cache and URL explicitly, so it ends the right capture even after
        /// the session has moved on.
        /// </summary>
        private static async Task DisposeLateContentAsync(Task<Stream> content, AccountStaticAssetCache cache, string url)
        {
            try { using (await content) { } }
            catch { }
            finally { cache.EndCapture(url); }
        }

        private async Task<AccountPageState> LoadAsync(CancellationToken cancellation)
        {
            // Initialization is shared, so a second load after close reuses the same WebView2.
            await InitializeAsync();
            web.Visibility = Visibility.Hidden;
            // The preparation task is created once and reused by every later load and awaited
            // again by close.
            if (preparation == null) preparation = BeforeFirstNavigationAsync == null
                ? Task.CompletedTask : BeforeFirstNavigationAsync();
            await preparation;
            cancellation.ThrowIfCancellationRequested();
            // Reaching Ready requires the navigation to succeed; NavigateAsync throws otherwise
            // and the model receives that failure.
            await NavigateAsync(initialUrl, cancellation);
            return AccountPageState.Ready;
        }

        internal async Task NavigateAsync(string url, System.Threading.CancellationToken cancellation = default)
        {
            Window.Dispatcher.VerifyAccess();
            // A dead browser process cannot navigate, so this case is reported like a forbidden
            // URL before touching Core.
            if (closing || disposed || browserExited || !policy.CanNavigate(url))
                throw new AccountPageException("FORBIDDEN_URL", "Navigation is not allowed");
            // A theme that cannot be applied does not block navigation; cancellation and other
            // exceptions still propagate.
            try { await ApplyThemeAsync(cancellation); }
            catch (Exception themeFailure) when (themeFailure is COMException
                || themeFailure is InvalidOperationException) { }
            cancellation.ThrowIfCancellationRequested();
            if (closing || disposed) throw new OperationCanceledException();
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            ulong navigationId = 0;
            // The starting handler records the id of the navigation that Navigate causes, and the
            // completion handler matches only that id.
            EventHandler<CoreWebView2NavigationStartingEventArgs> starting = (_, e) => navigationId = e.NavigationId;
            EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = (_, e) =>
            {
                if (e.NavigationId == navigationId) completion.TrySetResult(e.IsSuccess);
            };
            Core.NavigationStarting += starting;
            Core.NavigationCompleted += handler;
            try
            {
                Core.Navigate(url);
                // A concurrent CloseAsync may already own WebView2. Cancel only
                // this await; close cleanup still observes the navigation task.
                using (cancellation.Register(() => completion.TrySetCanceled()))
                {
                    // A failed completion throws; a success clears the renderer-failure flag since
                    // a working renderer has just loaded the page.
                    if (!await completion.Task) throw new AccountPageException("NAVIGATION_FAILED", "Page navigation failed");
                    rendererFailed = false;
                    // The theme is reapplied for the new document without making the navigation
                    // wait for it.
                    ObserveThemeAsync(ApplyThemeAsync(cancellation));
                }
            }
            finally
            {
                // The handlers are removed even on failure or cancellation, so they do not build
                // up across navigations.
                Core.NavigationCompleted -= handler;
                Core.NavigationStarting -= starting;
            }
        }

        private void Receive(FrameState frame, CoreWebView2WebMessageReceivedEventArgs message)
        {
            // Messages arriving during close or from a destroyed frame are dropped without any
            // reply.
            if (closing || frame.Destroyed) return;
            try
            {
                // Oversized messages are dropped before parsing.
                if (message.WebMessageAsJson.Length > 2097152) return;
                Dictionary<string, object> root = json.Deserialize<Dictionary<string, object>>(message.WebMessageAsJson);
                if (root == null || !root.ContainsKey("bridge") ||
                    !Equals(root["bridge"], "flow-account")) return;
                string id = AccountPagePolicy.RequiredText(root, "id");
                string document = AccountPagePolicy.RequiredText(root, "document");
                string method = AccountPagePolicy.RequiredText(root, "name");
                // Example: a frame that already has 64 pending calls, or a session with 128
                // running operations, gets no reply until earlier calls finish.
                if (id.Length > 128 || document.Length > 128 || frame.PendingIds.Count >= 64 || operations.Count >= 128) return;
                // An origin the policy does not allow still gets a reply, so the caller's promise
                // fails instead of hanging.
                if (!policy.CanBridge(message.Source))
                {
                    string forbidden = json.Serialize(new
                    {
                        bridge = "flow-account",
                        document,
                        id,
                        success = false,
                        error = new { code = "FORBIDDEN_ORIGIN", message = "Frame origin is not allowed" }
                    });
                    if (frame.Frame == null) Core.PostWebMessageAsJson(forbidden);
                    else frame.Frame.PostWebMessageAsJson(forbidden);
                    return;
                }
                if (method == "__closeAck")
                {
                    // The acknowledgement only counts if it names the same frame, document and id
                    // that received the successful closeModal reply.
                    if (frame == closeFrame && document == closeDocument && id == closeId)
                    {
                        CloseAcknowledged?.Invoke();
                        ObserveCloseAsync();
                    }
                    return;
                }
                // The key makes one id unique per document; a repeated key while the first call is
                // pending is ignored.
                string key = document + ":" + id;
                if (!frame.PendingIds.Add(key)) return;
                object rawParameters;
                IDictionary<string, object> parameters = root.TryGetValue("params", out rawParameters)
                    ? rawParameters as IDictionary<string, object> : null;
                // A malformed params shape is method-specific; keep the bounded
                // response in the method handler rather than an unhandled callback.
                Track(HandleAsync(frame, id, document, method, parameters ?? new Dictionary<string, object>(), key));
            }
            catch { }
        }

        // Results are bound to the frame and navigation generations.
        private async Task HandleAsync(FrameState frame, string id, string document, string name,
            IDictionary<string, object> parameters, string key)
        {
            // Generations and token are captured at the start so that a navigation during the
            // await makes the reply stale and cancels the work.
            long pageGeneration = navigation;
            long frameGeneration = frame.Generation;
            System.Threading.CancellationToken cancellation = frame.Cancellation.Token;
            bool success = true, requestClose = false;
            object result;
            try
            {
                object rawUrl;
                Uri targetUrl;
                // Observers learn the target URL of request-type calls before the call runs, even
                // if it later fails.
                if ((name == "request" || name == "signRequest")
                    && parameters.TryGetValue("url", out rawUrl) && rawUrl is string
                    && Uri.TryCreate((string)rawUrl, UriKind.Absolute, out targetUrl))
                    TargetObserved?.Invoke(name, targetUrl);
                switch (name)
                {
                    case "getMetadata":
                        // Without a live provider the constructor metadata is returned; a copy is
                        // made so adding the window size does not change the source.
                        IDictionary<string, object> liveMetadata = MetadataAsync == null
                            ? metadata : await MetadataAsync(cancellation);
                        cancellation.ThrowIfCancellationRequested();
                        result = new Dictionary<string, object>(liveMetadata)
                        { ["initWindowStyle"] = new { width = (int)Window.Width, height = (int)Window.Height } };
                        break;
                    case "setModalStyle":
                        result = new { };
                        break;
                    case "signRequest":
                        result = await SignRequestAsync(policy.ParseRequest(parameters, true), cancellation);
                        break;
                    case "request":
                        result = await RequestAsync(policy.ParseRequest(parameters, false), cancellation);
                        break;
                    case "closeModal":
                        // A preloaded page has not been shown, so it may not ask to close.
                        if (Window.IsPreloading)
                            throw new AccountPageException("NOT_PRESENTED", "Account page has not been opened");
                        if (frame != main) throw new AccountPageException("FORBIDDEN_ORIGIN",
                            "Only the main frame may close the page");
                        result = new { };
                        requestClose = true;
                        break;
                    case "openUrlInBrowser":
                        string url = AccountPagePolicy.RequiredText(parameters, "url");
                        if (!AccountPagePolicy.CanOpenBrowser(url)) throw new AccountPageException("FORBIDDEN_URL",
                            "Browser URL is not allowed");
                        // openBrowser returning false is reported as a distinct error code.
                        if (!openBrowser(url)) throw new AccountPageException("OPEN_FAILED", "Browser could not be opened");
                        result = new { };
                        break;
                    default:
                        throw new AccountPageException("UNSUPPORTED_METHOD", "Unsupported bridge method");
                }
                // Only reached when the method succeeded; failures raise BridgeFailed instead.
                MethodObserved?.Invoke(name);
            }
            catch (Exception exception)
            {
                success = false;
                AccountPageException page = exception as AccountPageException;
                // A missing device id during metadata marks the page failed, but only for the
                // current main document of an open page.
                if (name == "getMetadata" && page?.Code == "DEVICE_ID_UNAVAILABLE"
                    && frame == main && !closing && !frame.Destroyed
                    && navigation == pageGeneration && frame.Generation == frameGeneration)
                    model.ReportPageFailure();
                BridgeFailed?.Invoke(name, page?.Code ?? "REQUEST_FAILED");
                result = new
                {
                    code = page?.Code ?? (exception is OperationCanceledException ? "CANCELLED" : "REQUEST_FAILED"),
                    message = (page != null ? page.Message : null) ?? "Native operation failed"
                };
            }
            finally
            {
                // A stale call must not remove a key, because Invalidate has already cleared the
                // set and a newer call may have reused the same key.
                if (navigation == pageGeneration && frame.Generation == frameGeneration) frame.PendingIds.Remove(key);
            }
            // Replies for a closed, destroyed or renavigated frame are discarded so they cannot
            // reach a newer document.
            if (closing || frame.Destroyed || navigation !=
                pageGeneration || frame.Generation != frameGeneration) return;
            // Accept close only from the exact DOM invocation that successfully
            // returned, allowing the page's own acknowledgement to prove arrival.
            if (requestClose && success) { closeFrame = frame; closeId = id; closeDocument = document; }
            // The reply carries requestClose so the page knows whether to send __closeAck.
            string response = json.Serialize(new
            {
                bridge = "flow-account",
                document,
                id,
                success,
                result,
                requestClose
            });
            try
            {
                // Posting can fail if the frame or WebView2 went away between the checks and this
                // call.
                if (frame.Frame == null) Core.PostWebMessageAsJson(response);
                else frame.Frame.PostWebMessageAsJson(response);
            }
            catch { }
        }

        private async Task<object> RequestAsync(AccountPageRequest request, System.Threading.CancellationToken cancellation)
        {
            if (network == null) throw new AccountPageException("UNAVAILABLE", "Native network is unavailable");
            // The stored cookie for the target URL replaces any Cookie header the page supplied.
            string storedCookie = await Cookies.ReadAsync(request.Url);
            cancellation.ThrowIfCancellationRequested();
            IDictionary<string, string> requestHeaders = request.Headers;
            if (!string.IsNullOrEmpty(storedCookie)) requestHeaders["Cookie"] = storedCookie;
            // The authorizer may return a completely new header set, which is what is then sent.
            if (AuthorizeAsync != null) requestHeaders = await AuthorizeAsync(request.Url, requestHeaders);
            cancellation.ThrowIfCancellationRequested();
            AccountNativeNetworkClient.Result response = await network.SendWebAsync(
                request.Url, request.Method, request.Body, requestHeaders, cancellation);
            cancellation.ThrowIfCancellationRequested();
            try
            {
                // Only responses that set cookies are written back to the cookie store.
                if (response.Headers.Any(h => h.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)))
                    await Cookies.ApplyAsync(response.Url, response.Headers, cancellation);
            }
            finally
            {
                // The after-response hook runs even when cookie storage throws, unless the call
                // has been cancelled.
                if (!cancellation.IsCancellationRequested && AfterResponseAsync != null)
                    await AfterResponseAsync(response);
            }
            cancellation.ThrowIfCancellationRequested();
            // Error -310 with a 3xx status is passed through to the page.
            if (response.NetworkError != 0 && (response.NetworkError != -310
                || response.Status < 300 || response.Status >= 400))
                throw new AccountPageException("NETWORK_ERROR", "Native network request failed");
            // Bodies that are not valid UTF-8 are returned as base64.
            string bodyText;
            string bodyEncoding;
            try
            {
                // The strict decoder throws on invalid bytes instead of substituting characters,
                // which triggers the base64 fallback.
                bodyText = new UTF8Encoding(false, true).GetString(response.BodyBytes);
                bodyEncoding = "utf8";
            }
            catch (DecoderFallbackException)
            {
                bodyText = Convert.ToBase64String(response.BodyBytes);
                bodyEncoding = "base64";
            }
            return new
            {
                url = response.Url,
                status = response.Status,
                ok = response.Status >= 200 && response.Status < 300,
                headers = response.Headers
                    .Where(h => !SensitiveHeader(h.Key))
                    .Select(h => new { name = h.Key, value = h.Value })
                    .ToArray(),
                body = bodyText,
                bodyEncoding = bodyEncoding
            };
        }

        private async Task<object> SignRequestAsync(AccountPageRequest request, System.Threading.CancellationToken cancellation)
        {
            IDictionary<string, string> headers = new Dictionary<string, string>();
            // Status starts at 3 and stays so when no signer is set; any signer exception other
            // than cancellation sets 11, and headers stay empty unless the signer returns 0.
            int status = 3;
            try
            {
                cancellation.ThrowIfCancellationRequested();
                if (SignAsync != null)
                {
                    AccountBdmsSigner.Result signed = await SignAsync(request, cancellation);
                    status = signed.Status;
                    if (status == 0) headers = signed.Headers;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { status = 11; }
            cancellation.ThrowIfCancellationRequested();
            // Degraded signing is reported at most once per 60 seconds, and the page still
            // receives an empty header set.
            if (status != 0
                && DateTime.UtcNow - lastSignDiagnostic >= TimeSpan.FromSeconds(60))
            {
                lastSignDiagnostic = DateTime.UtcNow;
                Diagnostic?.Invoke("bdms_sign_degraded status=" + status);
            }
            return new { headers };
        }

        /// <summary>
        /// Matches exact names and any name containing the listed words; for example x-tt-token is
        /// hidden because it contains token.
        /// </summary>
        private static bool SensitiveHeader(string name)
        {
            name = name.ToLowerInvariant();
            return name == "cookie" || name == "set-cookie" || name == "authorization" ||
                name == "proxy-authorization" ||
                new[] { "token", "session", "secret", "signature" }.Any(name.Contains);
        }

        private void Track(Task task)
        {
            // Callers run on the UI thread, so the set needs no lock.
            operations.Add(task);
            ObserveAsync(task);
        }

        /// <summary>
        /// Absorbs the task's exception and removes it from operations whatever the outcome.
        /// </summary>
        private async Task ObserveAsync(Task task)
        {
            try { await task; }
            catch { }
            finally { operations.Remove(task); }
        }

        private void Invalidate(FrameState frame)
        {
            // Bumping the generation first makes every in-flight HandleAsync for this frame treat
            // its reply as stale.
            frame.Generation++;
            frame.Cancellation.Cancel();
            // The old source is kept so tasks still holding its token can finish before it is
            // disposed.
            CancellationTokenSource superseded = frame.Cancellation;
            frame.Cancellation = new System.Threading.CancellationTokenSource();
            // These long-lived request tasks can finish after the page is disposed.
            // Retain and dispose only the invalidated source.
            DisposeAfterOperationsAsync(superseded, operations.ToArray());
            frame.PendingIds.Clear();
            // A new document cannot acknowledge a close requested by the old one.
            if (closeFrame == frame)
            {
                closeFrame = null;
                closeDocument = null;
                closeId = null;
            }
        }

        /// <summary>
        /// Disposes only after every given task has ended, whatever their outcome.
        /// </summary>
        private static async Task DisposeAfterOperationsAsync(CancellationTokenSource source, Task[] pending)
        {
            try { await Task.WhenAll(pending); }
            catch { }
            finally { source.Dispose(); }
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (disposed) return;
            // The user's close is turned into the asynchronous close sequence; once disposed the
            // window closes normally.
            e.Cancel = true;
            ObserveCloseAsync();
        }

        private async Task ObserveCloseAsync()
        {
            try { await CloseAsync(); }
            catch { }
        }

        internal Task CloseAsync()
        {
            Window.Dispatcher.VerifyAccess();
            // Repeated calls return the same task, so closing is idempotent until ReopenAsync
            // clears it.
            if (closeTask != null) return closeTask;
            closing = true;
            presented = false;
            // Hiding and stopping come first so the user sees the page disappear at once and no
            // further navigation or bridge work starts.
            Window.Hide();
            model.Close();
            if (!browserExited && Core != null) Core.Stop();
            Invalidate(main);
            // A copy is iterated because frame events may change the list while invalidating.
            foreach (FrameState frame in frames.ToArray()) Invalidate(frame);
            closeTask = FinishCloseAsync();
            return closeTask;
        }

        private async Task FinishCloseAsync()
        {
            // Yielding lets CloseAsync return its task before any awaits, so closeTask is set when
            // later code runs.
            await Task.Yield();
            try
            {
                // Both startup tasks are awaited so WebView2 is not navigated away while still
                // being created or prepared; their failures do not stop close.
                if (initialization != null) try { await initialization; } catch { }
                if (preparation != null) try { await preparation; } catch { }
                if (!browserExited && Core != null)
                {
                    // A subsequent toggle can reopen the same window while stale
                    // JavaScript still owns close. Keep the hidden host on an empty
                    // document and destroy it only after every native operation ends.
                    clearingDocument = true;
                    TaskCompletionSource<bool> blank = new TaskCompletionSource<bool>();
                    ulong blankNavigationId = 0;
                    EventHandler<CoreWebView2NavigationStartingEventArgs> starting =
                        (sender, e) => { if (e.Uri == "about:blank") blankNavigationId = e.NavigationId; };
                    EventHandler<CoreWebView2NavigationCompletedEventArgs> handler =
                        (sender, e) =>
                        {
                            if (blankNavigationId != 0 && e.NavigationId == blankNavigationId)
                                blank.TrySetResult(e.IsSuccess);
                        };
                    Core.NavigationStarting += starting;
                    Core.NavigationCompleted += handler;
                    try
                    {
                        Core.Navigate("about:blank");
                        // The wait for the empty document is bounded.
                        bool failed = await Task.WhenAny(blank.Task, Task.Delay(5000)) != blank.Task;
                        if (!failed) failed = !await blank.Task;
                        if (failed) throw new AccountPageException("NAVIGATION_FAILED", "Page could not be stopped");
                    }
                    finally
                    {
                        Core.NavigationCompleted -= handler;
                        Core.NavigationStarting -= starting;
                        // Cleared in finally so later navigations during closing are blocked
                        // again.
                        clearingDocument = false;
                    }
                }
                // Every tracked bridge task must end before FinalizePageAsync runs and the page
                // may be disposed.
                await Task.WhenAll(operations.ToArray());
                if (FinalizePageAsync != null) await FinalizePageAsync();
            }
            catch (Exception exception)
            {
                // On failure the page is neither closed in the model nor disposed, and the
                // exception reaches the awaiter after listeners are told.
                CloseFailed?.Invoke(exception);
                throw;
            }
            model.Close();
            // A retained page keeps its WebView2 for ReopenAsync.
            if (!RetainAfterClose) DisposePage();
        }

        internal void DisposePage()
        {
            Window.Dispatcher.VerifyAccess();
            // Repeated calls do nothing after the first.
            if (disposed) return;
            Window.PageBackgroundChanged -= UpdateWebBackground;
            web.Dispose();
            disposed = true;
            ThemeManager.ThemeChanged -= OnThemeChanged;
            // The Closing handler is removed before Close, so OnClosing does not cancel this final
            // close.
            Window.Closing -= OnClosing;
            Window.Close();
            // Token sources for the main page and every remaining frame are disposed last, after
            // WebView2 is gone.
            main.Cancellation.Dispose();
            foreach (FrameState frame in frames) frame.Cancellation.Dispose();
        }

        /// <summary>
        /// Per-document bookkeeping for the main page or one child frame.
        /// </summary>
        private sealed class FrameState
        {
            internal CoreWebView2Frame Frame;
            /// <summary>
            /// Bumped by Invalidate; a reply is posted only if this value is unchanged since the
            /// call began.
            /// </summary>
            internal long Generation;
            internal bool Destroyed;
            /// <summary>
            /// Keys of calls still pending, in the form document:id, used to drop duplicates.
            /// </summary>
            internal readonly HashSet<string> PendingIds = new HashSet<string>();
            /// <summary>
            /// Replaced by Invalidate; the current token is handed to each new bridge call.
            /// </summary>
            internal CancellationTokenSource Cancellation = new CancellationTokenSource();
        }
    }
}
