/*
 * Watches one file through a FileSystemWatcher on its directory and turns bursts of file events
 * into a single Changed notification after a quiet period. Every file event restarts a one-shot
 * timer. When the timer fires, the file can be reread and the notification dropped if the bytes
 * match the last snapshot. The sync lock guards the watcher, timer, snapshot and disposed flag,
 * which the watcher callbacks, the timer callback and Dispose all share.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace MellaRix.Settings.ViewModels.Ipc
{
    /// <summary>
    /// Watches one file that the settings center writes and raises Changed, debounced, on a pool
    /// thread. With compareContent, a write that leaves the bytes unchanged raises nothing; with
    /// notifyOnDelete, removing the file raises Changed too.
    /// </summary>
    public sealed class ConfigFileWatcher : IDisposable
    {
        private readonly string path;
        private readonly int debounceMs;
        private readonly bool compareContent;
        private readonly bool notifyOnDelete;
        private readonly object sync = new object();
        private FileSystemWatcher watcher;
        private Timer debounceTimer;
        private byte[] lastContent;
        private bool disposed;

        public ConfigFileWatcher(string path, int debounceMs, bool compareContent, bool notifyOnDelete)
        {
            // The path is made absolute once, against the current directory at construction, so
            // later changes of the current directory do not move the watched file; a null path
            // throws before anything else is set.
            this.path = Path.GetFullPath(path ?? throw new ArgumentNullException(nameof(path)));
            this.debounceMs = debounceMs;
            this.compareContent = compareContent;
            this.notifyOnDelete = notifyOnDelete;
        }

        public event EventHandler Changed;

        /// <summary>The settings JSON the settings center keeps, e.g. {"update":{"automaticUpdateEnabled":true}}.</summary>
        public static string GetConfigFilePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MellaRix", "config", "settings.json");
        }

        /// <summary>The file the updater rewrites whenever its state moves.</summary>
        public static string GetUpdateStateFilePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MellaRix", "update", "state.json");
        }

        public void Start()
        {
            string directory = Path.GetDirectoryName(path);
            // FileSystemWatcher cannot watch a directory that does not exist, so the directory is
            // created first and watching works even before the file has ever been written.
            Directory.CreateDirectory(directory);
            lock (sync)
            {
                lastContent = compareContent ? TryRead() : null;
                // The timer starts disarmed with an infinite due time and only fires after a file
                // event gives it one.
                debounceTimer = new Timer(OnDebounced, null, Timeout.Infinite, Timeout.Infinite);
                watcher = new FileSystemWatcher(directory, Path.GetFileName(path))
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size
                };
                watcher.Changed += OnFileEvent;
                watcher.Created += OnFileEvent;
                watcher.Renamed += OnFileEvent;
                if (notifyOnDelete)
                {
                    watcher.Deleted += OnFileEvent;
                }
                watcher.EnableRaisingEvents = true;
            }
        }

        private void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            lock (sync)
            {
                // Each event restarts the delay, so a burst of writes raises Changed once.
                if (!disposed)
                {
                    // Example: with debounceMs 300 and events at 0, 100 and 200 ms, each event
                    // pushes the due time back and the timer fires once, at about 500 ms.
                    debounceTimer?.Change(debounceMs, Timeout.Infinite);
                }
            }
        }

        private void OnDebounced(object state)
        {
            lock (sync)
            {
                if (disposed)
                {
                    return;
                }
                if (compareContent)
                {
                    byte[] content = TryRead();
                    // A null on either side counts as a change: after a delete, content is null,
                    // Changed is raised and the snapshot becomes null, so the next write is
                    // reported too even if it restores the old bytes.
                    if (content != null && lastContent != null && content.SequenceEqual(lastContent))
                    {
                        return;
                    }
                    lastContent = content;
                }
            }
            // Changed is raised after the lock is released, so handlers run without holding sync
            // and new file events can rearm the timer meanwhile.
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns null for a missing file or a read that fails with an I/O or permission error;
        /// any other exception reaches the caller.
        /// </summary>
        private byte[] TryRead()
        {
            try
            {
                return File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                // Setting disposed under the lock makes a timer callback that is already queued
                // return without raising Changed; a second Dispose finds both fields null and does
                // nothing more.
                disposed = true;
                if (watcher != null)
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                    watcher = null;
                }
                debounceTimer?.Dispose();
                debounceTimer = null;
            }
        }
    }
}
