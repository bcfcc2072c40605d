using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace MellaRix.Settings.Updates
{
    public enum InstallRebootStatus
    {
        Unknown,
        Pending,
        Rebooted
    }

    public sealed class InstallRebootSnapshot
    {
        public InstallRebootSnapshot(InstallRebootStatus status, bool realtimeAcknowledged, bool immersiveAcknowledged)
        {
            Status = status;
            RealtimeAcknowledged = realtimeAcknowledged;
            ImmersiveAcknowledged = immersiveAcknowledged;
        }

        public InstallRebootStatus Status { get; }
        public bool RealtimeAcknowledged { get; }
        public bool ImmersiveAcknowledged { get; }
    }

    /// <summary>
    /// Whether Windows has restarted since this version was installed, and which restart hints
    /// the user has dismissed for it. Each version installs into its own folder, so the folder's
    /// creation time is the install time and the dismissals are kept per folder, in a small file
    /// under %APPDATA%\MellaRix. Called off the UI thread.
    /// </summary>
    public static class InstallRebootHintStore
    {
        private const string Realtime = "realtime";
        private const string Immersive = "immersive";
        private static readonly object Gate = new object();

        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        private static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MellaRix", "update", "reboot_hint.txt");

        public static InstallRebootSnapshot Read()
        {
            lock (Gate)
            {
                List<string> acknowledged = ReadAcknowledged();
                return new InstallRebootSnapshot(ReadStatus(), acknowledged.Contains(Realtime), acknowledged.Contains(Immersive));
            }
        }

        public static void AcknowledgeRealtime()
        {
            Acknowledge(Realtime);
        }

        public static void AcknowledgeImmersive()
        {
            Acknowledge(Immersive);
        }

        /// <summary>
        /// Rebooted when the last boot came after the install folder was created; Unknown when
        /// either time cannot be read.
        /// </summary>
        private static InstallRebootStatus ReadStatus()
        {
            try
            {
                DateTime installed = Directory.GetCreationTimeUtc(AppDomain.CurrentDomain.BaseDirectory);
                DateTime booted = DateTime.UtcNow - TimeSpan.FromMilliseconds(GetTickCount64());
                return booted > installed ? InstallRebootStatus.Rebooted : InstallRebootStatus.Pending;
            }
            catch (Exception)
            {
                return InstallRebootStatus.Unknown;
            }
        }

        /// <summary>
        /// The first line names the install folder; dismissals recorded for another folder belong
        /// to an earlier install and count as none.
        /// </summary>
        private static List<string> ReadAcknowledged()
        {
            try
            {
                string[] lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath) : new string[0];
                return lines.Length > 0 && lines[0] == AppDomain.CurrentDomain.BaseDirectory
                    ? lines.Skip(1).ToList()
                    : new List<string>();
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        private static void Acknowledge(string hint)
        {
            lock (Gate)
            {
                try
                {
                    List<string> acknowledged = ReadAcknowledged();
                    if (acknowledged.Contains(hint)) return;
                    acknowledged.Add(hint);
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.WriteAllLines(FilePath, new[] { AppDomain.CurrentDomain.BaseDirectory }.Concat(acknowledged));
                }
                catch (Exception)
                {
                    // A dismissal that cannot be saved only shows the hint again next time.
                }
            }
        }
    }
}
