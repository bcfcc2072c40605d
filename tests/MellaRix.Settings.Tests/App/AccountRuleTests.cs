/*
 * Tests the account page rules and the account cleanup steps. AccountPagePolicy decides which
 * pages the account view may open (CanNavigate) and which URLs requests may go to (CanTarget). A
 * policy built with a test origin must get a loopback http origin. AccountCleanupOperation runs
 * prepare, logout, confirm or cancel, and isolate delegates in turn, and it resumes where a failed
 * run stopped; the tests record each step in a list to check this order across repeated
 * ExecuteAsync calls. AccountCleanupIsolationWait polls the settings center's state to see whether
 * a cleanup has been isolated.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MellaRix.Settings.App.Account;
using MellaRix.Settings.Tests.Jobs;
using Xunit;

namespace MellaRix.Settings.Tests.App
{
    public class AccountRuleTests
    {
        /// <summary>
        /// Only the exact https URL on the default port with the account path passes. An explicit
        /// port 8443, plain http, another path and another host are each refused.
        /// </summary>
        [Theory]
        [InlineData("https://www.cyraro.com/flow-account/pc-sdk-login", true)]
        [InlineData("https://www.cyraro.com:8443/flow-account/pc-sdk-login", false)]
        [InlineData("http://www.cyraro.com/flow-account/pc-sdk-login", false)]
        [InlineData("https://www.cyraro.com/other/", false)]
        [InlineData("https://www.cyraro.example/flow-account/pc-sdk-login", false)]
        public void OnlyTheAccountPagesAreNavigated(string url, bool allowed)
        {
            Assert.Equal(allowed, new AccountPagePolicy().CanNavigate(url));
        }

        /// <summary>
        /// Passport paths on the api-normal and accounts hosts are allowed. Another subdomain is
        /// refused, and so is a segment with a dot, a percent-encoded slash, or a path outside
        /// passport.
        /// </summary>
        [Theory]
        [InlineData("https://api-normal.cyraro.com/passport/account/info/v2/", true)]
        [InlineData("https://accounts.cyraro.com/passport/web/logout/", true)]
        [InlineData("https://evil.cyraro.com/passport/web/logout/", false)]
        [InlineData("https://www.cyraro.com/passport/a.b", false)]
        [InlineData("https://www.cyraro.com/passport/a%2Fb", false)]
        [InlineData("https://www.cyraro.com/flow-account/x", false)]
        public void RequestsGoOnlyToPassportPaths(string url, bool allowed)
        {
            Assert.Equal(allowed, new AccountPagePolicy().CanTarget(url));
        }

        [Fact]
        public void ATestOriginMustBeLoopbackHttp()
        {
            // Two origins are refused with ArgumentException: an https origin on a loopback
            // address, and an http origin given by host name.
            Assert.Throws<ArgumentException>(() => new AccountPagePolicy(new Uri("https://127.0.0.1:9000")));
            Assert.Throws<ArgumentException>(() => new AccountPagePolicy(new Uri("http://localhost:9000")));
        }

        /// <summary>
        /// Builds an operation whose delegates each add their step name to the list. The logout
        /// delegate increments attempt before calling, so the first logout sees 1 and a retry sees
        /// 2. The acceptance check is read through the given delegate, so a test can change it
        /// between runs.
        /// </summary>
        private static AccountCleanupOperation Cleanup(List<string> steps, Func<int, Task<AccountLogoutResult>> logout, Func<bool> accepted)
        {
            int attempt = 0;
            return new AccountCleanupOperation(
                () => { steps.Add("prepare"); return Task.CompletedTask; },
                () => { steps.Add("logout"); return logout(++attempt); },
                () => { steps.Add("confirm"); return Task.CompletedTask; },
                () => { steps.Add("cancel"); return Task.CompletedTask; },
                accepted,
                () => { steps.Add("isolate"); return Task.CompletedTask; });
        }

        [Fact]
        public async Task CleanupConfirmsOnlyAfterTheLogoutAndResumesWithoutPreparingAgain()
        {
            var steps = new List<string>();
            // Isolation fails on the first run and succeeds once this flag is cleared, so the
            // second ExecuteAsync shows what a resumed run repeats.
            bool failIsolation = true;
            var operation = new AccountCleanupOperation(
                () => { steps.Add("prepare"); return Task.CompletedTask; },
                () => { steps.Add("logout"); return Task.FromResult(AccountLogoutResult.CookieCleanupPending); },
                () => { steps.Add("confirm"); return Task.CompletedTask; },
                () => { steps.Add("cancel"); return Task.CompletedTask; },
                () => true,
                () => { steps.Add("isolate"); return failIsolation ? Task.FromException(new TimeoutException()) : Task.CompletedTask; });

            // The first run goes prepare, logout, confirm, then throws TimeoutException from
            // isolate. The second run only retries isolate, which is why isolate appears twice and
            // the other steps once. It still returns CookieCleanupPending, the result of the first
            // run's logout.
            await Assert.ThrowsAsync<TimeoutException>(() => operation.ExecuteAsync());
            failIsolation = false;
            var result = await operation.ExecuteAsync();

            Assert.Equal(AccountLogoutResult.CookieCleanupPending, result);
            Assert.Equal(new[] { "prepare", "logout", "confirm", "isolate", "isolate" }, steps);
        }

        [Fact]
        public async Task ALogoutRefusedBeforeAcceptanceCancelsTheCleanup()
        {
            var steps = new List<string>();
            bool accepted = false;
            // Attempt 1 throws and attempt 2 completes. Acceptance stays false, so the failed
            // logout counts as refused before acceptance.
            var operation = Cleanup(steps, attempt => attempt == 1
                ? Task.FromException<AccountLogoutResult>(new InvalidOperationException())
                : Task.FromResult(AccountLogoutResult.Completed), () => accepted);

            // A refused logout runs cancel, so nothing is left to resume. The second run starts
            // over from prepare, and its logout (attempt 2) succeeds and leads to confirm and
            // isolate.
            await Assert.ThrowsAsync<InvalidOperationException>(() => operation.ExecuteAsync());
            Assert.Equal(new[] { "prepare", "logout", "cancel" }, steps);

            await operation.ExecuteAsync();
            Assert.Equal(new[] { "prepare", "logout", "cancel", "prepare", "logout", "confirm", "isolate" }, steps);
        }

        [Fact]
        public async Task ALogoutThatFailsAfterAcceptanceKeepsTheCleanupAndResumes()
        {
            var steps = new List<string>();
            // Same failing first logout, but acceptance is true. The operation keeps its prepared
            // state instead of cancelling.
            var operation = Cleanup(steps, attempt => attempt == 1
                ? Task.FromException<AccountLogoutResult>(new InvalidOperationException())
                : Task.FromResult(AccountLogoutResult.Completed), () => true);

            await Assert.ThrowsAsync<InvalidOperationException>(() => operation.ExecuteAsync());
            await operation.ExecuteAsync();

            // No cancel step is recorded. The second run goes straight back to logout without
            // preparing again, giving prepare, logout, logout, confirm, isolate.
            Assert.Equal(new[] { "prepare", "logout", "logout", "confirm", "isolate" }, steps);
        }

        [Theory]
        [InlineData(true, "Isolated")]
        [InlineData(false, "TimedOut")]
        public async Task TheIsolationWaitFollowsTheSettingsCenter(bool isolated, string expected)
        {
            // Writes the cleanup id and the isolated flag into the superTransfer section of the
            // starting state, so the wait reads them from the settings center over its pipe.
            using (var center = new SettingsCenter(state =>
            {
                var transfer = (Dictionary<string, object>)state["superTransfer"];
                transfer["cleanupId"] = "cleanup-1";
                transfer["cleanupIsolated"] = isolated;
            }))
            {
                // Long enough for a first connection on a busy machine to be answered.
                var wait = new AccountCleanupIsolationWait(center.Client.GetStateAsync, TimeSpan.FromSeconds(5));

                // The result is compared by its enum name. A true flag gives Isolated; a false
                // flag lets the 5 second wait run out and gives TimedOut.
                Assert.Equal(expected, (await wait.WaitAsync("cleanup-1", "generation-1")).ToString());
            }
        }

        [Fact]
        public async Task TheIsolationWaitWithNoSettingsCenterIsUnavailable()
        {
            // No server listens on this pipe name, so the state call cannot reach a settings
            // center and the wait reports Unavailable rather than TimedOut.
            var client = new MellaRix.Settings.App.Ipc.SettingsRpcClient("MellaRix\\settings-rpc-absent");
            var wait = new AccountCleanupIsolationWait(client.GetStateAsync, TimeSpan.FromSeconds(1));

            Assert.Equal(AccountCleanupIsolationResult.Unavailable, await wait.WaitAsync("cleanup-1", "generation-1"));
        }
    }
}
