/*
 * Turns account login and logout steps into named telemetry events with JSON parameters, and
 * tracks a stored account stage that only moves forward from 0 to 1 to 2. Callers drive it from
 * one dispatcher thread: BeginLogin, LoginPageShown and LoginResult for a login; BeginLogout,
 * DeleteChoice and LogoutResult for a user logout; or InvalidLogout when a session ends without
 * one. Stage changes go through Advance, which queues writes to the storage callback given to
 * InitializeAsync, and PendingWrites lets a caller await that queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using MellaRix.Settings.App.Logging;

namespace MellaRix.Settings.App.Account
{
    internal sealed class AccountEventReporter
    {
        private readonly Action<string, string> report;
        /// <summary>
        /// Captured from the constructing thread. Every entry point calls VerifyAccess, so the
        /// reporter must be created and used on that same thread.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        private Func<int, Task<int>> persist;
        private int lifecycle;
        private bool loginPending, logoutPending, deleteLocal;
        private bool hadLogin;
        /// <summary>
        /// Tail of the write chain. Each new write awaits it, so stored stages land in the order
        /// they were advanced.
        /// </summary>
        private Task writes = Task.CompletedTask;
        private long loginClickTimestamp;
        private bool loginPagePending;
        private string loginSource = "setting";
        internal Task PendingWrites { get { return writes; } }
        internal AccountEventReporter(Action<string, string> report)
        {
            this.report = report;
        }
        /// <summary>
        /// storage is called with 0 here and its result becomes the current stage. Later calls pass
        /// the new stage. A failing call falls back to stage 0.
        /// </summary>
        internal async Task InitializeAsync(Func<int, Task<int>> storage)
        {
            dispatcher.VerifyAccess();
            persist = storage;
            try { lifecycle = await storage(0); }
            catch { lifecycle = 0; }
        }
        /// <summary>
        /// Every failure, including one in the report callback or the log, is swallowed, so
        /// reporting never throws into the caller. Only the page-show and network-error events are
        /// also written to the settings log.
        /// </summary>
        private void Emit(string name, Dictionary<string, object> fields)
        {
            try
            {
                string json = new JavaScriptSerializer().Serialize(fields);
                try { if (report != null) report(name, json); } catch { }
                if (name == "account_login_page_show"
                    || name == "account_network_error_show")
                {
                    try { SettingsLog.Info("account telemetry event=" + name + " params=" + json); }
                    catch { }
                }
            }
            catch { }
        }
        private Dictionary<string, object> Fields(string source = "setting")
        {
            return new Dictionary<string, object> { { "entry_source", source } };
        }
        /// <summary>
        /// Allows only the steps 0 to 1 and 1 to 2. For example, Advance(1) at stage 2 or a
        /// repeated Advance(2) changes nothing and queues no write.
        /// </summary>
        private void Advance(int next)
        {
            if ((next == 1 && lifecycle != 0) || (next == 2 && lifecycle != 1))
                return;
            lifecycle = next;
            writes = PersistAsync(writes, next);
        }
        /// <summary>
        /// Errors from earlier writes or from this write are caught, so one failure does not break
        /// the chain for later stages.
        /// </summary>
        private async Task PersistAsync(Task previous, int next)
        {
            try
            {
                await previous;
                Func<int, Task<int>> storage = persist;
                if (storage != null) await storage(next);
            }
            catch { }
        }
        internal void ObserveLogin(bool loggedIn)
        {
            dispatcher.VerifyAccess();
            hadLogin = loggedIn;
        }
        internal void Established()
        {
            dispatcher.VerifyAccess();
            Advance(1);
            hadLogin = true;
        }
        internal void HeadClick()
        {
            dispatcher.VerifyAccess();
            Emit("account_head_click", Fields());
        }
        internal void BeginLogin(string source = "setting", long? clickTimestamp = null)
        {
            dispatcher.VerifyAccess();
            // A second click while a login is open is ignored, which keeps the first timestamp and
            // source.
            if (loginPending) return;
            loginPending = true;
            loginPagePending = true;
            loginClickTimestamp = clickTimestamp ?? Stopwatch.GetTimestamp();
            loginSource = source ?? "setting";
            Emit("account_login_click", Fields(loginSource));
        }
        internal void LoginPageShown()
        {
            dispatcher.VerifyAccess();
            if (!loginPending || !loginPagePending) return;
            loginPagePending = false;
            Dictionary<string, object> fields = Fields(loginSource);
            // Stopwatch ticks are converted to milliseconds. A gap of 25,000,000 ticks at a
            // frequency of 10,000,000 gives 2500. A click stamp later than now gives 0.
            fields["duration_ms"] = Math.Max(0L, (long)((Stopwatch.GetTimestamp() - loginClickTimestamp) * 1000.0 / Stopwatch.Frequency));
            Emit("account_login_page_show", fields);
        }
        internal void NetworkErrorShown(bool management, string source = "setting")
        {
            dispatcher.VerifyAccess();
            Dictionary<string, object> fields = Fields(source);
            fields["fail_reason"] = management
                ? "account_error_management_page_failed" : "account_error_login_page_failed";
            Emit("account_network_error_show", fields);
        }
        internal void LoginResult(string result)
        {
            dispatcher.VerifyAccess();
            if (!loginPending) return;
            loginPending = false;
            loginPagePending = false;
            // Established runs before is_first_login is read. So a first success at stage 0 moves
            // to stage 1 and reports 1, and only stage 2 reports 0.
            if (result == "true") Established();
            Dictionary<string, object> fields = Fields(loginSource);
            fields["is_success"] = result;
            fields["is_first_login"] = lifecycle == 2 ? 0 : 1;
            Emit("account_login_result", fields);
        }
        internal void BeginLogout()
        {
            dispatcher.VerifyAccess();
            if (logoutPending) return;
            logoutPending = true;
            // Reset on each new logout so that a choice made in an earlier dialog does not carry
            // over.
            deleteLocal = false;
            Emit("account_logout_click", Fields());
        }
        internal void DeleteChoice(bool value)
        {
            dispatcher.VerifyAccess();
            deleteLocal = value;
        }
        internal void LogoutResult(string result)
        {
            dispatcher.VerifyAccess();
            if (!logoutPending) return;
            logoutPending = false;
            EmitLogout(result, deleteLocal);
        }
        internal void InvalidLogout()
        {
            dispatcher.VerifyAccess();
            // Skipped when no session was seen, or when a user logout is in progress, since that
            // logout reports its own result.
            if (!hadLogin || logoutPending) return;
            Dictionary<string, object> fields = Fields("invalid");
            fields["is_success"] = "true";
            fields["is_first_login"] = lifecycle == 2 ? 0 : 1;
            fields["is_delete_local_data"] = 0;
            Emit("account_logout_result", fields);
            hadLogin = false;
            Advance(2);
        }
        private void EmitLogout(string result, bool clear, string source = "setting")
        {
            Dictionary<string, object> fields = Fields(source);
            fields["is_success"] = result;
            fields["is_first_login"] = lifecycle == 2 ? 0 : 1;
            fields["is_delete_local_data"] = clear ? 1 : 0;
            Emit("account_logout_result", fields);
            // A failed logout keeps the session flag and the stage. is_first_login above is read
            // before Advance(2) runs.
            if (result != "true") return;
            hadLogin = false;
            Advance(2);
        }
    }
}
