using System;
using System.IO;
using System.Runtime.InteropServices;
using MellaRix.Settings.App.Logging;

namespace MellaRix.Settings.App.Interop
{
    /// <summary>
    /// Holds the product's native runtime module, MellaRix.AccountSdkBridge.dll beside the
    /// executable. The module is loaded on first use; when the file is missing or fails to load,
    /// GetAccountModule returns zero and every export lookup made with it fails, which the account
    /// code reports as unavailable. Events go to the module's event export when it has one and are
    /// otherwise written to the settings log.
    /// </summary>
    internal sealed class SettingsNativeRuntimeBridge
    {
        private const string ModuleFileName = "MellaRix.AccountSdkBridge.dll";
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ReportEventExport(byte[] name, byte[] json);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int UpdateUserIdExport(byte[] userId);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string path);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        private readonly object gate = new object();
        private bool loaded;
        private IntPtr module;
        private ReportEventExport reportEvent;
        private UpdateUserIdExport updateUserId;

        public SettingsNativeRuntimeBridge()
        {
        }

        internal IntPtr GetAccountModule()
        {
            lock (gate)
            {
                if (loaded) return module;
                loaded = true;
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ModuleFileName);
                try
                {
                    if (File.Exists(path)) module = LoadLibraryW(path);
                    if (module == IntPtr.Zero)
                    {
                        SettingsLog.Warn("native runtime unavailable: " + ModuleFileName);
                        return module;
                    }
                    reportEvent = Bind<ReportEventExport>("settings_runtime_report_event");
                    updateUserId = Bind<UpdateUserIdExport>("settings_runtime_update_account_user_id");
                }
                catch (Exception error)
                {
                    SettingsLog.Warn("native runtime load failed type=" + error.GetType().Name);
                }
                return module;
            }
        }

        internal void ReportEvent(string name, string json)
        {
            GetAccountModule();
            try
            {
                if (reportEvent != null && reportEvent(Utf8(name), Utf8(json)) == 0) return;
            }
            catch (Exception error)
            {
                SettingsLog.Warn("native event report failed type=" + error.GetType().Name);
            }
            SettingsLog.Info("event " + name + " " + json);
        }

        /// <summary>
        /// An empty id clears the account identity that later events carry.
        /// </summary>
        internal void UpdateAccountUserId(string userId)
        {
            GetAccountModule();
            try
            {
                updateUserId?.Invoke(Utf8(userId));
            }
            catch (Exception error)
            {
                SettingsLog.Warn("native account user update failed type=" + error.GetType().Name);
            }
        }

        private T Bind<T>(string name) where T : class
        {
            IntPtr pointer = GetProcAddress(module, name);
            return pointer == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(pointer, typeof(T)) as T;
        }

        // Text goes to the exports as NUL-terminated UTF-8.
        private static byte[] Utf8(string value)
        {
            return System.Text.Encoding.UTF8.GetBytes((value ?? string.Empty) + "\0");
        }
    }
}
