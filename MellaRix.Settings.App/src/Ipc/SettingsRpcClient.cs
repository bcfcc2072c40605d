/*
 * Client for a local settings service reached over a named pipe. Every request opens a new pipe
 * connection and sends one frame: a 4-byte little-endian length, then a UTF-8 JSON envelope
 * holding version, requestId, method and an optional payload. It then reads one length-prefixed
 * reply and parses it, and a reply without a literal true "ok" becomes a SettingsRpcException.
 * Synchronous settings, update and microphone calls go through SendRequest, which lets only one
 * pipe exchange run at a time under syncRoot. Clipboard, common-phrase and transfer calls run
 * SendFrameAsync on the thread pool without that lock. Common-phrase sync hints are merged into
 * flags under phraseSyncLock, and a single background task sends them.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MellaRix.Settings.App.Logging;
using MellaRix.Settings.ViewModels;
using MellaRix.Settings.ViewModels.CommonPhrases;
using MellaRix.Settings.ViewModels.Clipboard;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.SuperTransfer;

namespace MellaRix.Settings.App.Ipc
{
    /// <summary>
    /// One instance serves all five client interfaces. The connection-level members are shared by
    /// every feature area, so a change to framing or parsing affects all of them.
    /// </summary>
    internal sealed class SettingsRpcClient : ISettingsClient, IClipboardClient, ICommonPhraseClient, ISuperTransferClient, ICommonPhraseSyncClient
    {
        /// <summary>
        /// The same encoding turns requests into bytes and decodes replies. The length prefix
        /// therefore counts UTF-8 bytes, not characters.
        /// </summary>
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
        /// <summary>
        /// Pipe name used by every connection this instance opens. The public constructor sets it
        /// to PipeName, and the internal one accepts any name.
        /// </summary>
        private readonly string pipeName;
        /// <summary>
        /// Set once a close hint is queued and never cleared. From then on QueuePhraseSync drops
        /// every hint and only hands back the current drain task.
        /// </summary>
        private bool phraseSyncClosing;
        /// <summary>
        /// True while a drain task owns the hint flags. It is read and written only under
        /// phraseSyncLock, so at most one DrainPhraseSyncAsync loop runs at a time.
        /// </summary>
        private bool phraseSyncRunning;
        /// <summary>
        /// Records that a hide was asked for. A later show may overwrite phraseSyncVisibility
        /// before the drain sends it, and this flag keeps the hide from being lost.
        /// </summary>
        private bool phraseSyncHide;
        /// <summary>
        /// Pending refresh request. Several refresh calls made before the drain picks it up
        /// collapse into one RPC.
        /// </summary>
        private bool phraseSyncRefresh;
        /// <summary>
        /// Pending close request. The drain sends it before any other hint.
        /// </summary>
        private bool phraseSyncClose;
        /// <summary>
        /// Most recent visibility value not yet sent. Null means no visibility hint is waiting.
        /// </summary>
        private bool? phraseSyncVisibility;
        /// <summary>
        /// Last visibility value accepted from a caller, whether or not it has been sent yet. It is
        /// used to drop a hide that repeats the previous hide.
        /// </summary>
        private bool? phraseSyncLastVisibility;
        /// <summary>
        /// Pipe name relative to the local machine. CreateAndPing logs the full path it forms on
        /// the local machine.
        /// </summary>
        private const string PipeName = "MellaRix\\settings-rpc";
        private const string Server = ".";
        /// <summary>
        /// Milliseconds that Connect and ConnectAsync wait for the server before giving up.
        /// </summary>
        private const int ConnectTimeoutMs = 2000;
        /// <summary>
        /// Milliseconds allowed for each single read on the synchronous and pooled paths. It is not
        /// a budget for the whole reply.
        /// </summary>
        private const int IoTimeoutMs = 5000;
        /// <summary>
        /// Sent as "version" in every request envelope built by CreateRequestJson.
        /// </summary>
        private const int ProtocolVersion = 1;
        /// <summary>
        /// Upper limit on a reply's declared length, checked before the body buffer is allocated.
        /// 104857600 bytes is 100 MiB, and zero or negative lengths are rejected as well.
        /// </summary>
        private const int MaxResponseFrameBytes = 104857600;
        private readonly object clipboardQueryLogSync = new object();
        /// <summary>
        /// Keys of clipboard query failures already logged, built from method, error code and
        /// message. The set is guarded by clipboardQueryLogSync and grows by one entry for each
        /// distinct failure during the instance's lifetime.
        /// </summary>
        private readonly HashSet<string> clipboardQueryFailureLogs = new HashSet<string>(StringComparer.Ordinal);
        private readonly object phraseSyncLock = new object();
        /// <summary>
        /// Task that drains the current batch of sync hints. Every QueuePhraseSync caller gets this
        /// task back, and it starts as an already completed task so an early close still returns
        /// something awaitable.
        /// </summary>
        private Task phraseSyncTail = Task.CompletedTask;
        /// <summary>
        /// Serializes only SendRequest exchanges. The async paths and SendRequestUnlocked do not
        /// take it.
        /// </summary>
        private readonly object syncRoot = new object();

        public SettingsRpcClient()
            : this(PipeName)
        {
        }

        /// <summary>
        /// Used with a custom pipe name. Nothing else is set up, so the sync flags start false or
        /// null and the tail starts completed.
        /// </summary>
        internal SettingsRpcClient(string pipeName)
        {
            this.pipeName = pipeName;
        }

        /// <summary>
        /// Reads the transfer state over a dedicated pipe under one overall deadline that covers
        /// connect, write and both reads. The parameterless overload instead uses the shared
        /// SendSuperTransferAsync path, which has per-read timeouts and no cancellation.
        /// </summary>
        internal async Task<SuperTransferSnapshot> GetStateAsync(TimeSpan timeout, CancellationToken cancellation)
        {
            // Caller cancellation is checked before the timeout, so an already cancelled token
            // produces OperationCanceledException even when the timeout is zero.
            cancellation.ThrowIfCancellationRequested();
            // A zero or negative timeout fails at once, before any connection is attempted.
            if (timeout <= TimeSpan.Zero)
            {
                throw new TimeoutException("Settings request deadline expired");
            }

            // The linked source lets this method cancel its own delay and exchange without
            // touching the caller's token. Registering pipe.Dispose on it aborts a pending
            // ConnectAsync or ReadAsync that would not otherwise notice the token.
            using (var pipe = new NamedPipeClientStream(
                ".",
                pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous,
                TokenImpersonationLevel.None))
            using (var pending = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            using (pending.Token.Register(pipe.Dispose))
            {
                // The deadline is tied to the linked token, so the finally block can cancel it. If
                // the caller cancels first, this delay finishes as cancelled and WhenAny picks it
                // up.
                var deadline = Task.Delay(timeout, pending.Token);
                var exchange = ExchangeStateAsync(pipe, pending.Token);
                try
                {
                    // Whichever task finishes first decides the outcome. A pipe error in the
                    // exchange also counts as finishing first and is rethrown at the await below.
                    var completed = await Task.WhenAny(exchange, deadline).ConfigureAwait(false);
                    if (!ReferenceEquals(completed, exchange))
                    {
                        // When the deadline wins because the caller cancelled, the caller sees
                        // OperationCanceledException instead of TimeoutException.
                        cancellation.ThrowIfCancellationRequested();
                        throw new TimeoutException("Settings request deadline expired");
                    }
                    // A cancellation that arrives in the same moment the exchange completes still
                    // wins over the result.
                    cancellation.ThrowIfCancellationRequested();
                    return await exchange.ConfigureAwait(false);
                }
                finally
                {
                    // Cancelling the linked source stops the delay and, through the registration,
                    // disposes the pipe. The second Dispose call is a no-op for a stream that is
                    // already disposed.
                    pending.Cancel();
                    pipe.Dispose();
                    // After a timeout the abandoned exchange usually faults on the disposed pipe.
                    // Observing it keeps that exception from being reported as unobserved.
                    ObserveLateFailure(exchange);
                }
            }
        }

        /// <summary>
        /// Performs one framed request and reply on a pipe that is not yet connected. The caller
        /// owns the pipe, and both the deadline and its disposal are applied from outside.
        /// </summary>
        private static async Task<SuperTransferSnapshot> ExchangeStateAsync(
            NamedPipeClientStream pipe,
            CancellationToken cancellation)
        {
            await pipe.ConnectAsync(ConnectTimeoutMs, cancellation).ConfigureAwait(false);
            var body = Utf8NoBom.GetBytes(CreateRequestJson("superTransfer.getState", null));
            // Little-endian length prefix. For example, a 300-byte body gives 0x2C, 0x01, 0x00,
            // 0x00.
            byte[] header =
            {
                (byte)(body.Length & 0xFF),
                (byte)((body.Length >> 8) & 0xFF),
                (byte)((body.Length >> 16) & 0xFF),
                (byte)((body.Length >> 24) & 0xFF),
            };
            await pipe.WriteAsync(header, 0, header.Length, cancellation).ConfigureAwait(false);
            await pipe.WriteAsync(body, 0, body.Length, cancellation).ConfigureAwait(false);

            // The header array is reused to receive the reply's length prefix, overwriting the
            // request length already written.
            await ReadBoundedAsync(pipe, header, cancellation).ConfigureAwait(false);
            // Rebuilds the little-endian int. A reply whose top byte is 0x80 or higher comes out
            // negative and is rejected by the check below.
            var length = header[0]
                | (header[1] << 8)
                | (header[2] << 16)
                | (header[3] << 24);
            if (length <= 0 || length > MaxResponseFrameBytes)
            {
                // This method throws "invalid_response" for a bad frame length, while the
                // SendFrame paths use "operation_failed" for the same case.
                throw new SettingsRpcException("invalid_response", "Invalid settings response frame");
            }
            body = new byte[length];
            await ReadBoundedAsync(pipe, body, cancellation).ConfigureAwait(false);
            // ParseResponse throws a SettingsRpcException when the envelope's "ok" is not true, so
            // only successful replies reach the payload check.
            var decoded = ParseResponse(Utf8NoBom.GetString(body));
            if (decoded.TryGetValue("payload", out var payload)
                && payload is IDictionary<string, object> snapshot)
            {
                return SuperTransferSnapshot.Parse(snapshot);
            }
            throw new SettingsRpcException("invalid_response", "Missing super transfer payload");
        }

        /// <summary>
        /// Keeps reading until the buffer is full, because ReadAsync may return fewer bytes than
        /// requested. A zero-byte read means the server closed the pipe, and that surfaces as
        /// IOException rather than SettingsRpcException.
        /// </summary>
        private static async Task ReadBoundedAsync(
            Stream stream,
            byte[] buffer,
            CancellationToken cancellation)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer, offset, buffer.Length - offset, cancellation)
                    .ConfigureAwait(false);
                if (read == 0)
                {
                    throw new IOException("Settings pipe closed before response completed");
                }
                offset += read;
            }
        }

        /// <summary>
        /// The continuation runs only if the task faults. Reading Exception marks the failure as
        /// observed, and ExecuteSynchronously avoids scheduling extra work for this.
        /// </summary>
        private static void ObserveLateFailure(Task task)
        {
            task.ContinueWith(
                failed => { _ = failed.Exception; },
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted
                    | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Fetches one page of clipboard history. Offset must be zero or more and size at least
        /// one, and both are checked inside the async method, so a bad value comes back as a
        /// faulted task.
        /// </summary>
        public async Task<ClipboardPage> FetchPageAsync(int offset, int size)
        {
            if (offset < 0)
                throw new ArgumentOutOfRangeException(nameof(offset));
            if (size < 1)
                throw new ArgumentOutOfRangeException(nameof(size));
            var payload = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "offset", offset },
                { "size", size },
            };
            var response = await SendClipboardQueryAsync("clipboard.fetchPage", payload)
                .ConfigureAwait(false);
            // "items" must be enumerable. A missing or non-enumerable value fails the whole call
            // rather than giving an empty page.
            if (!response.TryGetValue("items", out var itemsRaw) || !(itemsRaw is IEnumerable itemsEnum))
                throw new SettingsRpcException("invalid_response", "Missing clipboard items");

            var result = new List<ClipboardItemData>();
            foreach (var raw in itemsEnum)
            {
                // Entries that are not JSON objects are skipped without an error, so the page can
                // hold fewer items than the service sent.
                if (!(raw is IDictionary<string, object> dict))
                    continue;
                // A missing or non-string content becomes an empty string instead of dropping the
                // item.
                var content = dict.TryGetValue("content", out var contentRaw) && contentRaw is string contentText
                    ? contentText
                    : string.Empty;
                result.Add(new ClipboardItemData(content));
            }

            // "loaded" counts as true unless the service sends an explicit false. GetStatusAsync
            // uses the opposite default.
            var loaded = !response.TryGetValue("loaded", out var loadedRaw)
                || !(loadedRaw is bool loadedFlag)
                || loadedFlag;
            // The epoch is null when it is absent or not a string. It is passed through for later
            // epoch-checked clears and bulk adds.
            var dictionaryEpoch = response.TryGetValue("dictionaryEpoch", out var epochRaw)
                ? epochRaw as string
                : null;
            // Without a usable totalCount, the total equals the number of parsed items. For
            // example, three items and no totalCount give a total of 3.
            return new ClipboardPage(
                result,
                ReadCount(response, "totalCount", result.Count),
                loaded,
                dictionaryEpoch);
        }

        /// <summary>
        /// Reads the clipboard summary state. The loaded and enabled flags are true only when the
        /// service sends an explicit true.
        /// </summary>
        public async Task<ClipboardState> GetStatusAsync()
        {
            var response = await SendClipboardQueryAsync("clipboard.getState", null)
                .ConfigureAwait(false);
            var loaded = response.TryGetValue("loaded", out var loadedRaw)
                && loadedRaw is bool loadedFlag
                && loadedFlag;
            var enabled = response.TryGetValue("enabled", out var enabledRaw)
                && enabledRaw is bool enabledFlag
                && enabledFlag;
            // Head defaults to an empty string and totalCount to 0, so a sparse reply still
            // produces a usable state.
            var head = response.TryGetValue("head", out var headRaw) && headRaw is string headText
                ? headText
                : string.Empty;
            var dictionaryEpoch = response.TryGetValue("dictionaryEpoch", out var dictionaryEpochRaw)
                ? dictionaryEpochRaw as string
                : null;
            return new ClipboardState(
                loaded,
                ReadCount(response, "totalCount", 0),
                enabled,
                head,
                dictionaryEpoch);
        }

        /// <summary>
        /// Wraps clipboard reads so that repeated identical failures are logged only once. Every
        /// failure is still rethrown to the caller.
        /// </summary>
        private async Task<IDictionary<string, object>> SendClipboardQueryAsync(
            string method,
            IDictionary<string, object> payload)
        {
            try
            {
                return await SendClipboardAsync(method, payload).ConfigureAwait(false);
            }
            catch (SettingsRpcException ex)
            {
                // Newlines separate the parts of the key, so different method, code and message
                // combinations do not run together into the same key.
                var key = method + "\n" + ex.Code + "\n" + ex.Message;
                // Concurrent queries can fail together, and HashSet is not thread-safe, so the
                // check-and-add runs under a lock.
                lock (clipboardQueryLogSync)
                {
                    // Add returns false for a key already seen, so a second identical failure is
                    // not logged again.
                    if (clipboardQueryFailureLogs.Add(key))
                    {
                        SettingsLog.Warn("clipboard rpc failed " + method
                            + " errorCode=" + ex.Code + " message=" + ex.Message);
                    }
                }
                // A bare throw keeps the original stack trace. Only SettingsRpcException is logged
                // here, and other exception types pass through untouched.
                throw;
            }
        }

        /// <summary>
        /// The method is not async, so a null, empty or null-containing list throws
        /// ArgumentException to the caller directly instead of through the returned task.
        /// </summary>
        public Task DeleteAsync(IReadOnlyList<ClipboardItemData> items)
        {
            return SendClipboardMutationAsync("clipboard.delete", ContentPayload(items));
        }

        /// <summary>
        /// Sends an empty payload object rather than none, so the envelope still carries "payload".
        /// This overload is not tied to a dictionary epoch.
        /// </summary>
        public Task ClearAsync()
        {
            return SendClipboardMutationAsync(
                "clipboard.clear",
                new Dictionary<string, object>(StringComparer.Ordinal));
        }

        /// <summary>
        /// The epoch-checked clear reachable through IClipboardClient. A missing epoch throws
        /// synchronously from EpochPayload before any RPC is made.
        /// </summary>
        Task IClipboardClient.ClearAsync(string dictionaryEpoch)
        {
            return SendClipboardMutationAsync("clipboard.clear", EpochPayload(dictionaryEpoch));
        }

        /// <summary>
        /// Because this method is async, validation errors from ContentPayload come back as a
        /// faulted task, not as a direct throw.
        /// </summary>
        public async Task<ClipboardAddResult> AddToPhrasesAsync(IReadOnlyList<ClipboardItemData> items)
        {
            return await AddToPhrasesCoreAsync("clipboard.addToPhrases", ContentPayload(items))
                .ConfigureAwait(false);
        }

        public async Task<ClipboardAddResult> AddAllToPhrasesAsync(string dictionaryEpoch)
        {
            return await AddToPhrasesCoreAsync("clipboard.addAllToPhrases", EpochPayload(dictionaryEpoch))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// A null or empty epoch is reported as SettingsRpcException code "unavailable" rather than
        /// ArgumentException, so callers that handle RPC errors also handle this case.
        /// </summary>
        private static IDictionary<string, object> EpochPayload(string dictionaryEpoch)
        {
            if (string.IsNullOrEmpty(dictionaryEpoch))
            {
                throw new SettingsRpcException("unavailable", "Dictionary epoch is required");
            }
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "dictionaryEpoch", dictionaryEpoch },
            };
        }

        /// <summary>
        /// Runs a clipboard add and reads how many entries were added and skipped. Failures are
        /// logged on every occurrence, unlike the de-duplicated query logging.
        /// </summary>
        private async Task<ClipboardAddResult> AddToPhrasesCoreAsync(
            string method,
            IDictionary<string, object> payload)
        {
            IDictionary<string, object> response;
            try
            {
                response = await SendClipboardAsync(method, payload).ConfigureAwait(false);
            }
            catch (SettingsRpcException ex)
            {
                SettingsLog.Warn("clipboard rpc failed " + method + " errorCode=" + ex.Code);
                throw;
            }
            // The outer envelope's "ok" has already been checked in ParseResponse. This checks the
            // inner payload's own "ok" acknowledgement.
            RequireOk(response, method);
            // Missing or unconvertible counts fall back to 0.
            return new ClipboardAddResult(
                ReadCount(response, "addedCount", 0),
                ReadCount(response, "skippedCount", 0));
        }

        /// <summary>
        /// Builds {"items":[{"content":...}, ...]} from clipboard items. The whole list is
        /// validated before anything is sent, and each content value is passed as-is.
        /// </summary>
        private static IDictionary<string, object> ContentPayload(IReadOnlyList<ClipboardItemData> items)
        {
            if (items == null || items.Count == 0)
                throw new ArgumentException("Items are required", nameof(items));
            var list = new List<object>();
            foreach (var item in items)
            {
                if (item == null)
                    throw new ArgumentException("Items must not contain null entries", nameof(items));
                list.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "content", item.Content },
                });
            }
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "items", list },
            };
        }

        /// <summary>
        /// Shared path for clipboard operations that change state. It logs the send, logs and
        /// rethrows RPC failures, and then requires a true "ok" inside the payload.
        /// </summary>
        private async Task SendClipboardMutationAsync(string method, IDictionary<string, object> payload)
        {
            SettingsLog.Info("clipboard rpc send " + method);
            IDictionary<string, object> response;
            try
            {
                response = await SendClipboardAsync(method, payload).ConfigureAwait(false);
            }
            catch (SettingsRpcException ex)
            {
                SettingsLog.Warn("clipboard rpc failed " + method + " errorCode=" + ex.Code);
                throw;
            }
            RequireOk(response, method);
        }

        private static void RequireOk(IDictionary<string, object> response, string method)
        {
            // A missing, non-boolean or false "ok" all count as failure.
            if (!response.TryGetValue("ok", out var okRaw) || !(okRaw is bool ok) || !ok)
            {
                SettingsLog.Warn("clipboard rpc returned non-ok payload " + method);
                throw new SettingsRpcException("invalid_response", "Missing clipboard mutation acknowledgement");
            }
        }

        /// <summary>
        /// Reads an integer count, using the fallback when the key is absent, null or not
        /// convertible. Convert.ToInt64 accepts numeric types and numeric strings and rounds
        /// doubles to the nearest value, with ties going to the even neighbour: 3.7 becomes 4 and
        /// 2.5 becomes 2. A string such as "abc" throws inside and returns the fallback.
        /// </summary>
        private static int ReadCount(IDictionary<string, object> source, string key, int fallback)
        {
            if (!source.TryGetValue(key, out var raw) || raw == null)
                return fallback;
            try
            {
                // The value is narrowed from long to int.
                return (int)Convert.ToInt64(raw, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Task.Run moves the synchronous Connect and Write at the start of SendFrameAsync off the
        /// caller's thread. The result is the inner "payload" object, not the whole envelope.
        /// </summary>
        private Task<IDictionary<string, object>> SendClipboardAsync(
            string method,
            IDictionary<string, object> payload)
        {
            return Task.Run(async () =>
            {
                var responseJson = await SendFrameAsync(CreateRequestJson(method, payload)).ConfigureAwait(false);
                var outer = ParseResponse(responseJson);
                if (outer.TryGetValue("payload", out var payloadRaw)
                    && payloadRaw is IDictionary<string, object> result)
                {
                    return result;
                }
                throw new SettingsRpcException("invalid_response", "Missing clipboard payload");
            });
        }

        public Task SetPageVisibleAsync(bool visible)
        {
            // The hint only queues a visibility change and returns the shared drain task. Its
            // outcome is never reported as an exception.
            return QueuePhraseSync("visibility", visible);
        }

        public Task RequestCloudRefreshAsync()
        {
            return QueuePhraseSync("refresh", null);
        }

        /// <summary>
        /// The false argument is ignored by the close branch. Only the action matters.
        /// </summary>
        public Task CloseCommonPhraseSyncAsync()
        {
            return QueuePhraseSync("close", false);
        }

        /// <summary>
        /// Merges a sync hint into the pending flags and makes sure a drain task is running. It
        /// returns that task, so awaiting it waits for every hint queued so far, including hints
        /// from other callers.
        /// </summary>
        private Task QueuePhraseSync(string action, bool? visible)
        {
            lock (phraseSyncLock)
            {
                // After a close has been queued, all later hints are dropped. The current tail is
                // returned, and it may already be complete.
                if (phraseSyncClosing)
                {
                    return phraseSyncTail;
                }
                // A close discards any pending visibility, hide and refresh, so the drain sends
                // only the close.
                if (action == "close")
                {
                    phraseSyncClose = phraseSyncClosing = true;
                    phraseSyncVisibility = null;
                    phraseSyncRefresh = phraseSyncHide = false;
                }
                else if (action == "refresh")
                {
                    phraseSyncRefresh = true;
                }
                else if (visible == false && phraseSyncLastVisibility == false)
                {
                    return phraseSyncTail;
                }
                else
                {
                    // The latest visibility replaces any unsent one. A hide also sets
                    // phraseSyncHide. For example, show, hide, show arriving before the drain runs
                    // leaves visibility true with the hide flag set, so the drain sends hide and
                    // then show.
                    phraseSyncLastVisibility = visible;
                    phraseSyncVisibility = visible;
                    if (visible == false)
                    {
                        phraseSyncHide = true;
                    }
                }
                // The check here and the reset in DrainPhraseSyncAsync both happen under
                // phraseSyncLock. A hint that arrives just as the drain finds nothing to do
                // therefore starts a new task and is never stranded.
                if (!phraseSyncRunning)
                {
                    phraseSyncRunning = true;
                    // If a drain is already running, the existing tail is returned. That drain
                    // checks the flags again on its next loop and picks up this hint.
                    phraseSyncTail = Task.Run(DrainPhraseSyncAsync);
                }
                return phraseSyncTail;
            }
        }

        /// <summary>
        /// Sends pending hints one at a time, in priority order: close, then hide, then the latest
        /// visibility, then refresh. The lock is held only while choosing the next action, so
        /// callers can keep queuing hints while an RPC is in flight.
        /// </summary>
        private async Task DrainPhraseSyncAsync()
        {
            while (true)
            {
                bool? visible = null;
                string action;
                lock (phraseSyncLock)
                {
                    if (phraseSyncClose)
                    {
                        action = "close";
                        phraseSyncClose = false;
                    }
                    else if (phraseSyncHide)
                    {
                        action = "visibility";
                        visible = false;
                        phraseSyncHide = false;
                        // If the pending visibility is also false, it is cleared so the same hide
                        // is not sent a second time.
                        if (phraseSyncVisibility == false)
                        {
                            phraseSyncVisibility = null;
                        }
                    }
                    else if (phraseSyncVisibility.HasValue)
                    {
                        action = "visibility";
                        visible = phraseSyncVisibility;
                        phraseSyncVisibility = null;
                    }
                    else if (phraseSyncRefresh)
                    {
                        action = "refresh";
                        phraseSyncRefresh = false;
                    }
                    else
                    {
                        // The running flag is cleared in the same locked block that found no work,
                        // so QueuePhraseSync will start a new drain for the next hint.
                        phraseSyncRunning = false;
                        break;
                    }
                }

                // Only visibility actions carry "visible". Refresh and close send just the action.
                var payload = new Dictionary<string, object> { { "action", action } };
                if (visible.HasValue)
                {
                    payload["visible"] = visible.Value;
                }
                try
                {
                    // Each hint is sent as a common-phrase operation, so the service must answer
                    // with "ok": true in the payload.
                    await SendCommonPhraseMutationAsync("commonPhrase.sync", payload).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Failures are logged and swallowed, so the remaining hints are still sent and
                    // the tail task never faults for awaiting callers.
                    SettingsLog.Error("common phrase sync hint failed action=" + action, ex);
                }
            }
        }

        /// <summary>
        /// Asks the service whether a snapshot epoch is still current. This bypasses the hint
        /// queue, so it is not ordered with queued sync hints, and RPC errors reach the caller.
        /// </summary>
        public async Task<bool> IsSnapshotCurrentAsync(string dictionaryEpoch)
        {
            // A null or empty epoch is treated as stale without making an RPC.
            if (string.IsNullOrEmpty(dictionaryEpoch))
            {
                return false;
            }
            var response = await SendCommonPhraseAsync(
                "commonPhrase.sync",
                new Dictionary<string, object>
                {
                    { "action", "validate_snapshot" },
                    { "dictionaryEpoch", dictionaryEpoch },
                }).ConfigureAwait(false);
            // Only an explicit true "current" counts as current.
            return response.TryGetValue("current", out var currentValue)
                && currentValue is bool current
                && current;
        }

        /// <summary>
        /// Always true. Availability is not checked against the service.
        /// </summary>
        public bool IsAvailable => true;

        /// <summary>
        /// Fetches one page of common phrases. Offset and size are checked the same way as
        /// clipboard pages.
        /// </summary>
        public async Task<CommonPhrasePage> FetchAsync(int offset, int size)
        {
            if (offset < 0)
                throw new ArgumentOutOfRangeException(nameof(offset));
            if (size < 1)
                throw new ArgumentOutOfRangeException(nameof(size));
            var payload = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "offset", offset },
                { "size", size },
            };
            var response = await SendCommonPhraseAsync("commonPhrase.fetchPage", payload).ConfigureAwait(false);
            if (!response.TryGetValue("items", out var itemsRaw) || !(itemsRaw is IEnumerable itemsEnum))
                throw new SettingsRpcException("invalid_response", "Missing common phrase items");

            var result = new List<CommonPhraseData>();
            foreach (var raw in itemsEnum)
            {
                // Non-object entries are skipped, and missing content or input becomes an empty
                // string.
                if (!(raw is IDictionary<string, object> dict))
                    continue;
                var content = dict.TryGetValue("content", out var contentRaw) && contentRaw is string contentText ? contentText : string.Empty;
                var input = dict.TryGetValue("input", out var inputRaw) && inputRaw is string inputText ? inputText : string.Empty;
                result.Add(new CommonPhraseData(content, input));
            }
            // Unlike ReadCount, this conversion is not wrapped in a try. An unconvertible
            // totalCount fails the call with the conversion exception, and only a missing or null
            // value falls back to the item count.
            var total = response.TryGetValue("totalCount", out var totalRaw) && totalRaw != null
                ? (int)Convert.ToInt64(totalRaw, CultureInfo.InvariantCulture)
                : result.Count;
            var dictionaryEpoch = response.TryGetValue("dictionaryEpoch", out var dictionaryEpochRaw)
                ? dictionaryEpochRaw as string
                : null;
            return new CommonPhrasePage(result, total, dictionaryEpoch);
        }

        /// <summary>
        /// Not async, so blank content throws ArgumentException directly to the caller. An empty
        /// inputCode is left out of the payload.
        /// </summary>
        public Task AddAsync(string content, string inputCode)
        {
            var payload = ContentPayload(content, inputCode);
            return SendCommonPhraseMutationAsync("commonPhrase.add", payload);
        }

        /// <summary>
        /// The old entry is identified by oldContent and oldInputCode. oldInputCode is always sent,
        /// as an empty string when null, while the new inputCode is left out when empty.
        /// </summary>
        public Task UpdateAsync(string oldContent, string oldInputCode, string content, string inputCode)
        {
            if (string.IsNullOrEmpty(oldContent))
                throw new ArgumentException("Old content is required", nameof(oldContent));
            var payload = ContentPayload(content, inputCode);
            // ContentPayload never adds these keys, so Add cannot hit a duplicate.
            payload.Add("oldContent", oldContent);
            payload.Add("oldInputCode", oldInputCode ?? string.Empty);
            return SendCommonPhraseMutationAsync("commonPhrase.update", payload);
        }

        /// <summary>
        /// Each phrase is sent as a content and inputCode pair, with values as stored, including
        /// null. All entries are validated before sending.
        /// </summary>
        public Task DeleteAsync(IReadOnlyList<CommonPhraseData> items)
        {
            if (items == null || items.Count == 0)
                throw new ArgumentException("Items are required", nameof(items));
            var list = new List<object>();
            foreach (var item in items)
            {
                if (item == null)
                    throw new ArgumentException("Items must not contain null entries", nameof(items));
                list.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "content", item.Content },
                    { "inputCode", item.InputCode },
                });
            }
            var payload = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "items", list },
            };
            return SendCommonPhraseMutationAsync("commonPhrase.delete", payload);
        }

        /// <summary>
        /// The epoch-checked clear reachable through ICommonPhraseClient. A missing epoch throws
        /// synchronously.
        /// </summary>
        Task ICommonPhraseClient.ClearAsync(string dictionaryEpoch)
        {
            return SendCommonPhraseMutationAsync("commonPhrase.clear", DictionaryEpochPayload(dictionaryEpoch));
        }

        /// <summary>
        /// Same rule as EpochPayload: a missing epoch is a SettingsRpcException with code
        /// "unavailable".
        /// </summary>
        private static IDictionary<string, object> DictionaryEpochPayload(string dictionaryEpoch)
        {
            if (string.IsNullOrEmpty(dictionaryEpoch))
            {
                throw new SettingsRpcException("unavailable", "Dictionary epoch is required");
            }
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "dictionaryEpoch", dictionaryEpoch },
            };
        }

        /// <summary>
        /// Asks the service what input code it would give the content. Whitespace-only content is
        /// rejected inside the async method, so it arrives as a faulted task.
        /// </summary>
        public async Task<string> PreviewInputCodeAsync(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
                throw new ArgumentException("Content is required", nameof(content));
            var payload = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "content", content },
            };
            var response = await SendCommonPhraseAsync("commonPhrase.previewInputCode", payload).ConfigureAwait(false);
            // Any string is accepted, including an empty one. A missing or non-string value fails
            // the call.
            if (!response.TryGetValue("inputCode", out var codeRaw) || !(codeRaw is string code))
                throw new SettingsRpcException("invalid_response", "Missing common phrase input code preview");
            return code;
        }

        /// <summary>
        /// Whitespace-only content is rejected. The returned dictionary stays mutable, so
        /// UpdateAsync can add the old-entry keys.
        /// </summary>
        private static IDictionary<string, object> ContentPayload(string content, string inputCode)
        {
            if (string.IsNullOrWhiteSpace(content))
                throw new ArgumentException("Content is required", nameof(content));
            var payload = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "content", content },
            };
            if (!string.IsNullOrEmpty(inputCode))
            {
                payload.Add("inputCode", inputCode);
            }
            return payload;
        }

        /// <summary>
        /// Shared path for common-phrase operations that change state. Outer failures are logged
        /// and rethrown, and the inner payload must carry "ok": true.
        /// </summary>
        private async Task SendCommonPhraseMutationAsync(string method, IDictionary<string, object> payload)
        {
            SettingsLog.Info("common phrase rpc send " + method);
            IDictionary<string, object> response;
            try
            {
                response = await SendCommonPhraseAsync(method, payload).ConfigureAwait(false);
            }
            catch (SettingsRpcException ex)
            {
                SettingsLog.Warn("common phrase rpc failed " + method + " errorCode=" + ex.Code);
                throw;
            }
            if (!response.TryGetValue("ok", out var okRaw) || !(okRaw is bool ok) || !ok)
            {
                SettingsLog.Warn("common phrase rpc returned non-ok payload " + method);
                throw new SettingsRpcException("invalid_response", "Missing common phrase mutation acknowledgement");
            }
        }

        /// <summary>
        /// Same pattern as SendClipboardAsync: pooled thread, full envelope check, then the inner
        /// payload is returned.
        /// </summary>
        private Task<IDictionary<string, object>> SendCommonPhraseAsync(string method, IDictionary<string, object> payload)
        {
            return Task.Run(async () =>
            {
                var responseJson = await SendFrameAsync(CreateRequestJson(method, payload)).ConfigureAwait(false);
                var outer = ParseResponse(responseJson);
                if (outer.TryGetValue("payload", out var payloadRaw)
                    && payloadRaw is IDictionary<string, object> result)
                {
                    return result;
                }
                throw new SettingsRpcException("invalid_response", "Missing common phrase payload");
            });
        }

        /// <summary>
        /// Blocks the calling thread for the whole exchange, waiting behind any other SendRequest
        /// already holding syncRoot.
        /// </summary>
        public IDictionary<string, object> GetSnapshot()
        {
            return ExtractSnapshot(SendRequest("settings.get", null));
        }

        /// <summary>
        /// The patch is nested under "patch". The result is the snapshot the service reports after
        /// applying it, flattened by ExtractSnapshot.
        /// </summary>
        public IDictionary<string, object> ApplyPatch(IDictionary<string, object> patch)
        {
            if (patch == null)
            {
                throw new ArgumentNullException(nameof(patch));
            }
            var request = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "patch", patch },
            };
            return ExtractSnapshot(SendRequest("settings.update", request));
        }

        /// <summary>
        /// A missing payload gives an empty result instead of an error. RPC errors from SendRequest
        /// still propagate.
        /// </summary>
        public MicrophoneListResult GetMicrophoneList()
        {
            var response = SendRequest("settings.getMicrophoneList", null);
            var result = new MicrophoneListResult();
            if (!response.TryGetValue("payload", out var payloadRaw)
                || !(payloadRaw is IDictionary<string, object> payload))
            {
                return result;
            }
            if (payload.TryGetValue("selectedMicrophoneId", out var selectedRaw)
                && selectedRaw is string selectedId)
            {
                result.SelectedMicrophoneId = selectedId;
            }
            if (payload.TryGetValue("devices", out var devicesRaw)
                && devicesRaw is IEnumerable devicesEnum)
            {
                // Non-object device entries are skipped. A field that is missing or has the wrong
                // type leaves that property as the constructor set it.
                foreach (var raw in devicesEnum)
                {
                    if (!(raw is IDictionary<string, object> d))
                    {
                        continue;
                    }
                    var info = new MicrophoneInfo();
                    if (d.TryGetValue("id", out var idRaw) && idRaw is string idStr)
                    {
                        info.Id = idStr;
                    }
                    if (d.TryGetValue("name", out var nameRaw) && nameRaw is string nameStr)
                    {
                        info.Name = nameStr;
                    }
                    if (d.TryGetValue("isDefault", out var defRaw) && defRaw is bool defBool)
                    {
                        info.IsDefault = defBool;
                    }

                    result.Devices.Add(info);
                }
            }
            return result;
        }

        public UpdateCheckRequestStatus RequestUpdateCheck()
        {
            return RequestUpdateAction("update.check");
        }

        /// <summary>
        /// Maps the service's update state onto a UI snapshot. If payload.state is missing, the
        /// snapshot is returned exactly as constructed.
        /// </summary>
        public UpdateStatusSnapshot GetUpdateStatus()
        {
            var response = SendRequest("update.status", null);
            var result = new UpdateStatusSnapshot();
            if (!response.TryGetValue("payload", out var payloadRaw)
                || !(payloadRaw is IDictionary<string, object> payload)
                || !payload.TryGetValue("state", out var stateRaw)
                || !(stateRaw is IDictionary<string, object> state))
            {
                return result;
            }
            // ReadString returns an empty string for a missing phase, and ParseUpdatePhase maps
            // that to Latest.
            result.Phase = ParseUpdatePhase(ReadString(state, "phase"));
            result.Trigger = ReadString(state, "trigger");
            result.CurrentVersionName = ReadString(state, "current_version_name");
            result.CurrentVersionCode = ReadInt64(state, "current_version_code");
            // The long is narrowed to int, and a missing value gives 0.
            result.ProgressPercent = (int)ReadInt64(state, "progress_percent");
            result.ErrorReason = ReadString(state, "error_reason");
            result.CompletedUtc = ReadInt64(state, "completed_utc");
            result.CandidateUnread = ReadBoolean(state, "candidate_unread", false);
            result.ChangeLogUnread = ReadBoolean(state, "change_log_unread", false);
            // Automatic updates count as enabled unless the service says otherwise. The other
            // flags default to false.
            result.AutomaticUpdateEnabled = ReadBoolean(state, "automatic_update_enabled", true);
            // Whether the key exists is passed separately, so the policy can tell an absent
            // install_mode from one present with a null value.
            var hasInstallMode = state.TryGetValue("install_mode", out var installModeRaw);
            result.InstallMode = UpdateInstallModePolicy.ParseServiceValue(hasInstallMode, installModeRaw);
            result.InstallConfirmationRequired = ReadBoolean(state, "install_confirmation_required", false);
            result.InstallWaiting = ReadBoolean(state, "install_waiting", false);
            // Target version fields are filled only when a candidate object is present. Otherwise
            // they keep their constructed values.
            if (state.TryGetValue("candidate", out var candidateRaw)
                && candidateRaw is IDictionary<string, object> candidate)
            {
                result.TargetVersionName = ReadString(candidate, "version_name");
                result.TargetVersionCode = ReadInt64(candidate, "version_code");
                result.ChangeLog = ReadString(candidate, "change_log");
            }
            return result;
        }

        /// <summary>
        /// A blank entry source is sent as "update_tab".
        /// </summary>
        public UpdateCheckRequestStatus RequestInstallUpdate(string entrySource, bool reportButtonClick)
        {
            var payload = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "entry_source", string.IsNullOrWhiteSpace(entrySource) ? "update_tab" : entrySource },
                { "report_button_click", reportButtonClick },
            };
            return RequestUpdateAction("update.install", payload);
        }

        public UpdateCheckRequestStatus CommitManualUpdate(bool reportButtonClick)
        {
            var payload = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "report_button_click", reportButtonClick },
            };
            return RequestUpdateAction("update.commit", payload);
        }

        /// <summary>
        /// Reports a click. The method returns nothing, but RPC errors from SendRequest are not
        /// caught here and reach the caller.
        /// </summary>
        public void ReportPushUpdateEntryClick(
            string updateType,
            string pushContent,
            string clickButton)
        {
            var payload = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "update_type", updateType ?? string.Empty },
                { "push_content", pushContent ?? string.Empty },
                { "click_button", clickButton ?? string.Empty },
            };
            SendRequest("update.reportEntryClick", payload);
        }

        public void ReportCrosscopyGuideClick(string guideType, string buttonName)
        {
            var payload = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "guide_type", guideType ?? string.Empty },
                { "button_name", buttonName ?? string.Empty },
            };
            SendRequest("crosscopy.reportGuideClick", payload);
        }

        public UpdateCheckRequestStatus CancelManualUpdate()
        {
            return RequestUpdateAction("update.cancel");
        }

        public void AcknowledgeAvailableUpdate()
        {
            SendRequest("update.acknowledgeAvailable", null);
        }

        public void AcknowledgeInstalledUpdate()
        {
            SendRequest("update.acknowledgeInstalled", null);
        }

        /// <summary>
        /// Unlike the other getters, this one throws when the flag is missing or not a boolean
        /// instead of returning a default.
        /// </summary>
        public RuntimeStatusResult GetRuntimeStatus()
        {
            var response = SendRequest("settings.getRuntimeStatus", null);
            if (response.TryGetValue("payload", out var payloadRaw)
                && payloadRaw is IDictionary<string, object> payload
                && payload.TryGetValue("systemChEnHotkeyIsCtrlSpace", out var flagRaw)
                && flagRaw is bool flag)
            {
                return new RuntimeStatusResult
                {
                    SystemChEnHotkeyIsCtrlSpace = flag,
                };
            }

            throw new SettingsRpcException(
                "operation_failed",
                "runtime status payload missing systemChEnHotkeyIsCtrlSpace");
        }

        /// <summary>
        /// The modifiers are copied into a new list, with null becoming an empty list, so the
        /// caller's list is not held by the request.
        /// </summary>
        public ShortcutValidationResult ValidateShortcut(int keyCode, IList<string> modifiers, string purpose)
        {
            var request = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "keyCode", keyCode },
                { "modifiers", new List<string>(modifiers ?? new List<string>()) },
                { "purpose", purpose ?? string.Empty },
            };
            var response = SendRequest("settings.validateShortcut", request);
            return ExtractShortcutResult(response);
        }

        /// <summary>
        /// Returns true only when the payload holds a boolean "ok" that is true. Any exception,
        /// including an unreachable service, is reported as false.
        /// </summary>
        public bool StartShortcutRecording(long hwnd, string cookie)
        {
            var request = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "hwnd", hwnd },
                { "cookie", cookie ?? string.Empty },
            };
            try
            {
                var response = SendRequest("settings.startShortcutRecording", request);
                if (response.TryGetValue("payload", out var payloadRaw)
                    && payloadRaw is IDictionary<string, object> payload
                    && payload.TryGetValue("ok", out var okRaw)
                    && okRaw is bool ok)
                {
                    return ok;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Errors are swallowed, so stopping never throws to the caller.
        /// </summary>
        public void StopShortcutRecording(string cookie)
        {
            var request = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "cookie", cookie ?? string.Empty },
            };
            try
            {
                SendRequest("settings.stopShortcutRecording", request);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Best-effort notice. Any failure is ignored.
        /// </summary>
        public void SetVoiceTryoutActive(bool active)
        {
            var request = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "active", active },
            };
            try
            {
                SendRequest("settings.setVoiceTryoutActive", request);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A null device id is sent as an empty string. Failures are ignored.
        /// </summary>
        public void StartMicMeter(string deviceId)
        {
            var request = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "deviceId", deviceId ?? string.Empty },
            };
            try
            {
                SendRequest("settings.startMicMeter", request);
            }
            catch (Exception)
            {
            }
        }

        public void StopMicMeter()
        {
            try
            {
                SendRequest("settings.stopMicMeter", null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses SendRequestUnlocked, so level polling is not queued behind a SendRequest holding
        /// syncRoot. It still blocks the calling thread until the reply arrives.
        /// </summary>
        public MicLevelResult GetMicLevel()
        {
            var response = SendRequestUnlocked("settings.getMicLevel", null);
            var result = new MicLevelResult();
            if (!response.TryGetValue("payload", out var payloadRaw)
                || !(payloadRaw is IDictionary<string, object> payload))
            {
                return result;
            }
            result.Active = ReadBoolean(payload, "active", false);
            if (!payload.TryGetValue("amplitude", out var ampRaw))
            {
                return result;
            }
            double ampValue;
            // Only double, int and long amplitudes are read. Any other type leaves the amplitude
            // as constructed.
            switch (ampRaw)
            {
                case double ampD:
                    ampValue = ampD;
                    break;
                case int ampInt:
                    ampValue = ampInt;
                    break;
                case long ampLong:
                    ampValue = ampLong;
                    break;
                default:
                    return result;
            }
            // NaN, zero and negative values are ignored.
            if (double.IsNaN(ampValue) || ampValue <= 0.0)
            {
                return result;
            }
            // Values are clamped to at most 1.0. For example, 1.7 becomes 1.0 and 0.35 stays 0.35.
            result.Amplitude = ampValue >= 1.0 ? 1.0 : ampValue;
            return result;
        }

        public void CompleteOnboarding()
        {
            SendRequest("settings.completeOnboarding", null);
        }

        /// <summary>
        /// Reads a validation verdict from "payload", or from "result" when "payload" is not an
        /// object. A reply with neither counts as a pass.
        /// </summary>
        private static ShortcutValidationResult ExtractShortcutResult(IDictionary<string, object> response)
        {
            IDictionary<string, object> resultPayload = null;
            if (response.TryGetValue("payload", out var payloadRaw)
                && payloadRaw is IDictionary<string, object> payload)
            {
                resultPayload = payload;
            }
            else if (response.TryGetValue("result", out var resultRaw)
                && resultRaw is IDictionary<string, object> resultDict)
            {
                resultPayload = resultDict;
            }

            if (resultPayload == null)
            {
                return ShortcutValidationResult.Pass();
            }

            // "ok" defaults to true. For example, {"payload":{"reason":"x"}} passes with reason
            // "x".
            var ok = true;
            if (resultPayload.TryGetValue("ok", out var okRaw) && okRaw is bool okBool)
            {
                ok = okBool;
            }

            var reason = string.Empty;
            if (resultPayload.TryGetValue("reason", out var reasonRaw) && reasonRaw is string reasonStr)
            {
                reason = reasonStr;
            }

            var message = string.Empty;
            if (resultPayload.TryGetValue("message", out var messageRaw) && messageRaw is string messageStr)
            {
                message = messageStr;
            }

            return new ShortcutValidationResult(ok, reason, message);
        }

        /// <summary>
        /// Maps the service's status string to the enum. A missing payload, missing status or
        /// unknown string gives Unavailable, while RPC errors still throw from SendRequest.
        /// </summary>
        private UpdateCheckRequestStatus RequestUpdateAction(
            string method,
            IDictionary<string, object> requestPayload = null)
        {
            var response = SendRequest(method, requestPayload);
            if (response.TryGetValue("payload", out var payloadRaw)
                && payloadRaw is IDictionary<string, object> payload
                && payload.TryGetValue("status", out var statusRaw)
                && statusRaw is string status)
            {
                switch (status)
                {
                    case "accepted":
                        return UpdateCheckRequestStatus.Accepted;
                    case "busy":
                        return UpdateCheckRequestStatus.Busy;
                    case "invalid_state":
                        return UpdateCheckRequestStatus.InvalidState;
                }
            }
            return UpdateCheckRequestStatus.Unavailable;
        }

        /// <summary>
        /// Unknown or missing phases map to Latest, the idle phase.
        /// </summary>
        private static UpdateUiPhase ParseUpdatePhase(string phase)
        {
            // The match is exact and case-sensitive. A null or empty phase also falls to the
            // default.
            switch (phase)
            {
                case "checking":
                    return UpdateUiPhase.Checking;
                case "available":
                    return UpdateUiPhase.Available;
                case "downloading":
                    return UpdateUiPhase.Downloading;
                case "ready_to_install":
                    return UpdateUiPhase.ReadyToInstall;
                case "installing":
                    return UpdateUiPhase.Installing;
                case "installed":
                    return UpdateUiPhase.Installed;
                case "failed":
                    return UpdateUiPhase.Failed;
                default:
                    return UpdateUiPhase.Latest;
            }
        }

        /// <summary>
        /// A missing or non-string value becomes an empty string, never null.
        /// </summary>
        private static string ReadString(IDictionary<string, object> source, string key)
        {
            return source.TryGetValue(key, out var raw) && raw is string value
                ? value
                : string.Empty;
        }

        /// <summary>
        /// Any conversion failure, including overflow or a non-numeric string, gives 0.
        /// </summary>
        private static long ReadInt64(IDictionary<string, object> source, string key)
        {
            if (!source.TryGetValue(key, out var raw) || raw == null)
            {
                return 0;
            }
            try
            {
                return Convert.ToInt64(raw, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Convert.ToBoolean accepts booleans, numbers (non-zero means true) and the strings "true"
        /// and "false" in any case. A string such as "yes" throws inside and returns the fallback.
        /// </summary>
        private static bool ReadBoolean(IDictionary<string, object> source, string key, bool fallback)
        {
            if (!source.TryGetValue(key, out var raw) || raw == null)
            {
                return fallback;
            }
            try
            {
                return Convert.ToBoolean(raw, CultureInfo.InvariantCulture);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// JSON is built before taking the lock and parsed after releasing it, so only the pipe
        /// exchange itself is serialized.
        /// </summary>
        private IDictionary<string, object> SendRequest(
            string method,
            IDictionary<string, object> payload)
        {
            var requestJson = CreateRequestJson(method, payload);
            string responseJson;
            lock (syncRoot)
            {
                responseJson = SendFrame(requestJson);
            }
            return ParseResponse(responseJson);
        }

        private IDictionary<string, object> SendRequestUnlocked(
            string method,
            IDictionary<string, object> payload)
        {
            var requestJson = CreateRequestJson(method, payload);
            var task = SendFrameAsync(requestJson);
            // Blocks on the async exchange. GetResult rethrows the original exception rather than
            // an AggregateException. SendFrameAsync awaits with ConfigureAwait(false), so its
            // continuations do not need the blocked caller's synchronization context.
            var responseJson = task.GetAwaiter().GetResult();
            return ParseResponse(responseJson);
        }

        /// <summary>
        /// Builds the request envelope. Each call gets a fresh requestId written as 32 hex digits
        /// without hyphens, and a null payload leaves the "payload" key out entirely.
        /// </summary>
        private static string CreateRequestJson(
            string method,
            IDictionary<string, object> payload)
        {
            var dict = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "version", ProtocolVersion },
                { "requestId", Guid.NewGuid().ToString("N") },
                { "method", method },
            };
            if (payload != null)
            {
                dict["payload"] = payload;
            }
            return MiniJson.Serialize(dict);
        }

        /// <summary>
        /// Validates the reply envelope and returns it whole. Callers pull "payload" from it
        /// themselves.
        /// </summary>
        private static IDictionary<string, object> ParseResponse(string responseJson)
        {
            object parsed;
            try
            {
                parsed = MiniJson.Parse(responseJson);
            }
            catch (Exception ex)
            {
                // Malformed JSON is wrapped as "operation_failed", with the parser's message
                // included and its exception kept as the inner exception.
                throw new SettingsRpcException("operation_failed", "invalid response JSON: " + ex.Message, ex);
            }

            if (!(parsed is IDictionary<string, object> response))
            {
                throw new SettingsRpcException("operation_failed", "response is not an object");
            }

            // Anything other than a literal true "ok" is a failure. The error code and message are
            // taken from "error" when they are strings, and generic defaults are used otherwise.
            if (!response.TryGetValue("ok", out var okRaw) || !(okRaw is bool ok) || !ok)
            {
                var code = "operation_failed";
                var message = "service returned error";
                if (response.TryGetValue("error", out var errRaw) && errRaw is IDictionary<string, object> err)
                {
                    if (err.TryGetValue("code", out var codeRaw) && codeRaw is string codeStr)
                    {
                        code = codeStr;
                    }
                    if (err.TryGetValue("message", out var msgRaw) && msgRaw is string msgStr)
                    {
                        message = msgStr;
                    }
                }
                throw new SettingsRpcException(code, message);
            }

            return response;
        }

        /// <summary>
        /// Flattens the reply's payload into one dictionary. It starts from "snapshot" and adds the
        /// payload's other keys that the snapshot does not already have. For example,
        /// {snapshot:{a:1}, a:2, b:3} gives {a:1, b:3}. A missing payload or snapshot gives an
        /// empty dictionary.
        /// </summary>
        private static IDictionary<string, object> ExtractSnapshot(IDictionary<string, object> response)
        {
            if (!response.TryGetValue("payload", out var payloadRaw)
                || !(payloadRaw is IDictionary<string, object> payload))
            {
                return new Dictionary<string, object>();
            }
            if (payload.TryGetValue("snapshot", out var snapshotRaw)
                && snapshotRaw is IDictionary<string, object> snapshot)
            {
                var merged = new Dictionary<string, object>(snapshot, StringComparer.Ordinal);
                foreach (var pair in payload)
                {
                    if (pair.Key == "snapshot" || merged.ContainsKey(pair.Key))
                    {
                        continue;
                    }
                    merged[pair.Key] = pair.Value;
                }
                return merged;
            }
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Synchronous exchange used under syncRoot. Connect timeouts and IO errors become
        /// "service_unavailable", and other exception types pass through unchanged.
        /// </summary>
        private string SendFrame(string requestJson)
        {
            using (var pipe = new NamedPipeClientStream(
                Server,
                pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous,
                TokenImpersonationLevel.None))
            {
                try
                {
                    pipe.Connect(ConnectTimeoutMs);
                }
                catch (TimeoutException ex)
                {
                    throw new SettingsRpcException(
                        "service_unavailable",
                        "ImeService settings pipe not reachable: " + ex.Message,
                        ex);
                }
                catch (IOException ex)
                {
                    throw new SettingsRpcException(
                        "service_unavailable",
                        "settings pipe IO failed during connect: " + ex.Message,
                        ex);
                }
                // The framing reads the pipe as a plain byte stream, so byte mode is set before
                // any reads.
                pipe.ReadMode = PipeTransmissionMode.Byte;

                var body = Utf8NoBom.GetBytes(requestJson);
                // An empty request is refused before anything is written, since a zero length
                // prefix is also what the reply check treats as invalid.
                if (body.Length == 0)
                {
                    throw new SettingsRpcException("invalid_request", "empty request body");
                }
                var lengthBytes = new byte[4];
                lengthBytes[0] = (byte)(body.Length & 0xFF);
                lengthBytes[1] = (byte)((body.Length >> 8) & 0xFF);
                lengthBytes[2] = (byte)((body.Length >> 16) & 0xFF);
                lengthBytes[3] = (byte)((body.Length >> 24) & 0xFF);
                try
                {
                    pipe.Write(lengthBytes, 0, 4);
                    pipe.Write(body, 0, body.Length);
                    // Flushing pushes the whole frame out before the reply is read.
                    pipe.Flush();
                }
                catch (IOException ex)
                {
                    throw new SettingsRpcException(
                        "service_unavailable",
                        "write pipe failed: " + ex.Message,
                        ex);
                }

                // Each read gets its own IoTimeoutMs window. The reading phase can therefore take
                // up to 5000 ms for the prefix plus 5000 ms for the body, on top of a 2000 ms
                // connect and the write time.
                var lengthRaw = ReadWithTimeout(pipe, 4);
                var responseLen = lengthRaw[0] | (lengthRaw[1] << 8) | (lengthRaw[2] << 16) | (lengthRaw[3] << 24);
                if (responseLen <= 0 || responseLen > MaxResponseFrameBytes)
                {
                    throw new SettingsRpcException(
                        "operation_failed",
                        "invalid response frame length: " + responseLen);
                }
                // The body buffer is allocated only after the declared length passes the range
                // check.
                var response = ReadWithTimeout(pipe, responseLen);
                return Utf8NoBom.GetString(response);
            }
        }

        /// <summary>
        /// Runs ReadExactAsync and blocks for up to IoTimeoutMs. After a timeout, the read keeps
        /// running until SendFrame's using block disposes the pipe, and the continuation observes
        /// the failure that follows.
        /// </summary>
        private static byte[] ReadWithTimeout(NamedPipeClientStream pipe, int count)
        {
            var buffer = new byte[count];
            var task = ReadExactAsync(pipe, buffer, count);
            try
            {
                // Wait throws AggregateException if the read faults, and the catch below handles
                // that.
                if (!task.Wait(IoTimeoutMs))
                {
                    task.ContinueWith(
                        t => { _ = t.Exception; },
                        TaskContinuationOptions.OnlyOnFaulted);
                    // This exception is not an AggregateException, so it passes through the catch
                    // below unchanged.
                    throw new SettingsRpcException("service_unavailable", "read pipe timed out after " + IoTimeoutMs + "ms");
                }
            }
            catch (AggregateException ex)
            {
                var inner = ex.InnerException ?? ex;
                if (inner is SettingsRpcException)
                {
                    // ExceptionDispatchInfo rethrows the inner SettingsRpcException with its
                    // original stack, instead of wrapping it again.
                    ExceptionDispatchInfo.Capture(inner).Throw();
                }
                throw new SettingsRpcException(
                    "service_unavailable",
                    "read pipe failed: " + inner.Message,
                    inner);
            }
            return buffer;
        }

        /// <summary>
        /// Same framing as SendFrame, but the reads are awaited with a timeout for each chunk.
        /// Connect and Write are still synchronous and block the current thread, which is why every
        /// caller wraps this in Task.Run.
        /// </summary>
        private async Task<string> SendFrameAsync(string requestJson)
        {
            using (var pipe = new NamedPipeClientStream(
                ".",
                pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous,
                TokenImpersonationLevel.None))
            {
                try
                {
                    pipe.Connect(ConnectTimeoutMs);
                }
                catch (TimeoutException ex)
                {
                    throw new SettingsRpcException(
                        "service_unavailable",
                        "ImeService settings pipe not reachable: " + ex.Message,
                        ex);
                }
                catch (IOException ex)
                {
                    throw new SettingsRpcException(
                        "service_unavailable",
                        "settings pipe IO failed during connect: " + ex.Message,
                        ex);
                }
                pipe.ReadMode = PipeTransmissionMode.Byte;

                var body = Utf8NoBom.GetBytes(requestJson);
                if (body.Length == 0)
                {
                    throw new SettingsRpcException("invalid_request", "empty request body");
                }
                var lengthBytes = new byte[4];
                lengthBytes[0] = (byte)(body.Length & 0xFF);
                lengthBytes[1] = (byte)((body.Length >> 8) & 0xFF);
                lengthBytes[2] = (byte)((body.Length >> 16) & 0xFF);
                lengthBytes[3] = (byte)((body.Length >> 24) & 0xFF);
                try
                {
                    pipe.Write(lengthBytes, 0, 4);
                    pipe.Write(body, 0, body.Length);
                    pipe.Flush();
                }
                catch (IOException ex)
                {
                    throw new SettingsRpcException(
                        "service_unavailable",
                        "write pipe failed: " + ex.Message,
                        ex);
                }

                // Only IOException is mapped here. The frame-length error and read timeouts are
                // already SettingsRpcException and pass out unchanged.
                try
                {
                    var lenBuf = new byte[4];
                    await ReadExactWithTimeoutAsync(pipe, lenBuf, 0, lenBuf.Length).ConfigureAwait(false);
                    var responseLen = lenBuf[0] | (lenBuf[1] << 8) | (lenBuf[2] << 16) | (lenBuf[3] << 24);
                    if (responseLen <= 0 || responseLen > MaxResponseFrameBytes)
                    {
                        throw new SettingsRpcException(
                            "operation_failed",
                            "invalid response frame length: " + responseLen);
                    }
                    var responseBody = new byte[responseLen];
                    await ReadExactWithTimeoutAsync(pipe, responseBody, 0, responseLen).ConfigureAwait(false);
                    return Utf8NoBom.GetString(responseBody);
                }
                catch (IOException ex)
                {
                    throw new SettingsRpcException(
                        "service_unavailable",
                        "read pipe failed: " + ex.Message,
                        ex);
                }
            }
        }

        /// <summary>
        /// Fills buffer[offset..offset+count] in as many reads as needed. Each ReadAsync gets a
        /// fresh IoTimeoutMs window, so a reply that keeps trickling in can take longer than one
        /// window overall.
        /// </summary>
        private static async Task ReadExactWithTimeoutAsync(
            Stream stream,
            byte[] buffer,
            int offset,
            int count)
        {
            var read = 0;
            while (read < count)
            {
                var readTask = stream.ReadAsync(buffer, offset + read, count - read);
                var done = await Task.WhenAny(
                    readTask,
                    Task.Delay(IoTimeoutMs)).ConfigureAwait(false);
                // On timeout the stream is disposed to abort the pending read. The read is then
                // awaited so its failure is observed, and only after that is the timeout reported.
                if (!ReferenceEquals(done, readTask))
                {
                    stream.Dispose();
                    try
                    {
                        await readTask.ConfigureAwait(false);
                    }
                    catch
                    {
                        // Already timed out.
                    }
                    throw new SettingsRpcException("service_unavailable", "settings pipe read timed out");
                }
                var n = await readTask.ConfigureAwait(false);
                // A zero-byte read means the server closed the pipe before sending the full frame.
                if (n <= 0)
                {
                    throw new SettingsRpcException(
                        "service_unavailable",
                        "pipe closed before frame complete");
                }
                read += n;
            }
        }

        /// <summary>
        /// Reads exactly count bytes with no timeout of its own. ReadWithTimeout supplies the time
        /// limit, and IOException is mapped to "service_unavailable".
        /// </summary>
        private static async Task ReadExactAsync(NamedPipeClientStream pipe, byte[] buffer, int count)
        {
            var read = 0;
            while (read < count)
            {
                int n;
                try
                {
                    n = await pipe.ReadAsync(buffer, read, count - read).ConfigureAwait(false);
                }
                catch (IOException ex)
                {
                    throw new SettingsRpcException(
                        "service_unavailable",
                        "read pipe failed: " + ex.Message,
                        ex);
                }
                if (n <= 0)
                {
                    throw new SettingsRpcException(
                        "service_unavailable",
                        "pipe closed before frame complete");
                }
                read += n;
            }
        }

        /// <summary>
        /// Logs the default pipe path and returns a client bound to that pipe. No connection is
        /// opened and no request is sent here.
        /// </summary>
        public static SettingsRpcClient CreateAndPing()
        {
            SettingsLog.Info("settings rpc client constructed (pipe: \\\\.\\pipe\\MellaRix\\settings-rpc)");
            return new SettingsRpcClient();
        }

        /// <summary>
        /// Uses the pooled SendFrameAsync path with per-read timeouts and no cancellation. The
        /// overload that takes a timeout and a token has an overall deadline.
        /// </summary>
        public async Task<SuperTransferSnapshot> GetStateAsync()
        {
            var payload = await SendSuperTransferAsync("superTransfer.getState", null)
                .ConfigureAwait(false);
            return SuperTransferSnapshot.Parse(payload);
        }

        /// <summary>
        /// Not async, so a blank session id throws ArgumentException directly to the caller. The
        /// returned task yields the service's operation id.
        /// </summary>
        public Task<string> RefreshDevicesAsync(string sessionId)
        {
            return RequestSuperTransferOperationAsync(
                "superTransfer.refreshDevices",
                SessionPayload(sessionId));
        }

        public Task<string> SetDeviceEnabledAsync(
            string sessionId,
            string deviceId,
            bool enabled)
        {
            // The device id is checked before the session id. Both checks throw before any RPC or
            // log entry is made.
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                throw new ArgumentException("Device ID is required", nameof(deviceId));
            }
            // Only the enabled value is logged, not the session or device identifiers.
            SettingsLog.Info(
                "super transfer setDeviceEnabled received enabled="
                    + enabled.ToString());
            var payload = SessionPayload(sessionId);
            payload.Add("deviceId", deviceId);
            payload.Add("enabled", enabled);
            return RequestSuperTransferOperationAsync(
                "superTransfer.setDeviceEnabled",
                payload);
        }

        /// <summary>
        /// Returns a mutable dictionary so that callers can add operation-specific keys after the
        /// session id.
        /// </summary>
        private static IDictionary<string, object> SessionPayload(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                throw new ArgumentException("Session ID is required", nameof(sessionId));
            }
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "sessionId", sessionId },
            };
        }

        /// <summary>
        /// Starts a transfer operation and returns the id the service gives it. A missing,
        /// non-string or blank operationId fails the call even when the RPC itself succeeded.
        /// </summary>
        private async Task<string> RequestSuperTransferOperationAsync(
            string method,
            IDictionary<string, object> payload)
        {
            SettingsLog.Info("super transfer rpc send " + method);
            IDictionary<string, object> response;
            try
            {
                response = await SendSuperTransferAsync(method, payload)
                    .ConfigureAwait(false);
            }
            catch (SettingsRpcException ex)
            {
                SettingsLog.Warn(
                    "super transfer rpc failed " + method
                        + " errorCode=" + ex.Code);
                throw;
            }
            if (!response.TryGetValue("operationId", out var idRaw)
                || !(idRaw is string operationId)
                || string.IsNullOrWhiteSpace(operationId))
            {
                SettingsLog.Warn("super transfer rpc returned empty operationId " + method);
                throw new SettingsRpcException(
                    "invalid_response",
                    "Missing super transfer operation ID");
            }
            // The log records only that an id was present, not its value.
            SettingsLog.Info("super transfer rpc accepted " + method
                + " operationIdPresent=true");
            return operationId;
        }

        /// <summary>
        /// Same pattern as the clipboard and common-phrase senders: pooled thread, envelope check,
        /// then the inner payload object is returned.
        /// </summary>
        private Task<IDictionary<string, object>> SendSuperTransferAsync(
            string method,
            IDictionary<string, object> payload)
        {
            return Task.Run(async () =>
            {
                var responseJson = await SendFrameAsync(CreateRequestJson(method, payload))
                    .ConfigureAwait(false);
                var outer = ParseResponse(responseJson);
                if (outer.TryGetValue("payload", out var payloadRaw)
                    && payloadRaw is IDictionary<string, object> result)
                {
                    return result;
                }
                throw new SettingsRpcException(
                    "invalid_response",
                    "Missing super transfer payload");
            });
        }
    }
}
