using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using MellaRix.Settings.ViewModels.SuperTransfer;

namespace MellaRix.Settings.App.Account
{
    /// <summary>
    /// Polls the settings center's super-transfer state until it reports the dictionary cleanup
    /// as isolated: its cleanupId equals the one prepared and cleanupIsolated is set. Each poll is
    /// bounded by the time left before the deadline. The result is Isolated, TimedOut when the
    /// service answered but never reported isolation, or Unavailable when no poll succeeded.
    /// </summary>
    internal sealed class AccountCleanupIsolationWait
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
        private readonly Func<TimeSpan, CancellationToken, Task<SuperTransferSnapshot>> getState;
        private readonly TimeSpan deadline;

        internal AccountCleanupIsolationWait(Func<TimeSpan, CancellationToken, Task<SuperTransferSnapshot>> getState,
            TimeSpan? deadline = null)
        {
            this.getState = getState;
            this.deadline = deadline ?? TimeSpan.FromSeconds(8);
        }

        /// <summary>
        /// The generation names the account session the cleanup belongs to; the service keys
        /// isolation by the cleanup id alone.
        /// </summary>
        internal async Task<AccountCleanupIsolationResult> WaitAsync(string cleanupId, string generation)
        {
            if (string.IsNullOrEmpty(cleanupId)) return AccountCleanupIsolationResult.Unavailable;
            Stopwatch elapsed = Stopwatch.StartNew();
            bool answered = false;
            while (true)
            {
                TimeSpan left = deadline - elapsed.Elapsed;
                if (left <= TimeSpan.Zero) break;
                try
                {
                    SuperTransferSnapshot snapshot = await getState(left, CancellationToken.None).ConfigureAwait(false);
                    answered = true;
                    if (snapshot.CleanupId == cleanupId && snapshot.CleanupIsolated) return AccountCleanupIsolationResult.Isolated;
                }
                catch (Exception)
                {
                    // An unreachable service or a malformed state is polled again until the deadline.
                }
                if (deadline - elapsed.Elapsed <= PollInterval) break;
                await Task.Delay(PollInterval).ConfigureAwait(false);
            }
            return answered ? AccountCleanupIsolationResult.TimedOut : AccountCleanupIsolationResult.Unavailable;
        }
    }
}
