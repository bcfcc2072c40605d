using System;
using System.Threading.Tasks;

namespace MellaRix.Settings.App.Account
{
    /// <summary>
    /// Logout with local dictionary cleanup, as resumable phases: prepare the cleanup once, log
    /// out, confirm the cleanup, then wait for the settings center to isolate the old dictionary.
    /// Confirm runs only after the remote logout was accepted. A logout that fails before that
    /// cancels the prepared cleanup, so the next attempt prepares anew; any other failure leaves the
    /// phase in place and the next ExecuteAsync resumes from it with the same cleanup.
    /// </summary>
    internal sealed class AccountCleanupOperation
    {
        private enum Phase { Idle, Prepared, LoggedOut, Confirmed, Completed }
        private readonly Func<Task> prepare;
        private readonly Func<Task<AccountLogoutResult>> logout;
        private readonly Func<Task> confirm;
        private readonly Func<Task> cancel;
        private readonly Func<bool> remoteAccepted;
        private readonly Func<Task> waitIsolation;
        private Phase phase = Phase.Idle;
        private AccountLogoutResult logoutResult;

        internal AccountCleanupOperation(Func<Task> prepare, Func<Task<AccountLogoutResult>> logout, Func<Task> confirm,
            Func<Task> cancel, Func<bool> remoteAccepted, Func<Task> waitIsolation)
        {
            this.prepare = prepare;
            this.logout = logout;
            this.confirm = confirm;
            this.cancel = cancel;
            this.remoteAccepted = remoteAccepted;
            this.waitIsolation = waitIsolation;
        }

        internal async Task<AccountLogoutResult> ExecuteAsync()
        {
            if (phase == Phase.Idle)
            {
                await prepare();
                phase = Phase.Prepared;
            }
            if (phase == Phase.Prepared)
            {
                try
                {
                    logoutResult = await logout();
                }
                catch when (!remoteAccepted())
                {
                    // Nothing was logged out, so the dictionary stays with the account.
                    await cancel();
                    phase = Phase.Idle;
                    throw;
                }
                phase = Phase.LoggedOut;
            }
            if (phase == Phase.LoggedOut)
            {
                await confirm();
                phase = Phase.Confirmed;
            }
            if (phase == Phase.Confirmed)
            {
                await waitIsolation();
                phase = Phase.Completed;
            }
            return logoutResult;
        }
    }
}
