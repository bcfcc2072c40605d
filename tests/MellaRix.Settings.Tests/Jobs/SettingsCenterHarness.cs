using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using MellaRix.Settings.App.Ipc;
using MellaRix.Settings.Stubs;
using MellaRix.Settings.ViewModels.Clipboard;
using MellaRix.Settings.ViewModels.Shell;
using MellaRix.Settings.ViewModels.Update;

namespace MellaRix.Settings.Tests.Jobs
{
    /// <summary>
    /// The settings-center stand-in on a pipe of its own, started on a private copy of its default
    /// state, and the program's own client on that pipe.
    /// </summary>
    internal sealed class SettingsCenter : IDisposable
    {
        private readonly SettingsCenterServer server;

        /// <param name="edit">Changes the default state before the settings center starts.</param>
        public SettingsCenter(Action<Dictionary<string, object>> edit = null)
        {
            PipeName = "MellaRix\\settings-rpc-test-" + Guid.NewGuid().ToString("N");
            StatePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            var state = (Dictionary<string, object>)MiniJson.Parse(
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings-center.json")));
            edit?.Invoke(state);
            File.WriteAllText(StatePath, MiniJson.Serialize(state));
            server = SettingsCenterServer.Start(PipeName, StatePath);
            Client = new SettingsRpcClient(PipeName);
        }

        public string PipeName { get; }
        public string StatePath { get; }
        public SettingsRpcClient Client { get; }
        public List<string> Errors { get; } = new List<string>();
        public List<string> Tracked { get; } = new List<string>();
        public List<string> Copied { get; } = new List<string>();

        /// <summary>One section of the settings center's current snapshot.</summary>
        public IDictionary<string, object> Section(string name)
        {
            return (IDictionary<string, object>)Client.GetSnapshot()[name];
        }

        /// <summary>The shell as the program's start builds it, on this settings center.</summary>
        public SettingsShellViewModel Shell(SettingsTab tab = SettingsTab.Voice)
        {
            return new SettingsShellViewModel(
                Client,
                (message, error) => { lock (Errors) Errors.Add(message + ": " + error.Message); },
                tab,
                NullSettingsTelemetry.Instance,
                "menu_bar",
                false,
                (name, json) => { lock (Tracked) Tracked.Add(name + " " + json); },
                new Writer(Copied));
        }

        public void Dispose()
        {
            server.Dispose();
            File.Delete(StatePath);
        }

        private sealed class Writer : IClipboardWriter
        {
            private readonly List<string> copied;
            public Writer(List<string> copied) { this.copied = copied; }
            public void WriteText(string text) { copied.Add(text); }
        }
    }

    /// <summary>
    /// Runs a test body on one thread with a posting context of its own, like the window's UI
    /// thread, so view models that capture their context or check their owner thread work.
    /// </summary>
    internal static class UiThread
    {
        public static void Run(Func<Task> body)
        {
            var queue = new BlockingCollection<Action>();
            Exception failure = null;
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new QueueContext(queue));
                Task task;
                try { task = body(); }
                catch (Exception error) { task = Task.FromException(error); }
                task.ContinueWith(_ => queue.CompleteAdding(), TaskScheduler.Default);
                foreach (Action action in queue.GetConsumingEnumerable())
                {
                    action();
                }
                failure = task.Exception?.InnerException;
            });
            thread.Start();
            if (!thread.Join(TimeSpan.FromSeconds(60)))
            {
                throw new TimeoutException("the test body did not finish");
            }
            if (failure != null)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        /// <summary>Waits, letting posted work run, until the condition holds.</summary>
        public static async Task Until(Func<bool> condition, int timeoutMs = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException("condition not reached");
                }
                await Task.Delay(20);
            }
        }

        private sealed class QueueContext : SynchronizationContext
        {
            private readonly BlockingCollection<Action> queue;
            public QueueContext(BlockingCollection<Action> queue) { this.queue = queue; }

            public override void Post(SendOrPostCallback callback, object state)
            {
                // Work posted after the test ended is dropped.
                try { queue.Add(() => callback(state)); }
                catch (InvalidOperationException) { }
            }

            public override void Send(SendOrPostCallback callback, object state) => Post(callback, state);
        }
    }
}
