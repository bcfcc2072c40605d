using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MellaRix.Settings.App.Account
{
    /// <summary>
    /// Tells the input-method service which account this device runs under: once after a login is
    /// committed, and once before a logout while the session can still authorize the request.
    /// Reports are best effort: a failure is only logged through the native context log (scene 1
    /// login, 2 logout; status 0 sent, 1 session changed, 2 no device id, 3 rejected, 4 failed) and
    /// never stops the login or the logout.
    /// </summary>
    internal sealed class AccountContextReporter
    {
        /// <summary>
        /// Placeholder host, like the SDK's token domains: the service's address is not part of
        /// this repository. SettingsAccountOptions.ProviderUrl may redirect it.
        /// </summary>
        internal const string ContextUrl = "https://ime.service.example/settings/account/context";
        private readonly Func<Task<AccountPersistentStore.Snapshot>> snapshot;
        private readonly Func<string, IDictionary<string, string>, Task<IDictionary<string, string>>> authorize;
        private readonly Func<string, string, IDictionary<string, string>, Task<AccountNativeNetworkClient.Result>> send;
        private readonly Func<Task<string>> deviceId;
        private readonly string version;
        private readonly Action<int, int, int> logContext;

        internal AccountContextReporter(
            Func<Task<AccountPersistentStore.Snapshot>> snapshot,
            Func<string, IDictionary<string, string>, Task<IDictionary<string, string>>> authorize,
            Func<string, string, IDictionary<string, string>, Task<AccountNativeNetworkClient.Result>> send,
            Func<Task<string>> deviceId,
            string version,
            Action<int, int, int> logContext)
        {
            this.snapshot = snapshot;
            this.authorize = authorize;
            this.send = send;
            this.deviceId = deviceId;
            this.version = version;
            this.logContext = logContext;
        }

        internal Task LoginAsync(string generation)
        {
            return ReportAsync(1, "login", generation);
        }

        internal async Task<AccountLogoutResult> BeforeLogoutAsync(string generation, Func<Task<AccountLogoutResult>> logout)
        {
            await ReportAsync(2, "logout", generation);
            return await logout();
        }

        private async Task ReportAsync(int scene, string action, string generation)
        {
            int status;
            try
            {
                // Only the session that asked for the report is reported; a newer commit or a
                // logout in another window has taken its place.
                AccountPersistentStore.Snapshot current = await snapshot();
                if (!current.Active || current.Generation != generation)
                {
                    status = 1;
                }
                else
                {
                    string device = await deviceId();
                    if (string.IsNullOrEmpty(device))
                    {
                        status = 2;
                    }
                    else
                    {
                        string body = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                        {
                            { "action", action }, { "user_id", current.UserId }, { "device_id", device },
                            { "client_version", version ?? string.Empty }, { "platform", "windows" }
                        });
                        IDictionary<string, string> headers = await authorize(ContextUrl,
                            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "Content-Type", "application/json" } });
                        AccountNativeNetworkClient.Result result = await send(ContextUrl, body, headers);
                        status = result.NetworkError == 0 && result.Status >= 200 && result.Status < 300 ? 0 : 3;
                    }
                }
            }
            catch (Exception)
            {
                status = 4;
            }
            try { logContext?.Invoke(scene, status, 0); }
            catch { }
        }
    }
}
