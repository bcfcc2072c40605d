/*
 * Binds the exported functions of a native account module, checks that the module reports the same
 * struct sizes and field offset as the managed declarations, then opens one native session and
 * forwards requests to it. Each request method takes a fresh request id under the lifecycle lock.
 * Strings and dictionaries are marshalled into unmanaged memory that lives only for that call.
 * Native code calls back into the instance with events, which are copied into EventData and posted
 * to the UI context, and with key/value storage operations, which are forwarded to IStore.
 * CreateAsync and StartAsync must both complete before any request; CloseAsync ends the session.
 */
namespace MellaRix.Settings.App.Account {
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    internal sealed class AccountSdkNativeClient {
        /// <summary>
        /// Loads the module on the thread pool. A zero module pointer, a missing required export or
        /// a layout mismatch in the constructor all fault the returned task rather than throwing
        /// here. Only a null loader throws synchronously.
        /// </summary>
        internal static Task<AccountSdkNativeClient> CreateAsync(Func<IntPtr> loadModule, IStore store,
            Action<EventData> receive, SynchronizationContext ui) {
            if (loadModule == null) throw new ArgumentNullException("loadModule");
            return Task.Run(() => { IntPtr module = loadModule(); if (module == IntPtr.Zero)
                throw new InvalidOperationException("Settings native runtime unavailable");
                return new AccountSdkNativeClient(module, store, receive, ui); });
        }
        private readonly IStore store; private readonly Action<EventData> receive;
        private readonly SynchronizationContext ui;
        /// <summary>
        /// The four callback delegates are kept in fields so that the function pointers handed to
        /// native code in StartAsync refer to delegate instances that stay reachable for as long as
        /// this object does.
        /// </summary>
        private readonly OnEvent onEvent; private readonly Read read; private readonly Write write; private readonly Remove remove;
        private readonly Open open; private readonly Send request; private readonly Send authorize;
        private readonly Snapshot snapshot; private readonly Snapshot advanceEpoch; private readonly Network network; private readonly Network afterResponse; private readonly Cookie cookie;
        private readonly Close close; private readonly Close checkToken; private readonly WaitClosed waitClosed;
        /// <summary>
        /// Serializes StartAsync, request submission, token checks and CloseAsync, so that handle
        /// and nextRequestId are read and changed by one thread at a time.
        /// </summary>
        private readonly object lifecycle = new object();
        /// <summary>
        /// A handle of zero means the session was never opened. nextRequestId holds the last id
        /// issued, so the first request gets 1. retention roots this object while native code may
        /// still call back.
        /// </summary>
        private GCHandle retention; private ulong handle; private ulong nextRequestId;
        /// <summary>
        /// closing is set without the lock so that event delivery and new submissions stop at once.
        /// released changes from 0 to 1 through Interlocked, so retention is freed at most once.
        /// </summary>
        private volatile bool closing; private int released;
        /// <summary>
        /// Written on the native callback thread when a kind 8 event arrives. Read by CloseAsync
        /// and the detach properties. Both stay 0 if no such event arrives.
        /// </summary>
        private volatile int stopStatus; private volatile int stopStorageError;
        private AccountSdkNativeClient(IntPtr module, IStore store, Action<EventData> receive, SynchronizationContext ui) {
            this.store = store ?? throw new ArgumentNullException("store");
            this.receive = receive ?? throw new ArgumentNullException("receive");
            this.ui = ui ?? throw new ArgumentNullException("ui");
            // The module fills in its own struct sizes. Any difference from the managed sizes, a
            // version other than 3, an 8-byte pointer size mismatch or a different Url offset
            // stops construction before any other export is bound.
            GetLayout layout = Bind<GetLayout>(module, "settings_account_get_layout");
            Layout value = new Layout { Size = Size<Layout>() };
            Require(layout(ref value));
            if (value.Version != 3 || value.PointerSize != 8 || value.TextSize != Size<Text>() || value.PairSize != Size<Pair>() || value.PairsSize != Size<Pairs>() ||
                value.EventSize != Size<NativeEvent>() || value.ProvidersSize != Size<Providers>() || value.ConfigSize != Size<Config>() || value.RequestSize != Size<Request>() ||
                value.ResponseSize != Size<Response>() || (int)value.EventUrlOffset != Marshal.OffsetOf(typeof(NativeEvent), "Url").ToInt32())
                throw new InvalidOperationException("Account bridge ABI mismatch");
            open = Bind<Open>(module, "settings_account_open"); request = Bind<Send>(module, "settings_account_request");
            authorize = Bind<Send>(module, "settings_account_authorize"); snapshot = Bind<Snapshot>(module, "settings_account_snapshot");
            advanceEpoch = Bind<Snapshot>(module, "settings_account_advance_provider_epoch");
            network = Bind<Network>(module, "settings_account_complete_network");
            // This export is optional. Bind would throw if it were missing, so it is looked up
            // directly: when absent, afterResponse stays null and SupportsAfterResponse reports
            // false.
            IntPtr afterResponsePointer = GetProcAddress(module, "settings_account_after_response");
            if (afterResponsePointer != IntPtr.Zero) afterResponse = (Network)Marshal.GetDelegateForFunctionPointer(afterResponsePointer, typeof(Network));
            cookie = Bind<Cookie>(module, "settings_account_complete_cookie"); close = Bind<Close>(module, "settings_account_close");
            checkToken = Bind<Close>(module, "settings_account_check_token");
            waitClosed = Bind<WaitClosed>(module, "settings_account_wait_closed");
            // Method-group conversions create the delegate instances once, so every later
            // GetFunctionPointerForDelegate call refers to these same objects.
            onEvent = Receive; read = ReadStore; write = WriteStore; remove = RemoveStore;
        }
        internal Task StartAsync(string aid, string host, string appName, string version, string channel,
            IDictionary<string, string> tokenDomains = null) {
            // The dictionary is copied on the caller's thread before Task.Run, so changes the
            // caller makes after this call returns do not alter what is sent.
            var copiedDomains = tokenDomains == null ? null : new Dictionary<string, string>(tokenDomains);
            // Only one start is allowed, and none after CloseAsync has set closing.
            return Task.Run(() => { lock (lifecycle) { if (handle != 0 || closing) throw new InvalidOperationException("Account client already started or closed");
                // Config strings and pairs are freed as soon as open returns, so they are valid
                // only for the duration of that call.
                using (Memory memory = new Memory()) {
                    Config config = new Config { Size = Size<Config>(), Version = 3, Aid = memory.Add(aid), Host = memory.Add(host), App = memory.Add(appName),
                        AppVersion = memory.Add(version), Channel = memory.Add(channel), Domains = memory.AddPairs(copiedDomains) };
                    Providers providers = new Providers { Size = Size<Providers>(), Version = 3, Event = Marshal.GetFunctionPointerForDelegate(onEvent),
                        Read = Marshal.GetFunctionPointerForDelegate(read), Write = Marshal.GetFunctionPointerForDelegate(write), Remove = Marshal.GetFunctionPointerForDelegate(remove) };
                    // The handle is allocated before open so the instance is already rooted if
                    // callbacks arrive during open. If open fails or throws, the handle is freed
                    // and the exception rethrown.
                    retention = GCHandle.Alloc(this);
                    try { Require(open(ref config, ref providers, out handle)); }
                    catch { retention.Free(); throw; } } } });
        }
        /// <summary>
        /// The id is incremented and submit runs inside the same lock, so ids reach native code in
        /// increasing order. For example, when nextRequestId is 41, submit receives 42 and the task
        /// returns 42, which callers can match against EventData.RequestId. The MaxValue check
        /// stops the counter from wrapping back to zero.
        /// </summary>
        private Task<ulong> SubmitAsync(Action<ulong> submit) {
            return Task.Run(() => { ulong id;
                lock (lifecycle) { if (handle == 0 || closing) throw new InvalidOperationException("Account client is not active");
                    if (nextRequestId == ulong.MaxValue) throw new InvalidOperationException("Request IDs exhausted");
                    id = ++nextRequestId; submit(id); }
                return id; });
        }
        internal Task<ulong> RequestAccountInfoAsync() { return SendAccountRequestAsync("/passport/account/info/v2/", 0, null, null); }
        /// <summary>
        /// method is passed through unchanged; RequestAccountInfoAsync uses 0.
        /// </summary>
        internal Task<ulong> SendAccountRequestAsync(string path, uint method, IDictionary<string, string> headers, IDictionary<string, string> parameters) {
            var copiedHeaders = headers == null ? null : new Dictionary<string, string>(headers);
            var copiedParams = parameters == null ? null : new Dictionary<string, string>(parameters);
            return SubmitAsync(id => { using (Memory memory = new Memory()) {
                Request native = new Request { Size = Size<Request>(), Id = id, Method = method, Url = memory.Add(path), Headers = memory.AddPairs(copiedHeaders), Params = memory.AddPairs(copiedParams) };
                Require(request(handle, ref native)); } });
        }
        /// <summary>
        /// Method stays 0 and Params stays empty; only the url and headers are filled.
        /// </summary>
        internal Task<ulong> AuthorizeAsync(string url, IDictionary<string, string> headers) {
            var copied = headers == null ? null : new Dictionary<string, string>(headers);
            return SubmitAsync(id => { using (Memory memory = new Memory()) {
                Request value = new Request { Size = Size<Request>(), Id = id, Url = memory.Add(url), Headers = memory.AddPairs(copied) };
                Require(authorize(handle, ref value)); } });
        }
        internal Task<ulong> ReadSnapshotAsync() { return SubmitAsync(id => Require(snapshot(handle, id))); }
        internal Task<ulong> AdvanceProviderEpochAsync() { return SubmitAsync(id => Require(advanceEpoch(handle, id))); }
        internal bool SupportsAfterResponse { get { return afterResponse != null; } }
        /// <summary>
        /// Unlike SubmitAsync, this does nothing when the session is not open or is closing,
        /// instead of throwing.
        /// </summary>
        internal Task CheckTokenAsync() { return Task.Run(() => { lock (lifecycle) { if (handle != 0 && !closing) Require(checkToken(handle)); } }); }
        /// <summary>
        /// Throws synchronously when the export is missing, so callers should check
        /// SupportsAfterResponse first. headers is copied without a null check and must be
        /// supplied.
        /// </summary>
        internal Task<ulong> AfterResponseAsync(string url, int status, int error, string body, IDictionary<string, string> headers) {
            if (afterResponse == null) throw new InvalidOperationException("Account response handler unavailable");
            var copied = new Dictionary<string, string>(headers);
            return SubmitAsync(id => { using (Memory memory = new Memory()) {
                Response native = new Response { Size = Size<Response>(), Url = memory.Add(url), HttpStatus = status,
                    NetworkError = error, Body = memory.Add(body), Headers = memory.AddPairs(copied) };
                Require(afterResponse(handle, id, ref native)); } });
        }
        /// <summary>
        /// Runs synchronously and returns the native status code directly instead of passing it
        /// through Require.
        /// </summary>
        internal int CompleteCookie(ulong id, string value, int error = 0) { using (Memory memory = new Memory()) return cookie(handle, id, memory.Add(value), error); }
        /// <summary>
        /// headers is not copied and is enumerated immediately on the calling thread.
        /// </summary>
        internal int CompleteNetwork(ulong id, string url, int status, string body, int error = 0, IDictionary<string, string> headers = null) {
            using (Memory memory = new Memory()) {
                Response value = new Response { Size = Size<Response>(), Url = memory.Add(url), HttpStatus = status,
                    NetworkError = error, Body = memory.Add(body), Headers = memory.AddPairs(headers) };
                return network(handle, id, ref value); }
        }
        /// <summary>
        /// closing is set before the task starts, so queued events and new submissions stop even
        /// while close waits for the lock. If the session was never opened, the result is true. If
        /// native code has not finished within 5000 ms, the result is false and retention is kept,
        /// because callbacks may still arrive. Otherwise the result is true only when no kind 8
        /// event reported a nonzero status or storage error.
        /// </summary>
        internal Task<bool> CloseAsync() {
            closing = true;
            return Task.Run(() => { lock (lifecycle) { if (handle == 0) return true;
                Require(close(handle));
                if (waitClosed(handle, 5000) != 0) return false;
                if (Interlocked.Exchange(ref released, 1) == 0 && retention.IsAllocated) retention.Free();
                return stopStatus == 0 && stopStorageError == 0; } });
        }
        /// <summary>
        /// True when the session was never opened, or once CloseAsync has released retention.
        /// </summary>
        internal bool CallbacksDetached { get { return handle == 0 || Volatile.Read(ref released) != 0; } }
        internal bool DetachedWithStorageFailureOnly { get { return CallbacksDetached && stopStatus == 0 && stopStorageError != 0; } }
        /// <summary>
        /// Runs on the native caller's thread. All native text and pairs are decoded into managed
        /// copies here, so the posted delegate touches no native memory. Any exception is swallowed
        /// so that none propagates back through the native callback.
        /// </summary>
        private void Receive(IntPtr context, IntPtr value) {
            try { NativeEvent native = (NativeEvent)Marshal.PtrToStructure(value, typeof(NativeEvent));
                // An event whose declared size differs from the managed struct is dropped without
                // notice.
                if (native.Size != Size<NativeEvent>()) return;
                if (native.Kind == 8) { stopStatus = native.BridgeStatus; stopStorageError = native.StorageError; }
                EventData data = new EventData {
                    Kind = native.Kind, ProviderEpoch = native.ProviderEpoch, Handle = native.Handle, RequestId = native.RequestId,
                    BridgeStatus = native.BridgeStatus, SdkStatus = native.SdkStatus, HttpStatus = native.HttpStatus,
                    NetworkError = native.NetworkError, StorageError = native.StorageError, LoggedIn = native.LoggedIn != 0,
                    LoginEvent = native.LoginEvent, Method = native.Method,
                    NativeError = native.NativeError, AccountError = native.AccountError, Url = Decode(native.Url), Body = Decode(native.Body),
                    UserId = Decode(native.UserId), ScreenName = Decode(native.ScreenName), AvatarUrl = Decode(native.AvatarUrl),
                    Headers = CopyPairs(native.Headers), Params = CopyPairs(native.Params) };
                // closing is checked again when the UI context runs the delegate, so events posted
                // just before close but delivered after it are discarded.
                ui.Post(_ => { if (!closing) receive(data); }, null); } catch { /* ignore malformed out-of-contract event */ }
        }
        /// <summary>
        /// A nonzero IStore status is returned unchanged. A null value, or one longer than
        /// capacity, returns -1 with written left at 0. For example, a 20-byte value with capacity
        /// 16 returns -1. Only on success does written equal the number of bytes copied.
        /// </summary>
        private int ReadStore(IntPtr context, Text key, IntPtr buffer, uint capacity, out uint written) { written = 0;
            try { byte[] value; int status = store.Read(Decode(key), out value);
                if (status != 0) return status;
                if (value == null || value.Length > capacity) return -1;
                Marshal.Copy(value, 0, buffer, value.Length); written = (uint)value.Length; return 0;
            } catch { return -1; } }
        /// <summary>
        /// Bytes copies the native value so that IStore receives a managed array.
        /// </summary>
        private int WriteStore(IntPtr context, Text key, Text value) { try { return store.Write(Decode(key), Bytes(value)); } catch { return -1; } }
        private int RemoveStore(IntPtr context, Text key) { try { return store.Remove(Decode(key)); } catch { return -1; } }
        /// <summary>
        /// Sizes above 1048576 bytes, or a nonzero size with a null pointer, are rejected. A zero
        /// size yields an empty array whatever Data holds.
        /// </summary>
        private static byte[] Bytes(Text t) { if (t.Size > 1048576 || (t.Size != 0 && t.Data == IntPtr.Zero)) throw new InvalidOperationException("Invalid native text"); byte[] b = new byte[t.Size]; if (b.Length != 0) Marshal.Copy(t.Data, b, 0, b.Length); return b; }
        private static string Decode(Text t) { return Encoding.UTF8.GetString(Bytes(t)); }
        /// <summary>
        /// At most 128 entries are accepted, the same limit AddPairs enforces when sending. Keys
        /// compare case-insensitively, so "Set-Cookie" followed by "set-cookie" leaves one entry
        /// holding the later value.
        /// </summary>
        private static Dictionary<string, string> CopyPairs(Pairs values) {
            if (values.Count > 128 || (values.Count != 0 && values.Data == IntPtr.Zero)) throw new InvalidOperationException("Invalid native pairs");
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < values.Count; i++) { Pair pair = (Pair)Marshal.PtrToStructure(IntPtr.Add(values.Data, i * (int)Size<Pair>()), typeof(Pair)); result[Decode(pair.Name)] = Decode(pair.Value); }
            return result;
        }
        private static uint Size<T>() { return (uint)Marshal.SizeOf(typeof(T)); }
        /// <summary>
        /// Any nonzero native code becomes an InvalidOperationException whose message carries the
        /// code.
        /// </summary>
        private static void Require(int code) { if (code != 0) throw new InvalidOperationException("Account bridge error " + code); }
        /// <summary>
        /// A missing export throws EntryPointNotFoundException naming it. The name is passed to
        /// GetProcAddress as an ANSI string.
        /// </summary>
        private static T Bind<T>(IntPtr module, string name) where T : class {
            IntPtr p = GetProcAddress(module, name);
            if (p == IntPtr.Zero) throw new EntryPointNotFoundException(name);
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)] private static extern IntPtr GetProcAddress(IntPtr module, string name);
        /// <summary>
        /// Each method returns a status where 0 means success. Nonzero statuses from Write and
        /// Remove are handed back to native code unchanged.
        /// </summary>
        internal interface IStore { int Read(string key, out byte[] value); int Write(string key, byte[] value); int Remove(string key); }

        internal sealed class EventData { internal uint Kind; internal ulong ProviderEpoch; internal uint LoginEvent, Method; internal ulong Handle, RequestId; internal int BridgeStatus, SdkStatus, HttpStatus, NetworkError, StorageError; internal uint NativeError; internal int AccountError; internal bool LoggedIn; internal string Url, Body, UserId, ScreenName, AvatarUrl; internal Dictionary<string,string> Headers, Params; }
        /// <summary>
        /// Records every unmanaged allocation and frees them all on Dispose. A null or empty string
        /// becomes a default Text with a zero pointer and no allocation.
        /// </summary>
        internal sealed class Memory : IDisposable {
            private readonly List<IntPtr> pointers = new List<IntPtr>();
            internal Text Add(string s) { byte[] b = Encoding.UTF8.GetBytes(s ?? ""); if (b.Length == 0) return new Text(); IntPtr p = Marshal.AllocHGlobal(b.Length); pointers.Add(p); Marshal.Copy(b, 0, p, b.Length); return new Text { Data = p, Size = (uint)b.Length }; }
            /// <summary>
            /// Null or empty input becomes a default Pairs with no allocation. The Pair array is
            /// written contiguously at pairSize times index, and each name and value is allocated
            /// separately through Add, so Dispose frees all of them together.
            /// </summary>
            internal Pairs AddPairs(IDictionary<string,string> values) {
                if (values == null || values.Count == 0) return new Pairs();
                if (values.Count > 128) throw new ArgumentException("Too many account headers/parameters");
                int pairSize = Marshal.SizeOf(typeof(Pair)); IntPtr data = Marshal.AllocHGlobal(pairSize * values.Count); pointers.Add(data);
                int index = 0;
                foreach (KeyValuePair<string,string> entry in values) { Pair native = new Pair { Name = Add(entry.Key), Value = Add(entry.Value) }; Marshal.StructureToPtr(native, IntPtr.Add(data, pairSize * index++), false); }
                return new Pairs { Data = data, Count = (uint)values.Count };
            }
            public void Dispose() { foreach (IntPtr p in pointers) Marshal.FreeHGlobal(p); }
        }
        /// <summary>
        /// These structs mirror the native layout and are checked against Layout at construction.
        /// Reserved pads Text to 16 bytes on a 64-bit process: an 8-byte pointer plus two 4-byte
        /// fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)] internal struct Text { public IntPtr Data; public uint Size, Reserved; }
        [StructLayout(LayoutKind.Sequential, Pack = 8)] internal struct Pair { public Text Name, Value; }
        [StructLayout(LayoutKind.Sequential, Pack = 8)] internal struct Pairs { public IntPtr Data; public uint Count, Reserved; }
        /// <summary>
        /// Besides the overall size, the offset of Url is checked explicitly, since a mismatch
        /// there would still shift every text field that follows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)] internal struct NativeEvent {
            public uint Size, Kind; public ulong Handle, RequestId; public int BridgeStatus, SdkStatus, HttpStatus, NetworkError, StorageError; public uint LoggedIn, Method, LoginEvent, NativeError;
            public int AccountError;
            public Text Url, Body, UserId, ScreenName, AvatarUrl; public Pairs Headers, Params; public ulong ProviderEpoch;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 8)] internal struct Request { public uint Size, Method; public ulong Id; public Text Url; public Pairs Headers, Params; }
        [StructLayout(LayoutKind.Sequential, Pack = 8)] private struct Response { public uint Size; public int HttpStatus, NetworkError; public uint Reserved; public Text Url, Body; public Pairs Headers; }
        [StructLayout(LayoutKind.Sequential, Pack = 8)] private struct Layout { public uint Size, Version, PointerSize, TextSize, PairSize, PairsSize, EventSize, ProvidersSize, ConfigSize, RequestSize, ResponseSize, EventUrlOffset; }
        [StructLayout(LayoutKind.Sequential, Pack = 8)] private struct Config { public uint Size, Version; public Text Aid, Host, App, AppVersion, Channel; public Pairs Domains; }
        /// <summary>
        /// Context is left zero. Each callback reaches this instance because it is an instance
        /// delegate, not through the context pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)] private struct Providers { public uint Size, Version; public IntPtr Context, Event, Read, Write, Remove; }
        /// <summary>
        /// All callbacks and exports use the Cdecl convention; the signatures must match the native
        /// declarations exactly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void OnEvent(IntPtr context, IntPtr value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Read(IntPtr context, Text key, IntPtr buffer, uint capacity, out uint written);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Write(IntPtr context, Text key, Text value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Remove(IntPtr context, Text key);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetLayout(ref Layout value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Open(ref Config c, ref Providers p, out ulong h);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Send(ulong h, ref Request request);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Snapshot(ulong h, ulong id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Network(ulong h, ulong id, ref Response response);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Cookie(ulong h, ulong id, Text cookie, int error);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Close(ulong h);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int WaitClosed(ulong h, uint ms);
    }
}
