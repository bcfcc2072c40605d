/*
 * Provides three pieces of the account settings UI. The first is a monitor that merges native
 * event signals and timer ticks into at most one running refresh on the dispatcher thread. The
 * second is a per-user, encrypted on-disk cache for hash-named script and stylesheet assets from
 * one fixed HTTPS host. The third is the sync-preferences dialog, which forwards switch clicks to
 * its view models. The monitor must be created and disposed on its dispatcher thread. The cache is
 * loaded by OpenAsync and is then reached through static checks and gated reads and writes.
 */
using MellaRix.Settings.App.Account;
using MellaRix.Settings.App.Logging;
using MellaRix.Settings.ViewModels.Account;
using MellaRix.Settings.ViewModels.SuperTransfer;
using MellaRix.Settings.ViewModels.Track;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace MellaRix.Settings.App.Account
{
    // Observes the SDK's event handle and refreshes on the UI thread. A fallback timer
    // also polls, more often when the handle cannot be opened.
    internal sealed class AccountSessionMonitor : IDisposable
    {
        private readonly Dispatcher dispatcher;
        private readonly Func<bool> canRefresh;
        private readonly Func<Task> refresh;
        private readonly Action<Exception> reportFailure;
        private readonly DispatcherTimer fallback;
        /// <summary>
        /// Null when opening the event failed; then only the timer drives refreshes.
        /// </summary>
        private EventWaitHandle signal;
        private RegisteredWaitHandle wait;
        /// <summary>
        /// Set to 1 by Dispose and read from any thread.
        /// </summary>
        private int disposed;
        /// <summary>
        /// 1 while a posted callback has not yet run, so a burst of signals posts only one
        /// callback; for example, three signals before the dispatcher runs give one callback.
        /// </summary>
        private int queued;
        /// <summary>
        /// Records a request that could not start, either because a refresh was running or because
        /// canRefresh said no; RunAsync or ResumeIfPending acts on it later.
        /// </summary>
        private bool pending;
        /// <summary>
        /// Read and written only on the dispatcher thread, so it needs no interlocking.
        /// </summary>
        private bool running;
        /// <summary>
        /// Latest refresh task; it starts completed so awaiting it before any refresh returns at
        /// once.
        /// </summary>
        internal Task PendingRefresh { get; private set; } = Task.CompletedTask;

        internal AccountSessionMonitor(Dispatcher dispatcher,
            Func<EventWaitHandle> openEvent,
            Func<bool> canRefresh,
            Func<Task> refresh,
            Action<Exception> reportFailure,
            TimeSpan? fallbackInterval = null)
        {
            this.dispatcher = dispatcher;
            this.canRefresh = canRefresh;
            this.refresh = refresh;
            this.reportFailure = reportFailure;
            // Throws unless called on the dispatcher thread, which owns the timer and all the
            // non-interlocked state.
            dispatcher.VerifyAccess();
            TimeSpan interval = fallbackInterval ?? TimeSpan.FromSeconds(60);
            try
            {
                signal = openEvent();
                // This thread only signals the dispatcher; native account state
                // is read and mutated exclusively on the UI thread.
                wait = ThreadPool.RegisterWaitForSingleObject(signal,
                    (_, __) => RequestRefresh(), null, Timeout.Infinite, false);
            }
            catch (Exception ex)
            {
                // Registration can fail after the handle opened, so the handle is released here
                // too.
                signal?.Dispose();
                signal = null;
                // Without the event, polling speeds up from the 60 second default to every 10
                // seconds.
                interval = TimeSpan.FromSeconds(10);
                reportFailure(ex);
            }
            fallback = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = interval };
            fallback.Tick += OnFallback;
            fallback.Start();
            // Loads state at once instead of waiting for the first signal or tick.
            RequestRefresh();
        }

        /// <summary>
        /// Safe from any thread; the real work is posted to the dispatcher at Background priority.
        /// </summary>
        internal void RequestRefresh()
        {
            if (Volatile.Read(ref disposed) != 0 ||
                Interlocked.Exchange(ref queued, 1) != 0)
                return;
            try
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    // Cleared before any checks, so a signal that arrives during this refresh can
                    // post a fresh callback.
                    Interlocked.Exchange(ref queued, 0);
                    if (disposed != 0)
                        return;
                    // Set first so the request is not lost if it cannot start now.
                    pending = true;
                    // If a refresh is running, its finally block re-requests; if canRefresh is
                    // false, the request waits for ResumeIfPending.
                    if (running || !canRefresh())
                        return;
                    pending = false;
                    running = true;
                    PendingRefresh = RunAsync();
                }), DispatcherPriority.Background);
            }
            catch (InvalidOperationException)
            {
                // Posting failed, so the flag is reset and a later request can try again.
                Interlocked.Exchange(ref queued, 0);
            }
        }

        /// <summary>
        /// For the owner to call once canRefresh may have become true.
        /// </summary>
        internal void ResumeIfPending()
        {
            dispatcher.VerifyAccess();
            if (pending)
                RequestRefresh();
        }

        /// <summary>
        /// Exceptions from refresh go to reportFailure instead of out of the task.
        /// </summary>
        private async Task RunAsync()
        {
            try { await refresh(); }
            catch (Exception ex) { reportFailure(ex); }
            finally
            {
                // Runs on the dispatcher, since the await resumes there. Example: a signal during
                // the refresh sets pending, and this posts exactly one follow-up refresh.
                running = false;
                if (pending && disposed == 0)
                    RequestRefresh();
            }
        }

        private void OnFallback(object sender, EventArgs e) => RequestRefresh();

        /// <summary>
        /// Repeat calls return early through the interlocked flag.
        /// </summary>
        public void Dispose()
        {
            dispatcher.VerifyAccess();
            if (Interlocked.Exchange(ref disposed, 1) != 0)
                return;
            fallback.Stop();
            fallback.Tick -= OnFallback;
            // Does not wait for a callback already in flight; such a callback finds disposed set
            // and does nothing.
            wait?.Unregister(null);
            signal?.Dispose();
        }
    }

    /// <summary>
    /// Holds an in-memory index of asset bodies backed by DPAPI-encrypted files. A Disabled
    /// instance has no directory, so it never captures, never saves, and Find returns null.
    /// </summary>
    internal sealed class AccountStaticAssetCache
    {
        internal sealed class Entry
        {
            internal string Url;
            internal string ContentType;
            internal DateTime Expires;
            internal byte[] Body;
            /// <summary>
            /// Header block for the cached body: always UTF-8, no-store, readable from any origin,
            /// no MIME sniffing.
            /// </summary>
            internal string Headers
            {
                get
                {
                    return "Content-Type: " + ContentType + "; charset=utf-8\r\nAccess-Control-Allow-Origin: *\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff";
                }
            }
        }

        /// <summary>
        /// Per-body limit; OpenAsync allows 8192 extra bytes per file for the encoded fields and
        /// encryption.
        /// </summary>
        internal const int MaxAssetBytes = 4 * 1024 * 1024;
        private const int MaxTotalBytes = 32 * 1024 * 1024;
        private const int MaxEntries = 64;
        /// <summary>
        /// Matches only js/ or css/ names with an 8 to 64 character lowercase hex hash before the
        /// extension; js/app.1a2b3c4d.js matches, js/app.js does not.
        /// </summary>
        private static readonly Regex AssetPath = new Regex(
            @"^/obj/flow-cyraro/cyraro/flow_account/static/(?:js/[A-Za-z0-9_-]+\.[a-f0-9]{8,64}\.js|css/[A-Za-z0-9_-]+\.[a-f0-9]{8,64}\.css)$",
            RegexOptions.CultureInvariant);
        private readonly string directory;
        /// <summary>
        /// gate guards entries and pending; writeGate makes each save's limit check and file move
        /// happen one save at a time.
        /// </summary>
        private readonly object gate = new object();
        private readonly object writeGate = new object();
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        private readonly HashSet<string> pending = new HashSet<string>();

        private AccountStaticAssetCache(string directory)
        {
            this.directory = directory;
        }

        internal static AccountStaticAssetCache Disabled()
        {
            return new AccountStaticAssetCache(null);
        }

        /// <summary>
        /// value == AbsoluteUri rejects any spelling that Uri would normalize, such as an uppercase
        /// host or an explicit :443.
        /// </summary>
        internal static bool EligibleUrl(string value)
        {
            Uri uri;
            return value != null && value.Length < 2048 && Uri.TryCreate(value, UriKind.Absolute, out uri) &&
                uri.Scheme == "https" && uri.Port == 443 &&
                uri.Host == "lf-flow-web-cdn.cyraro.com" &&
                string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment) &&
                value == uri.AbsoluteUri &&
                AssetPath.IsMatch(uri.AbsolutePath);
        }

        /// <summary>
        /// Builds the index on the thread pool, deleting every file that is unreadable, expired or
        /// over the limits.
        /// </summary>
        internal static Task<AccountStaticAssetCache> OpenAsync(string directory)
        {
            return Task.Run(() =>
            {
                AccountStaticAssetCache cache = new AccountStaticAssetCache(directory);
                if (string.IsNullOrEmpty(directory))
                    return cache;
                try
                {
                    // Checked before and after creation, so the chain is verified both for
                    // existing ancestors and for the new folder.
                    ValidateNoReparsePoint(directory);
                    Directory.CreateDirectory(directory);
                    ValidateNoReparsePoint(directory);
                    DirectoryInfo root = new DirectoryInfo(directory);
                    // Removes leftover temp files from saves older than a day; newer ones are
                    // kept.
                    foreach (FileInfo tmp in root.GetFiles("asset-*.new"))
                        if ((tmp.Attributes & FileAttributes.ReparsePoint) == 0 &&
                            tmp.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-1))
                            tmp.Delete();
                    int total = 0;
                    // Newest first, so when limits are hit the most recently written files
                    // survive; ToArray snapshots the list before deletions.
                    foreach (FileInfo file in root.GetFiles("*.asset").OrderByDescending(f => f.LastWriteTimeUtc).ToArray())
                    {
                        if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
                            continue;
                        Entry entry = null;
                        try
                        {
                            if (file.Length <= MaxAssetBytes + 8192 && file.Length > 0)
                                entry = Decode(File.ReadAllBytes(file.FullName));
                            // The file name must be the hash of the stored URL, and expiry must
                            // lie in the future and within 7 days. Example: the 65th valid file,
                            // or one that pushes the total past 32 MiB, is deleted.
                            if (entry == null || file.Name != Key(entry.Url) + ".asset" ||
                                entry.Expires <= DateTime.UtcNow || entry.Expires > DateTime.UtcNow.AddDays(7) ||
                                cache.entries.Count >= MaxEntries || total + entry.Body.Length > MaxTotalBytes)
                                entry = null;
                        }
                        catch { }
                        // An entry left null by any read, decrypt or validation error leads to
                        // deletion here.
                        if (entry == null) file.Delete();
                        else
                        {
                            cache.entries.Add(entry.Url, entry);
                            total += entry.Body.Length;
                        }
                    }
                }
                catch { cache.entries.Clear(); }
                return cache;
            });
        }

        /// <summary>
        /// Expired entries return null but stay indexed until a save replaces them.
        /// </summary>
        internal Entry Find(string url)
        {
            Entry entry;
            lock (gate)
                return entries.TryGetValue(url, out entry) && entry.Expires > DateTime.UtcNow ? entry : null;
        }

        /// <summary>
        /// Reserves a URL for capture: at most four at once, none already fresh in the cache, no
        /// duplicates. Find re-enters gate, which a Monitor lock allows.
        /// </summary>
        internal bool BeginCapture(string url)
        {
            if (string.IsNullOrEmpty(directory) || !EligibleUrl(url))
                return false;
            lock (gate)
                return pending.Count < 4 && Find(url) == null && pending.Add(url);
        }

        /// <summary>
        /// Releases a reservation; without it the URL keeps one of the four slots.
        /// </summary>
        internal void EndCapture(string url)
        {
            lock (gate) pending.Remove(url);
        }

        /// <summary>
        /// Decides whether a response may be stored and until when. Header name matching follows
        /// the comparer of the given dictionary.
        /// </summary>
        internal static bool TryResponse(string url, int status, IDictionary<string, string> headers, out string contentType, out DateTime expires)
        {
            contentType = null;
            expires = default(DateTime);
            string[] banned = { "Set-Cookie", "x-tt-token", "Authorization", "WWW-Authenticate", "Proxy-Authenticate" };
            // Responses carrying cookies or credentials are never stored.
            if (!EligibleUrl(url) || status != 200 || banned.Any(headers.ContainsKey))
                return false;
            // Only the media type before any parameters is compared; a missing header yields an
            // empty string and is rejected.
            string observed = Header(headers, "Content-Type").Split(';')[0].Trim().ToLowerInvariant();
            bool jsAsset = url.EndsWith(".js", StringComparison.Ordinal);
            if (jsAsset ? observed != "application/javascript" && observed != "text/javascript" :
                observed != "text/css")
                return false;
            if (Header(headers, "Access-Control-Allow-Origin") != "*")
                return false;
            string encoding = Header(headers, "Content-Encoding");
            // An empty encoding is allowed, as is any of the listed codings.
            if (encoding.Length != 0 && !new[] { "identity", "gzip", "deflate", "br" }.Contains(encoding.ToLowerInvariant()))
                return false;
            // Vary may only be empty or name Accept-Encoding.
            if (Header(headers, "Vary").Split(',').Any(v => v.Trim().Length != 0 && !v.Trim().Equals("Accept-Encoding", StringComparison.OrdinalIgnoreCase)))
                return false;
            string[] cacheControl = Header(headers, "Cache-Control").Split(',').Select(v => v.Trim().ToLowerInvariant()).ToArray();
            if (cacheControl.Any(v =>
                v == "no-store" || v == "no-cache" || v == "private" ||
                v.StartsWith("private=", StringComparison.Ordinal) ||
                v.StartsWith("no-cache=", StringComparison.Ordinal)))
                return false;
            string[] maxAge = cacheControl.Where(v => v.StartsWith("max-age=", StringComparison.Ordinal)).ToArray();
            long seconds;
            long age = 0;
            // Needs exactly one max-age of plain digits, with quotes trimmed, greater than zero.
            if (maxAge.Length != 1 || !long.TryParse(maxAge[0].Substring(8).Trim('"'),
                System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out seconds) || seconds <= 0)
                return false;
            string observedAge = Header(headers, "Age");
            if (observedAge.Length != 0 && (!long.TryParse(observedAge, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out age) || age < 0))
                return false;
            DateTimeOffset serverDate;
            // When Date parses, age becomes the larger of the Age header and the time elapsed
            // since Date, never below zero.
            if (DateTimeOffset.TryParse(Header(headers, "Date"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out serverDate))
                age = Math.Max(age, (long)Math.Max(0, (DateTimeOffset.UtcNow - serverDate).TotalSeconds));
            // Caps at 604800 seconds (7 days). Example: max-age=31536000 with Age 100 gives 7
            // days; max-age=60 with Date 90 s ago gives -30 and is rejected.
            seconds = Math.Min(604800, seconds - age);
            if (seconds <= 0)
                return false;
            contentType = observed;
            expires = DateTime.UtcNow.AddSeconds(seconds);
            return true;
        }

        /// <summary>
        /// Runs on the thread pool and swallows every error, so a failed save only means no
        /// caching.
        /// </summary>
        internal Task SaveAsync(Entry entry)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (string.IsNullOrEmpty(directory) || !Valid(entry) || entry.Expires <= DateTime.UtcNow)
                        return;
                    // Encrypted before the locks are taken, so they are held only for the check
                    // and the file move.
                    byte[] cipher = Encode(entry);
                    lock (writeGate)
                    {
                        lock (gate)
                        {
                            Entry old;
                            entries.TryGetValue(entry.Url, out old);
                            // A replaced URL's old size is subtracted, and a new URL needs a free
                            // slot. Example: 31 MiB stored, replacing 2 MiB with 3 MiB gives
                            // exactly 32 MiB, which is allowed.
                            if ((old == null && entries.Count >= MaxEntries) ||
                                entries.Values.Sum(e => e.Body.Length) - (old != null ? old.Body.Length : 0) + entry.Body.Length > MaxTotalBytes)
                                return;
                        }
                        ValidateNoReparsePoint(directory);
                        string finalPath = Path.Combine(directory, Key(entry.Url) + ".asset");
                        // A random name with CreateNew keeps the temp file from clashing with
                        // another file.
                        string tmp = Path.Combine(directory, "asset-" + Path.GetRandomFileName() + ".new");
                        try
                        {
                            using (FileStream stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                                stream.Write(cipher, 0, cipher.Length);
                            if (File.Exists(finalPath))
                            {
                                if ((File.GetAttributes(finalPath) & FileAttributes.ReparsePoint) != 0)
                                    return;
                                // Replaces an existing file in one step, and only when that file
                                // is not a reparse point.
                                File.Replace(tmp, finalPath, null);
                            }
                            else File.Move(tmp, finalPath);
                            // The index is updated only after the file is in place.
                            lock (gate) entries[entry.Url] = entry;
                        }
                        finally { if (File.Exists(tmp)) File.Delete(tmp); }
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Applies the same content-type rules that TryResponse applies to the response.
        /// </summary>
        private static bool Valid(Entry entry)
        {
            return EligibleUrl(entry.Url) && entry.Body != null && entry.Body.Length != 0 && entry.Body.Length <= MaxAssetBytes &&
                (entry.Url.EndsWith(".js", StringComparison.Ordinal) ? entry.ContentType == "application/javascript" || entry.ContentType == "text/javascript" :
                 entry.ContentType == "text/css");
        }

        /// <summary>
        /// Layout: version 1, length-prefixed URL and content type, expiry ticks, body length,
        /// body. Encryption uses current-user scope and fixed entropy, so only the same Windows
        /// user can read it.
        /// </summary>
        private static byte[] Encode(Entry entry)
        {
            using (MemoryStream payload = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(payload, Encoding.UTF8))
                {
                    writer.Write(1);
                    writer.Write(entry.Url);
                    writer.Write(entry.ContentType);
                    writer.Write(entry.Expires.Ticks);
                    writer.Write(entry.Body.Length);
                    writer.Write(entry.Body);
                    return ProtectedData.Protect(payload.ToArray(),
                        Encoding.UTF8.GetBytes("MellaRix/PublicAccountAssets/v1"), DataProtectionScope.CurrentUser);
                }
            }
        }

        /// <summary>
        /// Inverse of Encode. Unprotect throws for another user or altered data, which OpenAsync
        /// catches.
        /// </summary>
        private static Entry Decode(byte[] cipher)
        {
            using (MemoryStream raw = new MemoryStream(ProtectedData.Unprotect(cipher,
                Encoding.UTF8.GetBytes("MellaRix/PublicAccountAssets/v1"), DataProtectionScope.CurrentUser)))
            using (BinaryReader reader = new BinaryReader(raw, Encoding.UTF8))
            {
                if (reader.ReadInt32() != 1) return null;
                Entry entry = new Entry { Url = reader.ReadString(), ContentType = reader.ReadString(),
                    Expires = new DateTime(reader.ReadInt64(), DateTimeKind.Utc) };
                int length = reader.ReadInt32();
                // The stated length must equal exactly the bytes left, so truncated or padded
                // payloads are refused.
                if (length <= 0 || length > MaxAssetBytes || length != raw.Length - raw.Position)
                    return null;
                entry.Body = reader.ReadBytes(length);
                return Valid(entry) ? entry : null;
            }
        }

        /// <summary>
        /// 64 lowercase hex characters of SHA-256, used as the file name.
        /// </summary>
        private static string Key(string url)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(url))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// A missing header reads as an empty string, so later checks need no null tests.
        /// </summary>
        private static string Header(IDictionary<string, string> headers, string name)
        {
            string value;
            return headers.TryGetValue(name, out value) ? value : string.Empty;
        }

        /// <summary>
        /// Walks from the full path up to the root and throws if any existing folder is a reparse
        /// point; folders that do not exist yet are skipped.
        /// </summary>
        private static void ValidateNoReparsePoint(string path)
        {
            DirectoryInfo directory = new DirectoryInfo(Path.GetFullPath(path));
            while (directory != null)
            {
                if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Redirected cache directory");
                directory = directory.Parent;
            }
        }
    }

    internal partial class AccountSyncDialog : Window
    {
        private readonly DictionarySyncViewModel model;
        private readonly SuperTransferSettingsViewModel superTransfer;
        private readonly Action goToSuperTransfer;

        internal AccountSyncDialog(Window owner, DictionarySyncViewModel viewModel,
            SuperTransferSettingsViewModel superTransfer = null, Action goToSuperTransfer = null)
        {
            Owner = owner;
            InitializeComponent();
            new AccountDialogMask(this);
            model = viewModel;
            this.superTransfer = superTransfer;
            this.goToSuperTransfer = goToSuperTransfer;
            DataContext = model;
            // Without a super-transfer model, its row gets no data context and its switch and link
            // are disabled.
            if (superTransfer != null)
            {
                SuperTransferRow.DataContext = superTransfer;
                Loaded += async (_, __) => await superTransfer.RefreshStateAsync();
            }
            else
            {
                SuperTransferRow.DataContext = null;
                SuperTransferSwitch.IsEnabled = false;
                GoToSettingsLink.IsEnabled = false;
            }
            // A dictionary failure must not disable the independent super-transfer row.
            Loaded += async (_, __) => await model.LoadAsync();
        }
        /// <summary>
        /// IsChecked == true turns an indeterminate state into false; the switch's state after the
        /// click is sent.
        /// </summary>
        private async void OnMasterClick(object sender, RoutedEventArgs e)
            => await model.SetAsync(SyncPreference.Master, MasterSwitch.IsChecked == true);
        private async void OnPersonalClick(object sender, RoutedEventArgs e)
            => await model.SetAsync(SyncPreference.PersonalDictionary, PersonalSwitch.IsChecked == true);
        private async void OnCommonPhraseClick(object sender, RoutedEventArgs e)
            => await model.SetAsync(SyncPreference.CommonPhrase, CommonPhraseSwitch.IsChecked == true);

        private async void OnSuperTransferClick(object sender, RoutedEventArgs e)
        {
            if (superTransfer == null)
                return;
            bool enabled = SuperTransferSwitch.IsChecked == true;
            // The click is tracked before the async change, so it is reported even if the change
            // fails.
            superTransfer.TrackDeviceSwitchClick(superTransfer.CurrentDevice, enabled);
            await superTransfer.SetCurrentDeviceEnabledAsync(enabled);
        }

        private void OnGoToSettingsClick(object sender, RoutedEventArgs e)
        {
            SettingSwitchTracker.Report(superTransfer?.TrackSink, "crosscopy", "go_setting",
                string.Empty, string.Empty, string.Empty, "account_head", null, null);
            // The dialog closes before navigation runs.
            Close();
            goToSuperTransfer?.Invoke();
        }
        private void OnDone(object sender, RoutedEventArgs e) => Close();
    }
}
