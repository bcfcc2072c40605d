using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace MellaRix.Settings.App.Account
{
    /// <summary>
    /// The account page runs only on the fixed WebView2 runtime shipped beside the executable, in
    /// WebView2\&lt;version&gt;. Each check fails with the AccountPageException code SettingsLog maps:
    /// WEBVIEW_OS_UNAVAILABLE when the Windows version cannot be read, WEBVIEW_OS_UNSUPPORTED below
    /// Windows 7, WEBVIEW_RUNTIME_MISSING without the runtime's executable, WEBVIEW_RUNTIME_VERSION
    /// when it is another version, WEBVIEW_RUNTIME_OVERRIDE when the environment redirects WebView2
    /// elsewhere, and WEBVIEW_RUNTIME_PATH when the browser process runs from another folder.
    /// </summary>
    internal static class PrivateWebViewRuntime
    {
        internal const string RuntimeVersion = "109.0.1518.78";
        private const string BrowserExecutable = "msedgewebview2.exe";
        private static readonly string[] OverrideVariables =
        {
            "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "WEBVIEW2_RELEASE_CHANNEL_PREFERENCE", "WEBVIEW2_PIPE_FOR_SCRIPT_DEBUGGER"
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RtlOsVersionInfo
        {
            public uint Size;
            public uint Major;
            public uint Minor;
            public uint Build;
            public uint PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string ServicePack;
        }
        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        private static extern int RtlGetVersion(ref RtlOsVersionInfo versionInfo);

        internal static Version WindowsVersion()
        {
            try
            {
                var info = new RtlOsVersionInfo { Size = (uint)Marshal.SizeOf(typeof(RtlOsVersionInfo)) };
                if (RtlGetVersion(ref info) == 0) return new Version((int)info.Major, (int)info.Minor, (int)info.Build);
            }
            catch (Exception) { }
            throw new AccountPageException("WEBVIEW_OS_UNAVAILABLE", "Windows version unavailable");
        }

        internal static string DirectoryFor(string baseDirectory, Version windows)
        {
            if (windows < new Version(6, 1)) throw new AccountPageException("WEBVIEW_OS_UNSUPPORTED", "Windows version unsupported");
            return Path.Combine(baseDirectory, "WebView2", RuntimeVersion);
        }

        internal static void Validate(string directory)
        {
            string executable = string.IsNullOrEmpty(directory) ? null : Path.Combine(directory, BrowserExecutable);
            if (executable == null || !File.Exists(executable)) throw new AccountPageException("WEBVIEW_RUNTIME_MISSING", "WebView2 runtime missing");
            if (FileVersionInfo.GetVersionInfo(executable).ProductVersion != RuntimeVersion)
                throw new AccountPageException("WEBVIEW_RUNTIME_VERSION", "WebView2 runtime version mismatch");
            foreach (string name in OverrideVariables)
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
                    throw new AccountPageException("WEBVIEW_RUNTIME_OVERRIDE", "WebView2 runtime overridden");
        }

        /// <summary>
        /// Runs right before the environment is created, so a runtime that changed since startup is
        /// still refused.
        /// </summary>
        internal static void Configure(string directory)
        {
            Validate(directory);
        }

        internal static void VerifyProcess(string directory, int browserProcessId)
        {
            string expected = Path.GetFullPath(Path.Combine(directory, BrowserExecutable));
            string actual;
            try
            {
                using (Process process = Process.GetProcessById(browserProcessId))
                    actual = Path.GetFullPath(process.MainModule.FileName);
            }
            catch (Exception)
            {
                actual = null;
            }
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                throw new AccountPageException("WEBVIEW_RUNTIME_PATH", "WebView2 runtime path mismatch");
        }
    }
}
