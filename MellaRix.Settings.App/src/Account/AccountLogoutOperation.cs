/*
 * Runs a logout in three steps (remote logout, confirmation, then cookie clearing) and remembers
 * the step reached, so a retry resumes after the last step that succeeded. ExecuteAsync shares one
 * running attempt. A remote or confirmation failure faults the task. A cookie failure instead
 * yields CookieCleanupPending, and the next attempt retries only the cookies.
 */
using System;
using System.Threading.Tasks;

namespace MellaRix.Settings.App.Account
{
    internal sealed class AccountLogoutOperation
    {
        private enum Phase { Active, RemoteAccepted, CookieCleanupPending, Completed }
        private readonly System.Windows.Threading.Dispatcher dispatcher;
        private readonly Func<Task> remoteLogout;
        private readonly Func<Task> confirmLoggedOut;
        private readonly Func<Task> clearCookies;
        private Phase phase = Phase.Active;
        private Task<AccountLogoutResult> attempt;
        internal event Action<string> Diagnostic;
        /// <summary>
        /// True while an attempt runs or while a logout is part done, for example after the remote
        /// step succeeded but the cookies were not cleared.
        /// </summary>
        internal bool BlocksAccountUse { get { return attempt != null && !attempt.IsCompleted || (phase != Phase.Active && phase != Phase.Completed); } }
        internal bool RemoteAccepted { get { return phase != Phase.Active; } }
        internal AccountLogoutOperation(System.Windows.Threading.Dispatcher dispatcher, Func<Task> remoteLogout, Func<Task> confirmLoggedOut, Func<Task> clearCookies)
        {
            this.dispatcher = dispatcher;
            this.remoteLogout = remoteLogout;
            this.confirmLoggedOut = confirmLoggedOut;
            this.clearCookies = clearCookies;
        }
        internal Task<AccountLogoutResult> ExecuteAsync()
        {
            dispatcher.VerifyAccess();
            // A call during a running attempt returns the same task. A call after it has finished
            // starts a new attempt that resumes from the saved phase.
            return attempt == null || attempt.IsCompleted ? attempt = RunAsync() : attempt;
        }
        private async Task<AccountLogoutResult> RunAsync()
        {
            // Yields so that the body runs only after ExecuteAsync has stored this task in
            // attempt.
            await Task.Yield();
            if (phase == Phase.Active)
            {
                await remoteLogout();
                phase = Phase.RemoteAccepted;
            }
            if (phase == Phase.RemoteAccepted)
            {
                await confirmLoggedOut();
                phase = Phase.CookieCleanupPending;
            }
            if (phase == Phase.CookieCleanupPending)
            {
                try { await clearCookies(); }
                catch
                {
                    Action<string> diagnostic = Diagnostic;
                    if (diagnostic != null) diagnostic("logout cookie_cleanup_pending=1");
                    return AccountLogoutResult.CookieCleanupPending;
                }
                phase = Phase.Completed;
                if (Diagnostic != null) Diagnostic("logout cookies_cleared=1");
            }
            return AccountLogoutResult.Completed;
        }
        internal void ResetAfterVerifiedLogin()
        {
            dispatcher.VerifyAccess();
            // Throws while an attempt runs or a logout is unfinished. Otherwise the next attempt
            // starts again from the remote step.
            if (BlocksAccountUse || (attempt != null && !attempt.IsCompleted)) throw new InvalidOperationException("Account logout is still pending");
            phase = Phase.Active;
            attempt = null;
        }
    }
}
