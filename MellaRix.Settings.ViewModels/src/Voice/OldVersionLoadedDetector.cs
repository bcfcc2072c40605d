/*
 * Scans the directories beside the application's base directory for names that parse as old
 * four-part versions. For each match it asks Windows Restart Manager whether that directory's core
 * DLL, top-level or under x86, is held open by any process. HasLoadedOldVersion walks the parent
 * directory and filters names with IsOldVersionLeaf. IsAnyCoreDllLoaded collects the DLL paths
 * that exist, and IsAnyFileInUse registers them in a Restart Manager session and reads the owner
 * count. Exceptions and API failures yield false. One or more owners yield true, and this may
 * include the current process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace MellaRix.Settings.ViewModels.Voice
{
    /// <summary>
    /// 检测是否有旧版输入法的 tsf-oime-core.dll 仍被进程加载。
    /// 输入法运行时 DLL 会被 COM 宿主与 TSF 线程长期占用，覆盖式升级会失败，
    /// 故安装到带版本号的子目录（如 v0.9.0.11\）。
    /// 旧版落在与当前目录同级的“带 4 段版本号的兄弟目录”里；其他目录不触发检测。
    /// 用 Restart Manager（rstrtmgr.dll）询问“这些文件被哪个进程占用”。
    /// </summary>
    public static class OldVersionLoadedDetector
    {
        // 已安装的输入法 DLL 可能位于 x86/ 子目录下。
        // 检测任一候选路径被占用即算命中。
        private static readonly string[] CoreDllRelativePaths = new[]
        {
            "tsf-oime-core.dll",
            "x86/tsf-oime-core.dll",
        };

        /// <summary>
        /// Win32 ERROR_MORE_DATA, returned by RmGetList when the supplied array is too small for
        /// the owners it found.
        /// </summary>
        private const int ErrorMoreData = 234;

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags,
            StringBuilder strSessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles,
            string[] rgsFileNames, uint nApplications, IntPtr rgApplications,
            uint nServices, IntPtr rgsServiceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded,
            ref uint pnProcInfo, [In, Out] RmProcessInfo[] rgAffectedApps, out int lpdwRebootReasons);

        /// <summary>
        /// Sequential layout mirroring the native process identity; field order and sizes must
        /// match for array marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RmUniqueProcess
        {
            public int ProcessId;
            public int StartTimeLow;
            public int StartTimeHigh;
        }

        /// <summary>
        /// The fixed string lengths keep each element the size the native side expects; changing
        /// them shifts every later array entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RmProcessInfo
        {
            public RmUniqueProcess Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string AppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string ServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public int SessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool Restartable;
        }

        /// <summary>
        /// 仅当父目录下存在旧版输入法的版本目录
        /// 且其 tsf-oime-core.dll 仍被进程加载时返回 true。范围外的目录一律忽略。
        /// </summary>
        public static bool HasLoadedOldVersion()
        {
            try
            {
                // The base directory is the running version folder, so its parent holds the
                // sibling versions.
                var currentDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                var parentDir = currentDir.Parent;
                if (parentDir == null || !parentDir.Exists) return false;

                foreach (var dir in parentDir.EnumerateDirectories())
                {
                    if (!IsOldVersionLeaf(dir.Name)) continue;
                    // Returns at the first directory whose DLL is in use.
                    if (IsAnyCoreDllLoaded(dir.FullName)) return true;
                }

                return false;
            }
            catch (Exception)
            {
                // IO, permission and interop errors all count as "not loaded".
                return false;
            }
        }

        // 候选任一存在且被占用即返回 true；没有候选存在则返回 false（跳过 Restart Manager 调用）。
        private static bool IsAnyCoreDllLoaded(string versionDir)
        {
            var existing = new List<string>(CoreDllRelativePaths.Length);
            foreach (var rel in CoreDllRelativePaths)
            {
                var dllPath = Path.Combine(versionDir, rel);
                if (File.Exists(dllPath)) existing.Add(dllPath);
            }
            // With no existing file, no Restart Manager session is opened.
            if (existing.Count == 0) return false;
            return IsAnyFileInUse(existing.ToArray());
        }

        /// <summary>
        /// 询问 Restart Manager：给定文件是否正被任意进程占用。
        /// 只要存在一个进程就返回 true（不做自进程排除）。
        /// </summary>
        private static bool IsAnyFileInUse(string[] paths)
        {
            uint session;
            // Receives the session key written by RmStartSession; it is not read afterwards.
            var key = new StringBuilder(capacity: 65);
            // Failure returns before the try, because there is no session to end.
            if (RmStartSession(out session, 0, key) != 0) return false;
            try
            {
                if (RmRegisterResources(session, (uint)paths.Length, paths, 0, IntPtr.Zero, 0, IntPtr.Zero) != 0)
                    return false;

                uint needed = 0, count = 0;
                int rebootReasons;
                // First call with an empty buffer: it returns 0 when nothing holds the files, or
                // ERROR_MORE_DATA with needed set to the owner count.
                var rc = RmGetList(session, out needed, ref count, null, out rebootReasons);
                if (rc != ErrorMoreData || needed == 0) return false; // 无占用者或其他错误

                // Second call sized from the first; the answer is already known to be true here.
                var info = new RmProcessInfo[needed];
                count = needed;
                rc = RmGetList(session, out needed, ref count, info, out rebootReasons);
                if (rc != 0) return true; // 已确认有占用者，但拿不到列表 → 仍按「有占用者」处理

                return true;
            }
            finally
            {
                // Runs on every path after a successful start, so the session is always ended.
                RmEndSession(session);
            }
        }

        // 旧版范围：主版本 0 且次版本低于 9，或 v0.9.0.*；各段只接受纯十进制数字。
        private static bool IsOldVersionLeaf(string leafName)
        {
            // Needs a v/V prefix and at least one character after it, so "v" alone is rejected.
            if (leafName.Length <= 1 || (leafName[0] != 'v' && leafName[0] != 'V')) return false;
            var parts = leafName.Substring(1).Split('.');
            // Example: "v0.9.0" has three parts and is rejected.
            if (parts.Length != 4) return false;
            var v = new int[4];
            for (int i = 0; i < parts.Length; i++)
            {
                // NumberStyles.None accepts digits only, so "+1", " 1" and "-1" fail.
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out v[i]))
                    return false;
            }
            if (v[0] != 0) return false;
            if (v[1] != 9) return v[1] < 9;
            return v[2] < 1;
        }
    }
}
