/*
 * Drives a live microphone level meter: it starts the meter through the settings client on a
 * background task, polls the level every 30 ms on a timer, and writes the amplitude into whichever
 * microphone item is currently targeted. A shared generation counter invalidates work that is
 * still in flight. Open, BeginSwitch and Close bump it, and so does a poll that finds the meter
 * inactive or unsupported. Workers and poll callbacks re-check it around every RPC. Start and stop
 * RPCs run under one lock. A device change is BeginSwitch followed by CommitSwitch, and Close ends
 * the session.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MellaRix.Settings.ViewModels.Ipc;

namespace MellaRix.Settings.ViewModels.Voice
{
    /// <summary>
    /// 麦克风采集音量实时推流会话：经 <see cref="ISettingsClient.StartMicMeter"/> 等调用交给 tsf-oime-service 完成。
    /// </summary>
    public sealed class MicMeterSession
    {
        private readonly ISettingsClient client;
        private readonly Action<string, Exception> errorSink;
        /// <summary>
        /// Called on every poll and compared before and after the RPC, so a level is never written
        /// to an item that stopped being the target meanwhile.
        /// </summary>
        private readonly Func<MicrophoneItemViewModel> targetProvider;
        /// <summary>
        /// Part of every generation check, and Close uses it to skip stopping when a session became
        /// active again.
        /// </summary>
        private readonly Func<bool> sessionActive;

        private Timer micLevelTimer;
        /// <summary>
        /// 0/1 flag that skips a timer callback while the previous one is still inside its RPC,
        /// since an RPC can outlast the 30 ms period.
        /// </summary>
        private int micLevelPolling;
        /// <summary>
        /// Counts consecutive poll failures so that only the first of a run is reported; a
        /// successful poll resets it.
        /// </summary>
        private int micLevelFailCount;
        private int micMeterGeneration;
        /// <summary>
        /// Set once on an unknown_method reply and never cleared here, so every later Open returns
        /// at once.
        /// </summary>
        private volatile bool micMeterUnsupported;
        // 串行化 StopMicMeter / StartMicMeter（后台与 UI 线程并发）。
        private readonly object micMeterControlSync = new object();

        public MicMeterSession(ISettingsClient client, Action<string, Exception> errorSink,
            Func<MicrophoneItemViewModel> targetProvider, Func<bool> sessionActive)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.errorSink = errorSink;
            this.targetProvider = targetProvider ?? throw new ArgumentNullException(nameof(targetProvider));
            this.sessionActive = sessionActive ?? throw new ArgumentNullException(nameof(sessionActive));
        }

        public bool Unsupported => micMeterUnsupported;

        public void Open(string deviceId)
        {
            if (micMeterUnsupported) return;
            // Bump first, then drop the timer, so any callback still running sees a stale
            // generation and does nothing.
            var generation = Interlocked.Increment(ref micMeterGeneration);
            DisposeMicLevelTimer();
            StartMicMeterWorker(generation, deviceId ?? string.Empty, stopFirst: false);
        }

        public void BeginSwitch()
        {
            // Does not start anything. CommitSwitch adopts whatever generation is current, so old
            // timers die here and the new one starts later.
            Interlocked.Increment(ref micMeterGeneration);
            DisposeMicLevelTimer();
        }

        public void CommitSwitch(string deviceId)
        {
            // stopFirst stops the previously started meter before starting on the new device.
            StartMicMeterWorker(Volatile.Read(ref micMeterGeneration), deviceId ?? string.Empty, stopFirst: true);
        }

        public void Close()
        {
            var generation = Interlocked.Increment(ref micMeterGeneration);
            DisposeMicLevelTimer();
            Task.Run(() =>
            {
                try
                {
                    lock (micMeterControlSync)
                    {
                        // Skipped when the session is active again or a later Open/Close
                        // superseded this request.
                        if (sessionActive() || Volatile.Read(ref micMeterGeneration) != generation) return;
                        client.StopMicMeter();
                    }
                }
                catch (Exception)
                {
                    // best-effort: 关窗时 service 可能已退出
                }
            });
        }

        private void StartMicMeterWorker(int generation, string deviceId, bool stopFirst)
        {
            Task.Run(() =>
            {
                try
                {
                    lock (micMeterControlSync)
                    {
                        // Re-checked under the lock because the task may run after later calls
                        // have already moved on.
                        if (!IsMicMeterGenerationCurrent(generation)) return;
                        if (stopFirst) client.StopMicMeter();
                        client.StartMicMeter(deviceId ?? string.Empty);
                        // The Start RPC can take time; if this request was superseded meanwhile,
                        // the start is undone.
                        if (!IsMicMeterGenerationCurrent(generation))
                        {
                            client.StopMicMeter();
                            return;
                        }

                        var timerState = new MicLevelTimerState { Generation = generation };
                        // Created disabled so the state object holds its timer before any callback
                        // can fire.
                        var timer = new Timer(PollMicLevel, timerState, Timeout.Infinite, Timeout.Infinite);
                        timerState.Timer = timer;
                        // Publishes this timer as the shared one and disposes any predecessor.
                        Interlocked.Exchange(ref micLevelTimer, timer)?.Dispose();
                        if (IsMicMeterGenerationCurrent(generation))
                        {
                            // First poll immediately, then every 30 ms.
                            timer.Change(0, 30);
                        }
                        else if (DisposeMicLevelTimer(timerState))
                        {
                            // Stops only if this call removed its own timer; if another path
                            // already cleared or replaced it, that path handles cleanup.
                            client.StopMicMeter();
                        }
                    }
                }
                catch (Exception)
                {
                    // best-effort: 测音不可用时保持静音条
                }
            });
        }

        private bool IsMicMeterGenerationCurrent(int generation)
        {
            return sessionActive() && !micMeterUnsupported
                   && Volatile.Read(ref micMeterGeneration) == generation;
        }

        private void DisposeMicLevelTimer()
        {
            Interlocked.Exchange(ref micLevelTimer, null)?.Dispose();
        }

        /// <summary>
        /// Disposes the timer only while it is still the shared one. Example: if worker A's timer
        /// was replaced by worker B's, CompareExchange finds B's timer, returns false, and B's
        /// timer survives.
        /// </summary>
        private bool DisposeMicLevelTimer(MicLevelTimerState timerState)
        {
            var timer = timerState.Timer;
            if (timer == null
                || !ReferenceEquals(Interlocked.CompareExchange(ref micLevelTimer, null, timer), timer))
            {
                return false;
            }

            timer.Dispose();
            return true;
        }

        private void PollMicLevel(object state)
        {
            var timerState = (MicLevelTimerState)state;
            var generation = timerState.Generation;
            if (!IsMicMeterGenerationCurrent(generation)
                || Interlocked.Exchange(ref micLevelPolling, 1) != 0) return;
            // Captured before the RPC so the comparison afterwards can detect a target change.
            var target = targetProvider();
            try
            {
                var result = client.GetMicLevel();
                micLevelFailCount = 0;
                if (!IsMicMeterGenerationCurrent(generation) || target == null
                    || !ReferenceEquals(target, targetProvider()))
                    return;
                if (!result.Active)
                {
                    // Bumps the generation only if it is unchanged, for example 5 to 6, so this
                    // timer becomes stale; a newer Open's generation is left untouched.
                    Interlocked.CompareExchange(ref micMeterGeneration, generation + 1, generation);
                    target.Amplitude = 0;
                    DisposeMicLevelTimer(timerState);
                    return;
                }
                target.Amplitude = result.Amplitude;
            }
            catch (SettingsRpcException ex) when (ex.Code == "unknown_method")
            {
                // Only the callback that wins this exchange marks the meter unsupported and cleans
                // up, so the cleanup happens once.
                if (Interlocked.CompareExchange(ref micMeterGeneration, generation + 1, generation) == generation)
                {
                    micMeterUnsupported = true;
                    if (target != null) target.Amplitude = 0;
                    DisposeMicLevelTimer(timerState);
                }
            }
            catch (Exception ex)
            {
                // Example: three failures and then a success give one report, and the success
                // resets the count.
                if (micLevelFailCount == 0) errorSink?.Invoke("microphone level poll failed", ex);
                micLevelFailCount++;
            }
            finally
            {
                // Clears the reentrancy flag on every path, including the early returns above.
                Interlocked.Exchange(ref micLevelPolling, 0);
            }
        }

        /// <summary>
        /// Pairs a generation with its own timer so a callback can dispose exactly the timer that
        /// invoked it.
        /// </summary>
        private sealed class MicLevelTimerState
        {
            public int Generation { get; set; }
            public Timer Timer { get; set; }
        }
    }
}
