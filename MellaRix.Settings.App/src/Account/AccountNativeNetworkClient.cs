/*
 * Wraps a native account network module. Its exported functions are bound to delegates, one native
 * handle is created, and each request is sent with a fresh id whose TaskCompletionSource waits in
 * a table. The native side answers through one shared callback, Receive, which looks up the id,
 * copies the response into a managed Result and completes the task. Sends, cancellation and
 * closing all take the same lock, and once CloseAsync starts no new request is accepted. Plain,
 * web and context requests share SendCoreAsync and differ in native entry point, method, body and
 * timeout.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MellaRix.Settings.App.Account
{
    internal sealed class AccountNativeNetworkClient
    {
        /// <summary>
        /// Managed copy of one native response. Body and BodyBytes hold the same bytes, once
        /// decoded as UTF-8 and once raw.
        /// </summary>
        internal sealed class Result
        {
            internal int Status;
            internal int NetworkError;
            internal string Url;
            internal string Body;
            internal byte[] BodyBytes;
            internal readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        }
        /// <summary>
        /// The layout must match the native request structure. Size carries the managed size so
        /// that both sides agree on it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct WebRequest
        {
            public uint Size, Reserved;
            public ulong Id;
            public AccountSdkNativeClient.Text Url, Method, Body;
            public AccountSdkNativeClient.Pairs Headers;
        }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Create(out ulong handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void Callback(IntPtr context, IntPtr value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Send(ulong handle, ref AccountSdkNativeClient.Request request, int timeout, Callback callback, IntPtr context);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SendWeb(ulong handle, ref WebRequest request, int timeout, Callback callback, IntPtr context);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ContextLog(int scene, int status, int flags);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Cancel(ulong handle, ulong id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Close(ulong handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Wait(ulong handle, uint timeout);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        private readonly Send send;
        private readonly SendWeb sendWeb, sendContext;
        private readonly ContextLog contextLog;
        private readonly Cancel cancel;
        private readonly Close close;
        private readonly Wait wait;
        /// <summary>
        /// Kept in a field because native code holds its function pointer. A delegate with no
        /// managed reference could be garbage collected while callbacks are still due.
        /// </summary>
        private readonly Callback callback;
        private readonly object gate = new object();
        /// <summary>
        /// Pending requests by id. Each entry is removed exactly once, either by Receive or when
        /// the send call fails.
        /// </summary>
        private readonly Dictionary<ulong, TaskCompletionSource<Result>> requests = new Dictionary<ulong, TaskCompletionSource<Result>>();
        private ulong handle, nextId;
        private bool closing;
        private Task<bool> closeTask;
        /// <summary>
        /// A normal handle that keeps this instance reachable while the native handle is open. It
        /// is freed only after a confirmed close.
        /// </summary>
        private GCHandle retention;
        /// <summary>
        /// Does nothing when the module lacks the optional log export.
        /// </summary>
        internal void LogContext(int scene, int status, int flags)
        {
            ContextLog current = contextLog;
            if (current != null) current(scene, status, flags);
        }
        /// <summary>
        /// Runs the constructor, which binds the exports and creates the native handle, on a thread
        /// pool thread.
        /// </summary>
        internal static Task<AccountNativeNetworkClient> CreateAsync(IntPtr module)
        {
            return Task.Run(delegate { return new AccountNativeNetworkClient(module); });
        }
        private AccountNativeNetworkClient(IntPtr module)
        {
            Create create = Bind<Create>(module, "settings_account_network_create");
            send = Bind<Send>(module, "settings_account_network_send");
            sendWeb = Bind<SendWeb>(module, "settings_account_network_send_web");
            // The context-send and log exports are optional and looked up directly. The other
            // exports go through Bind, which throws if one is missing.
            IntPtr contextPointer = GetProcAddress(module, "settings_account_network_send_context");
            if (contextPointer != IntPtr.Zero) sendContext = (SendWeb)Marshal.GetDelegateForFunctionPointer(contextPointer, typeof(SendWeb));
            IntPtr logPointer = GetProcAddress(module, "settings_account_context_log");
            if (logPointer != IntPtr.Zero) contextLog = (ContextLog)Marshal.GetDelegateForFunctionPointer(logPointer, typeof(ContextLog));
            cancel = Bind<Cancel>(module, "settings_account_network_cancel");
            close = Bind<Close>(module, "settings_account_network_close");
            wait = Bind<Wait>(module, "settings_account_network_wait_closed");
            callback = Receive;
            // A nonzero return from create throws, so construction fails and CreateAsync faults.
            Require(create(out handle));
            retention = GCHandle.Alloc(this);
        }
        internal Task<Result> SendAsync(string url, uint method, IDictionary<string, string> headers,
            IDictionary<string, string> parameters, int timeout = 15000, CancellationToken cancellation = default(CancellationToken))
        {
            return SendCoreAsync(url, method, headers, parameters, timeout, cancellation, null, null);
        }
        internal Task<Result> SendWebAsync(string url, string method, string body,
            IDictionary<string, string> headers, CancellationToken cancellation)
        {
            return SendCoreAsync(url, 0, headers, null, 15000, cancellation, method, body);
        }
        internal Task<Result> SendContextAsync(string url, string body, IDictionary<string, string> headers)
        {
            // Throws when the module has no context export. Context requests are always POST with
            // a 30-second timeout.
            if (sendContext == null) throw new InvalidOperationException("Context transport unavailable");
            return SendCoreAsync(url, 0, headers, null, 30000, CancellationToken.None, "POST", body, true);
        }
        private Task<Result> SendCoreAsync(string url, uint method, IDictionary<string, string> headers,
            IDictionary<string, string> parameters, int timeout, CancellationToken cancellation,
            string webMethod, string webBody, bool contextRequest = false)
        {
            // Copied so the caller may change its dictionaries after this returns without
            // affecting the queued send.
            Dictionary<string, string> copiedHeaders = headers == null ? null
                : new Dictionary<string, string>(headers);
            Dictionary<string, string> copiedParams = parameters == null ? null
                : new Dictionary<string, string>(parameters);
            return Task.Run(async delegate
            {
                cancellation.ThrowIfCancellationRequested();
                ulong id;
                TaskCompletionSource<Result> completion =
                    new TaskCompletionSource<Result>(TaskCreationOptions.RunContinuationsAsynchronously);
                lock (gate)
                {
                    if (closing || handle == 0) throw new InvalidOperationException("Account network closed");
                    // Ids start at 1 and never repeat. checked makes a wrap past the ulong maximum
                    // throw rather than reuse an id.
                    id = checked(++nextId);
                    requests.Add(id, completion);
                    try
                    {
                        // The marshalled strings and pairs are freed when this block ends, right
                        // after the native send call returns.
                        using (AccountSdkNativeClient.Memory memory = new AccountSdkNativeClient.Memory())
                        {
                            AccountSdkNativeClient.Request request = new AccountSdkNativeClient.Request
                            {
                                Size = (uint)Marshal.SizeOf(typeof(AccountSdkNativeClient.Request)),
                                Id = id, Method = method, Url = memory.Add(url),
                                Headers = memory.AddPairs(copiedHeaders), Params = memory.AddPairs(copiedParams)
                            };
                            // Without a web method, the numeric method and the parameters go to
                            // the plain send. Otherwise a WebRequest reuses the marshalled URL and
                            // headers, and the parameters are not sent.
                            if (webMethod == null) Require(send(handle, ref request, timeout, callback, IntPtr.Zero));
                            else
                            {
                                WebRequest webRequest = new WebRequest
                                {
                                    Size = (uint)Marshal.SizeOf(typeof(WebRequest)),
                                    Id = id, Url = request.Url, Method = memory.Add(webMethod),
                                    Body = memory.Add(webBody ?? string.Empty), Headers = request.Headers
                                };
                                Require((contextRequest ? sendContext : sendWeb)(
                                    handle, ref webRequest, timeout, callback, IntPtr.Zero));
                            }
                        }
                    }
                    catch
                    {
                        // A rejected send removes its entry, so no task stays registered for a
                        // request the native side never took.
                        requests.Remove(id);
                        throw;
                    }
                }
                // Cancellation only asks the native side to cancel an id that is still pending.
                // The task ends when the callback for that id arrives.
                using (cancellation.Register(delegate { lock (gate) if (handle != 0 && requests.ContainsKey(id)) cancel(handle, id); }))
                    return await completion.Task.ConfigureAwait(false);
            });
        }
        private void Receive(IntPtr context, IntPtr value)
        {
            AccountSdkNativeClient.NativeEvent e;
            try { e = Marshal.PtrToStructure<AccountSdkNativeClient.NativeEvent>(value); }
            catch { return; }
            TaskCompletionSource<Result> completion;
            // Unknown or already answered ids are ignored. Removing the entry under the lock turns
            // a later cancel for this id into a no-op.
            lock (gate) if (!requests.TryGetValue(e.RequestId, out completion)) return; else requests.Remove(e.RequestId);
            try
            {
                // Any size, header or text check failure faults the waiting task rather than
                // throwing into native code.
                if (e.Size != (ulong)Marshal.SizeOf(typeof(AccountSdkNativeClient.NativeEvent))) throw new InvalidOperationException("Account network ABI mismatch");
                Result result = new Result { Status = e.HttpStatus, NetworkError = e.NetworkError, Url = Text(e.Url), Body = Text(e.Body), BodyBytes = Bytes(e.Body) };
                // Caps headers at 4096 and rejects a nonzero count with no data pointer before
                // walking the array.
                if (e.Headers.Count > 4096u || (e.Headers.Count != 0 && e.Headers.Data == IntPtr.Zero)) throw new InvalidOperationException("Invalid response headers");
                int pairSize = Marshal.SizeOf(typeof(AccountSdkNativeClient.Pair));
                for (int i = 0; i < (int)e.Headers.Count; i++)
                {
                    AccountSdkNativeClient.Pair pair = Marshal.PtrToStructure<AccountSdkNativeClient.Pair>(IntPtr.Add(e.Headers.Data, i * pairSize));
                    result.Headers.Add(new KeyValuePair<string, string>(Text(pair.Name), Text(pair.Value)));
                }
                completion.TrySetResult(result);
            }
            catch (Exception ex) { completion.TrySetException(ex); }
        }
        internal Task<bool> CloseAsync()
        {
            ulong pending;
            lock (gate)
            {
                // An already closed handle reports success. A close in progress hands back the
                // same task.
                if (handle == 0) return Task.FromResult(true);
                if (closeTask != null && !closeTask.IsCompleted) return closeTask;
                closing = true;
                pending = handle;
                closeTask = Task.Run(delegate
                {
                    Require(close(pending));
                    // If the native side does not confirm closure within 5000 ms, the result is
                    // false and the handle and retention stay as they were. closing stays set, so
                    // sends are still refused.
                    if (wait(pending, 5000) != 0) return false;
                    lock (gate) { handle = 0; if (retention.IsAllocated) retention.Free(); }
                    return true;
                });
                return closeTask;
            }
        }
        private static string Text(AccountSdkNativeClient.Text t) { return Encoding.UTF8.GetString(Bytes(t)); }
        private static byte[] Bytes(AccountSdkNativeClient.Text t)
        {
            // Each text is limited to 1 MiB (1,048,576 bytes). A nonzero size with a null pointer
            // is rejected.
            if (t.Size > 1024u * 1024u || (t.Size != 0 && t.Data == IntPtr.Zero)) throw new InvalidOperationException("Invalid response size");
            byte[] bytes = new byte[(int)t.Size]; if (bytes.Length != 0) Marshal.Copy(t.Data, bytes, 0, bytes.Length); return bytes;
        }
        private static T Bind<T>(IntPtr module, string name) where T : class
        {
            IntPtr symbol = GetProcAddress(module, name);
            if (symbol == IntPtr.Zero) throw new EntryPointNotFoundException(name);
            return Marshal.GetDelegateForFunctionPointer(symbol, typeof(T)) as T;
        }
        private static void Require(int code) { if (code != 0) throw new InvalidOperationException("Account network error " + code); }
    }
}
