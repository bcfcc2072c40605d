/*
 * Writes timestamped lines to a single settings.log file and forwards structured account events to
 * an optional native callback. Initialize chooses the log directory once, trying roaming AppData,
 * then local AppData, then the temp folder. It must run before anything is logged, because Write
 * drops every line while the path is empty. BindAccountLogger looks up an exported function in a
 * loaded module. After that, Account and AccountFailure send each event both to that function, as
 * plain integers, and to the file. SyncRoot guards the path and every file append, and no logging
 * call lets an exception reach its caller.
 */
using MellaRix.Settings.App.Account;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MellaRix.Settings.App.Logging
{
    internal static class SettingsLog
    {
        /// <summary>
        /// Numbering starts at 1, so the native callback receives Initialize as 1 through Storage
        /// as 20; Account rejects anything outside that range.
        /// </summary>
        internal enum AccountStage
        {
            Initialize = 1,
            SdkInitialize,
            Restore,
            Verify,
            Commit,
            Revoke,
            LoginRetry,
            Open,
            Navigation,
            PageProcess,
            SharedSession,
            Logout,
            PassiveLogout,
            CookieCleanup,
            CredentialCleanup,
            Close,
            SyncPreference,
            AccountInfo,
            SdkLogout,
            Storage
        }

        /// <summary>
        /// Begin is 0 and Blocked is 3; Failed and Blocked events are written at WARN level and the
        /// others at INFO.
        /// </summary>
        internal enum AccountResult { Begin, Success, Failed, Blocked }

        /// <summary>
        /// Cdecl matches the native export's calling convention; all seven arguments are passed as
        /// int and the returned value is ignored.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int AccountLogSink(int stage, int result, int code, int detail, int sdk, int bridge, int account);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        private static readonly object SyncRoot = new object();
        private static bool initialized;
        private static string logFilePath = string.Empty;
        private static AccountLogSink accountSink;

        public static string LogFilePath => logFilePath;

        /// <summary>
        /// If the module lacks the export or the lookup throws, accountSink stays as it was and
        /// account events go to the file only.
        /// </summary>
        internal static void BindAccountLogger(IntPtr module)
        {
            try
            {
                IntPtr raw = GetProcAddress(module, "settings_account_log");
                if (raw != IntPtr.Zero) accountSink = (AccountLogSink)Marshal.GetDelegateForFunctionPointer(raw, typeof(AccountLogSink));
            }
            catch { }
        }

        internal static void Account(AccountStage stage, AccountResult result, int code = 0, int detail = 0, int sdk = 0, int bridge = 0, int account = 0)
        {
            try
            {
                // Out-of-range values, such as an integer cast to one of the enums, are dropped
                // before reaching either the native sink or the file.
                if (stage < AccountStage.Initialize || stage > AccountStage.Storage ||
                    result < AccountResult.Begin || result > AccountResult.Blocked) return;
                accountSink?.Invoke((int)stage, (int)result, code, detail, sdk, bridge, account);
                // The text line carries enum names rather than numbers, e.g. "account event=Verify
                // result=Success code=0 detail=0 sdk=0 bridge=0 account=0".
                Write(result >= AccountResult.Failed ? "WARN" : "INFO",
                    "account event=" + stage + " result=" + result + " code=" + code +
                    " detail=" + detail + " sdk=" + sdk + " bridge=" + bridge + " account=" + account,
                    null);
            }
            catch { }
        }

        internal static void AccountFailure(AccountStage stage, Exception error)
        {
            // Known AccountPageException codes map to detail 1–14; any other code, any other
            // exception type, or a null error gives 0.
            int detail = (error as AccountPageException)?.Code switch
            {
                "STORAGE_UNAVAILABLE" => 1,
                "STORAGE_CONFLICT" => 2,
                "CREDENTIAL_STATE_INVALID" => 3,
                "IDENTITY_MISMATCH" => 4,
                "BRIDGE_DLL_MISSING" => 5,
                "UNAVAILABLE" => 6,
                "ACCOUNT_INFO_FAILED" => 7,
                "LOGOUT_FAILED" => 8,
                "WEBVIEW_RUNTIME_MISSING" => 9,
                "WEBVIEW_RUNTIME_VERSION" => 10,
                "WEBVIEW_RUNTIME_PATH" => 11,
                "WEBVIEW_RUNTIME_OVERRIDE" => 12,
                "WEBVIEW_OS_UNSUPPORTED" => 13,
                "WEBVIEW_OS_UNAVAILABLE" => 14,
                _ => 0
            };
            // The exception's HResult becomes the code, or 0 when error is null.
            Account(stage, AccountResult.Failed, error?.HResult ?? 0, detail);
        }

        public static void Initialize()
        {
            // Only the first call sets the path; later calls return without writing the start
            // lines again.
            lock (SyncRoot)
            {
                if (initialized)
                {
                    return;
                }

                logFilePath = ResolveLogFilePath();
                initialized = true;
            }

            // These lines are written after the lock is released, since Write takes SyncRoot
            // itself for each append.
            Info($"Version: {GetVersion()}");
            Info("logger initialized");
        }

        private static string GetVersion()
        {
            // 优先读取主 exe 同目录的 version.dat
            try
            {
                // Reads version.dat next to the executing assembly and returns its trimmed text as
                // is, which can be empty if the file holds only whitespace.
                string mainExeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string versionFile = Path.Combine(mainExeDir, "version.dat");
                if (File.Exists(versionFile))
                {
                    return File.ReadAllText(versionFile).Trim();
                }
            }
            catch
            {
                // fallback below
            }

            // fallback：读 settings.exe 的 ProductVersion
            try
            {
                // Fallback example: a ProductVersion of "1.4.0+abc123" is logged as "1.4.0".
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(info.ProductVersion))
                {
                    // 去掉 '+' 之后的后缀
                    string pv = info.ProductVersion;
                    int plusIdx = pv.IndexOf('+');
                    return plusIdx >= 0 ? pv.Substring(0, plusIdx) : pv;
                }
            }
            catch
            {
                // intentionally swallowed
            }

            // Reached when both sources fail or the product version is empty.
            return "unknown";
        }

        public static void Info(string message)
        {
            Write("INFO", message, null);
        }

        public static void Warn(string message)
        {
            Write("WARN", message, null);
        }

        public static void Error(string message, Exception exception)
        {
            Write("ERROR", message, exception);
        }

        private static void Write(string level, string message, Exception exception)
        {
            // The line is built before taking the lock, so the lock covers only the append; an
            // exception, when given, follows " | " as its ToString text.
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message ?? string.Empty}{(exception != null ? " | " + exception : string.Empty)}";
            // Before Initialize there is no file yet, and a failed write never reaches the caller.
            lock (SyncRoot)
            {
                if (logFilePath.Length == 0) return;
                try { File.AppendAllText(logFilePath, line + Environment.NewLine); }
                catch { }
            }
        }

        private static string ResolveLogFilePath()
        {
            string[] candidates =
            {
                BuildLogDirectory(ResolveAppDataPath()),
                BuildLogDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)),
                Path.Combine(Path.GetTempPath(), "MellaRix", "log")
            };

            // The first directory that can be created, or already exists, wins; blank candidates,
            // such as when no AppData path is known, are skipped.
            foreach (string dir in candidates)
            {
                if (string.IsNullOrWhiteSpace(dir))
                {
                    continue;
                }

                try
                {
                    Directory.CreateDirectory(dir);
                    return Path.Combine(dir, "settings.log");
                }
                catch
                {
                    // try next candidate
                }
            }

            // Reached only if every candidate failed; the directory is not created here, so later
            // appends may fail and be silently dropped.
            return Path.Combine(Path.GetTempPath(), "MellaRix", "log", "settings.log");
        }

        private static string ResolveAppDataPath()
        {
            // Falls back to the APPDATA variable when the special-folder lookup is blank, and
            // returns empty when both are blank.
            string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            path = Environment.GetEnvironmentVariable("APPDATA");
            if (!string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            return string.Empty;
        }

        private static string BuildLogDirectory(string appDataPath)
        {
            // An empty result is skipped by ResolveLogFilePath rather than combined into a
            // relative path.
            if (string.IsNullOrWhiteSpace(appDataPath))
            {
                return string.Empty;
            }

            return Path.Combine(appDataPath, "MellaRix", "log");
        }
    }
}
