/*
 * Holds the account page's configuration and its native hooks. LoadAsync builds an instance on a
 * pool thread: it checks that the bridge DLL sits beside the app, takes the account module from
 * the bridge, binds three exported functions by name, reads aid, version and channel from config
 * fields 0 to 2, and takes a first device ID snapshot. The device readers are kept as closures, so
 * GetWebDeviceIdAsync and WaitForDeviceIdAsync can query again later. Any non-blank ID they find
 * is written back into the shared DeviceId field with Volatile, so other threads see it. Metadata
 * builds the dictionary for the page from these values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MellaRix.Settings.App.Interop;

namespace MellaRix.Settings.App.Account
{
    internal sealed class SettingsAccountOptions
    {
        /// <summary>
        /// LoadAsync sets NetworkModule and StoreModule to the same module handle.
        /// </summary>
        internal IntPtr NetworkModule;
        /// <summary>
        /// Holds the bridge's method group, so each call asks the bridge for the module again
        /// instead of reusing a stored handle.
        /// </summary>
        internal Func<IntPtr> BridgeModule;
        internal string Aid;
        internal string Version;
        internal string Channel;
        internal string DeviceId;
        /// <summary>
        /// As built by LoadAsync, this yields an empty string when the native call returns 0.
        /// </summary>
        internal Func<string> ReadDeviceId;
        internal Func<string> ReadUuidWithoutDid;
        internal string AccountHost = "api-normal.cyraro.com";
        internal string LoginUrl = "https://www.cyraro.com/flow-account/pc-sdk-login";
        internal string ManagementUrl = "https://www.cyraro.com/flow-account/setting-flow-pc-sdk";
        internal string ProfileDirectory;
        internal string StaticCacheDirectory;
        internal AccountPagePolicy Policy = new AccountPagePolicy(null);
        internal IntPtr StoreModule;
        internal string StoreDirectory;
        internal Func<EventWaitHandle> SessionChangeEventFactory;
        internal string RuntimeDirectory;
        /// <summary>
        /// False by default. LoadAsync sets it to true.
        /// </summary>
        internal bool RequirePrivateRuntime;
        internal Action<string> UpdateTrackingUserId;
        /// <summary>
        /// The default opens the URL through the shell and disposes the Process handle at once. It
        /// returns true unless Process.Start throws.
        /// </summary>
        internal Func<string, bool> OpenBrowser = url => { using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { } return true; };
        internal Func<string, string> ProviderUrl;

        /// <summary>
        /// ExactSpelling with Ansi passes the export name unchanged. A missing export yields
        /// IntPtr.Zero, which Bind turns into an exception.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        /// <summary>
        /// int.Parse throws when Aid is null or not an integer. deviceId falls back from
        /// webDeviceId to DeviceId and then to an empty string. allowUserType is a one-element
        /// array holding 1.
        /// </summary>
        internal IDictionary<string, object> Metadata(string webDeviceId = null)
        {
            return new Dictionary<string, object>
            {
                { "aid", int.Parse(Aid, CultureInfo.InvariantCulture) }, { "productName", "豆包输入法" }, { "productNameEn", "MellaRix" },
                { "language", "zh-CN" }, { "deviceId", webDeviceId ?? DeviceId ?? string.Empty }, { "clientVersion", Version }, { "platform", "windows" },
                { "allowUserType", new[] { 1 } }
            };
        }

        /// <summary>
        /// Prefers the device ID over the secondary identity. If the first check finds no ID, it
        /// reads the secondary identity and then checks the ID again, because it may have appeared
        /// meanwhile. For example: empty first, secondary "u1", then "d1" on the second check
        /// returns and caches "d1". It throws DEVICE_ID_UNAVAILABLE when both are blank.
        /// </summary>
        internal async Task<string> GetWebDeviceIdAsync(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            var deviceId = await Task.Run(() =>
            {
                cancellation.ThrowIfCancellationRequested();
                var current = Volatile.Read(ref DeviceId);
                if (string.IsNullOrWhiteSpace(current) && ReadDeviceId != null) current = ReadDeviceId();
                if (!string.IsNullOrWhiteSpace(current)) { Volatile.Write(ref DeviceId, current); return current; }
                cancellation.ThrowIfCancellationRequested();
                var secondaryIdentity = ReadUuidWithoutDid == null ? string.Empty : ReadUuidWithoutDid();
                cancellation.ThrowIfCancellationRequested();
                current = Volatile.Read(ref DeviceId);
                if (string.IsNullOrWhiteSpace(current) && ReadDeviceId != null) current = ReadDeviceId();
                if (!string.IsNullOrWhiteSpace(current)) { Volatile.Write(ref DeviceId, current); return current; }
                return secondaryIdentity;
            }, cancellation);
            cancellation.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(deviceId)) throw new AccountPageException("DEVICE_ID_UNAVAILABLE", "Persistent device identity unavailable");
            return deviceId;
        }

        /// <summary>
        /// With no reader it returns DeviceId, or an empty string, at once and never throws.
        /// Otherwise it polls the cached field and the native reader until it finds a non-blank
        /// value.
        /// </summary>
        internal async Task<string> WaitForDeviceIdAsync(CancellationToken cancellation)
        {
            if (ReadDeviceId == null) return DeviceId ?? string.Empty;
            using (var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // Caps the wait at 10000 ms. With 250 ms pauses that allows about 40 rounds, fewer
                // when the native calls take time.
                bounded.CancelAfter(10000);
                try
                {
                    while (true)
                    {
                        bounded.Token.ThrowIfCancellationRequested();
                        var value = Volatile.Read(ref DeviceId);
                        if (!string.IsNullOrWhiteSpace(value)) return value;
                        value = await Task.Run(ReadDeviceId, bounded.Token);
                        bounded.Token.ThrowIfCancellationRequested();
                        if (!string.IsNullOrWhiteSpace(value)) { Volatile.Write(ref DeviceId, value); return value; }
                        await Task.Delay(250, bounded.Token);
                    }
                }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
                {
                    // The filter converts only the internal timeout. Cancellation from the caller
                    // propagates as OperationCanceledException.
                    throw new AccountPageException("DEVICE_ID_UNAVAILABLE", "Device registration is not ready");
                }
            }
        }

        internal static Task<SettingsAccountOptions> LoadAsync(SettingsNativeRuntimeBridge bridge)
        {
            return Task.Run(() =>
            {
                var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // Checked before the bridge is asked for the module, so a missing file fails with
                // its own error code.
                if (!File.Exists(Path.Combine(baseDirectory, "MellaRix.AccountSdkBridge.dll"))) throw new AccountPageException("BRIDGE_DLL_MISSING", "Account dependencies unavailable");
                var module = bridge.GetAccountModule();
                var configuration = Bind<Configuration>(module, "settings_runtime_get_account_config");
                var deviceIdentity = Bind<GetDeviceId>(module, "settings_runtime_try_get_device_id");
                var uuidWithoutDid = Bind<GetDeviceId>(module, "settings_runtime_get_uuid_without_did");
                // The return code is not checked here. DeviceId takes whatever the buffer holds,
                // and a blank value is re-queried by the async readers.
                var builder = new StringBuilder(128); deviceIdentity(builder, builder.Capacity);
                var cacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MellaRix", "WebView2", "Account");
                // The private runtime directory is chosen from the app directory and the Windows
                // version.
                var version = PrivateWebViewRuntime.WindowsVersion();
                return new SettingsAccountOptions
                {
                    NetworkModule = module,
                    StoreModule = module,
                    BridgeModule = bridge.GetAccountModule,
                    Aid = Read(configuration, 0),
                    Version = Read(configuration, 1),
                    Channel = Read(configuration, 2),
                    DeviceId = builder.ToString(),
                    ReadDeviceId = () => { var value = new StringBuilder(128); return deviceIdentity(value, value.Capacity) == 0 ? string.Empty : value.ToString(); },
                    ReadUuidWithoutDid = () => { var value = new StringBuilder(128); return uuidWithoutDid(value, value.Capacity) == 0 ? string.Empty : value.ToString(); },
                    UpdateTrackingUserId = bridge.UpdateAccountUserId,
                    RuntimeDirectory = PrivateWebViewRuntime.DirectoryFor(baseDirectory, version),
                    RequirePrivateRuntime = true,
                    StaticCacheDirectory = Path.Combine(cacheRoot, "StaticAssets", "v1"),
                    ProfileDirectory = Path.Combine(cacheRoot, "109.0.1518.78")
                };
            });
        }

        /// <summary>
        /// Field is an index into the native config. The native function writes into a
        /// 128-character buffer, and a 0 return becomes an UNAVAILABLE exception.
        /// </summary>
        private static string Read(Configuration config, int field)
        {
            var value = new StringBuilder(128); if (config(field, value, value.Capacity) == 0) throw new AccountPageException("UNAVAILABLE", "Account configuration unavailable"); return value.ToString();
        }

        /// <summary>
        /// A missing export throws UNAVAILABLE. Otherwise the pointer is wrapped in a delegate of
        /// type T.
        /// </summary>
        private static T Bind<T>(IntPtr module, string name) where T : class
        {
            var pointer = GetProcAddress(module, name); if (pointer == IntPtr.Zero) throw new AccountPageException("UNAVAILABLE", "Account capability unavailable");
            return Marshal.GetDelegateForFunctionPointer(pointer, typeof(T)) as T;
        }
        /// <summary>
        /// Cdecl signatures with ANSI strings. The caller's StringBuilder is the output buffer, its
        /// capacity is passed in, and a 0 return is treated as failure.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] private delegate int Configuration(int field, StringBuilder buffer, int capacity);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] private delegate int GetDeviceId(StringBuilder buffer, int capacity);
    }
}
