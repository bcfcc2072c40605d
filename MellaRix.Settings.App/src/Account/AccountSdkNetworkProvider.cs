/*
 * Answers one SDK network request on the SDK's behalf. It reads transport cookies for the URL and
 * sends the request with that cookie string in place of any Cookie header the SDK supplied.
 * Set-Cookie response headers go to the cookie writer, and the outcome goes back through
 * CompleteNetwork. Once the argument check passes, each path ends in one CompleteNetwork call,
 * with network error -1 on cancellation or failure.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MellaRix.Settings.App.Account
{
    internal sealed class AccountSdkNetworkProvider
    {
        private readonly AccountSdkNativeClient sdk;
        private readonly AccountNativeNetworkClient network;
        /// <summary>
        /// May be null. It is only needed when a response carries Set-Cookie headers, and then
        /// HandleAsync fails the request.
        /// </summary>
        private readonly Func<string, IReadOnlyList<KeyValuePair<string, string>>, CancellationToken, Task> applyCookies;
        private readonly Func<string, Task<string>> readCookies;

        /// <summary>
        /// Adapts a cookie writer that takes no token: the token is dropped, and a null writer
        /// stays null.
        /// </summary>
        internal AccountSdkNetworkProvider(AccountSdkNativeClient sdk, AccountNativeNetworkClient network,
            Func<string, IReadOnlyList<KeyValuePair<string, string>>, Task> applyCookies,
            Func<string, Task<string>> readCookies) : this(sdk, network,
            applyCookies == null ? null : new Func<string, IReadOnlyList<KeyValuePair<string, string>>,
                CancellationToken, Task>((url, headers, cancellation) => applyCookies(url, headers)),
            readCookies) { }

        internal AccountSdkNetworkProvider(AccountSdkNativeClient sdk, AccountNativeNetworkClient network,
            Func<string, IReadOnlyList<KeyValuePair<string, string>>, CancellationToken, Task> applyCookies,
            Func<string, Task<string>> readCookies)
        {
            this.sdk = sdk ?? throw new ArgumentNullException("sdk");
            this.network = network ?? throw new ArgumentNullException("network");
            this.applyCookies = applyCookies;
            this.readCookies = readCookies ?? throw new ArgumentNullException("readCookies");
        }

        internal async Task<int> HandleAsync(AccountSdkNativeClient.EventData request,
            CancellationToken cancellation = default(CancellationToken))
        {
            // Null or non-Kind-2 input throws before any CompleteNetwork call.
            if (request == null || request.Kind != 2u) throw new ArgumentException("Expected an SDK network request");
            AccountNativeNetworkClient.Result response = null;
            // Response headers for the SDK, minus Set-Cookie. Keys are case-insensitive, so a
            // later header whose name differs only in case overwrites an earlier one.
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string cookies = await readCookies(request.Url).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                var work = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // The SDK's own Cookie header is dropped. Two SDK headers whose names differ only
                // in case make Add throw, which lands in the generic catch.
                if (request.Headers != null) foreach (var header in request.Headers)
                    if (!header.Key.Equals("Cookie", StringComparison.OrdinalIgnoreCase)) work.Add(header.Key, header.Value);
                // A null or empty cookie string sends no Cookie header at all.
                if (!string.IsNullOrEmpty(cookies)) work["Cookie"] = cookies;
                response = await network.SendAsync(request.Url, request.Method, work, request.Params, 15000, cancellation)
                    .ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                var setCookies = new List<KeyValuePair<string, string>>();
                foreach (var header in response.Headers)
                    if (header.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)) setCookies.Add(header);
                    else headers[header.Key] = header.Value;
                if (setCookies.Count > 0)
                {
                    // Set-Cookie with no writer fails through the generic catch, after the
                    // response was already received.
                    if (applyCookies == null) throw new InvalidOperationException("Cookie writer unavailable");
                    // Cookies are applied against the response URL, not the request URL.
                    await applyCookies(response.Url, setCookies, cancellation).ConfigureAwait(false);
                }
                // A cancellation during the cookie write still reports as cancelled, even though
                // the response succeeded.
                cancellation.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                // Cancellation discards any response and reports status 0 and an empty body
                // against the request URL.
                return sdk.CompleteNetwork(request.RequestId, request.Url, 0, string.Empty, -1, null);
            }
            catch
            {
                // Other failures keep the status and body of any response received, but flag error
                // -1 and send no headers.
                return sdk.CompleteNetwork(request.RequestId, response == null ? request.Url : response.Url,
                    response == null ? 0 : response.Status, response == null ? "" : response.Body, -1, null);
            }
            // Success passes the response's own network error and the filtered headers.
            return sdk.CompleteNetwork(request.RequestId, response.Url, response.Status, response.Body,
                response.NetworkError, headers);
        }
    }
}
