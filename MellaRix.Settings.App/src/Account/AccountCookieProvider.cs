/*
 * Reads, exports, writes and clears cookies in a WebView2 cookie store for account pages, and
 * rejects URLs that the page policy does not allow. Every operation that touches the store first
 * waits on one semaphore and then runs its store calls through the dispatcher, so these operations
 * never interleave. Writes parse Set-Cookie values with System.Net's CookieContainer, check the
 * domain, prefix and Secure rules, add or delete each cookie, and poll the store until the result
 * shows up. Session export and restore work on a fixed set of four cookie names. Restore builds
 * Set-Cookie headers and sends them through the same write path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace MellaRix.Settings.App.Account
{
    internal sealed class AccountCookieProvider
    {
        private readonly Dispatcher dispatcher;
        private readonly CoreWebView2CookieManager manager;
        private readonly AccountPagePolicy policy;
        /// <summary>
        /// Has a single permit and is held across the whole dispatcher call, including its awaits,
        /// so a second operation waits until the first one's store calls have finished.
        /// </summary>
        private readonly SemaphoreSlim serial = new SemaphoreSlim(1, 1);

        internal AccountCookieProvider(Dispatcher dispatcher, CoreWebView2CookieManager manager, AccountPagePolicy policy)
        {
            this.dispatcher = dispatcher;
            this.manager = manager;
            this.policy = policy;
        }
        internal async Task<string> ReadAsync(string url)
        {
            RequireTarget(url);
            await serial.WaitAsync().ConfigureAwait(false);
            // InvokeAsync on an async lambda yields a Task that wraps the lambda's Task, so the
            // second await is the one that waits for the cookie manager.
            try { return await (await dispatcher.InvokeAsync(async () =>
            {
                var cookies = await manager.GetCookiesAsync(url);
                // Keeps only the cookies Matches accepts for this URL, puts the longest path first
                // and joins them as "a=1; b=2"; for example, a cookie at "/a/b" comes before one
                // at "/".
                var value = string.Join("; ", cookies.Where(c => Matches(c, new Uri(url))).OrderByDescending(c => c.Path.Length).Select(c => c.Name + "=" + c.Value));
                // The limit applies to the joined header in UTF-8 bytes, not to each cookie.
                if (Encoding.UTF8.GetByteCount(value) > 65536) throw new AccountPageException("PAYLOAD_TOO_LARGE", "Cookie header exceeds the supported size");
                return value;
            }).Task).ConfigureAwait(false); }
            finally { serial.Release(); }
        }
        /// <summary>
        /// Same as the three-argument overload, with no way to cancel.
        /// </summary>
        internal Task ApplyAsync(string url, IReadOnlyList<KeyValuePair<string, string>> headers) { return ApplyAsync(url, headers, CancellationToken.None); }

        internal async Task<Dictionary<string, string>> ExportSessionAsync(string url)
        {
            RequireTarget(url);
            await serial.WaitAsync().ConfigureAwait(false);
            try { return await (await dispatcher.InvokeAsync(async () =>
            {
                var all = await manager.GetCookiesAsync(url);
                var result = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var name in new[] { "sessionid", "sessionid_ss", "passport_csrf_token", "passport_csrf_token_default" })
                {
                    var matches = all.Where(c => c.Name == name && Matches(c, new Uri(url))).ToArray();
                    var expectedDomain = new Uri(url).Host == "127.0.0.1" ? "127.0.0.1" : "cyraro.com";
                    if (matches.Length != 1 || matches[0].Domain.TrimStart('.') != expectedDomain || matches[0].Path != "/") throw new AccountPageException("CREDENTIAL_STATE_INVALID", "Account Cookie set is incomplete or ambiguous");
                    result.Add(name, matches[0].Value);
                }
                return result;
            }).Task).ConfigureAwait(false); }
            finally { serial.Release(); }
        }

        internal Task RestoreSessionAsync(string url, IDictionary<string, string> values)
        {
            var uri = new Uri(url);
            // Loopback gets only Path=/, while any other host gets the .cyraro.com domain with
            // Secure. No Expires or Max-Age is added.
            var attributes = uri.Host == "127.0.0.1" ? "; Path=/" : "; Domain=.cyraro.com; Path=/; Secure";
            // Builds one Set-Cookie header per entry and adds HttpOnly only to the two session-id
            // names.
            var headers = values.Select(pair => new KeyValuePair<string, string>("Set-Cookie", pair.Key + "=" + pair.Value + attributes + (pair.Key == "sessionid" || pair.Key == "sessionid_ss" ? "; HttpOnly" : string.Empty))).ToList();
            return ApplyAsync(url, headers);
        }
        /// <summary>
        /// All parsing and checks finish before the semaphore is taken, so a bad header throws
        /// before anything is written and the store is never left half-updated by a validation
        /// failure.
        /// </summary>
        internal async Task ApplyAsync(string url, IReadOnlyList<KeyValuePair<string, string>> headers, CancellationToken cancellation)
        {
            RequireTarget(url);
            // This count includes headers that are not Set-Cookie.
            if (headers.Count > 128) throw new AccountPageException("COOKIE_WRITE_FAILED", "Invalid cookie response");
            var uri = new Uri(url);
            var parsed = new List<KeyValuePair<System.Net.Cookie, Microsoft.Web.WebView2.Core.CoreWebView2CookieSameSiteKind>>();
            var accumulatedSize = 0;
            foreach (var header in headers) if (header.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase))
            {
                // The 65536-byte limit applies to the running total of all Set-Cookie values, not
                // to each header.
                accumulatedSize += Encoding.UTF8.GetByteCount(header.Value);
                if (accumulatedSize > 65536 || header.Value.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) throw new AccountPageException("COOKIE_WRITE_FAILED", "Invalid cookie response");
                var fields = header.Value.Split(';');
                // Expires and Max-Age are removed before the container parses the header. They are
                // read directly below, so the container's own expiry handling plays no part.
                var sanitized = string.Join(";", fields.Where(a => !a.TrimStart().StartsWith("expires=", StringComparison.OrdinalIgnoreCase) && !a.TrimStart().StartsWith("max-age=", StringComparison.OrdinalIgnoreCase)));
                var container = new CookieContainer(); var path = uri.AbsolutePath;
                // Only a Path that starts with "/" is used, and the last one wins. Substring(5)
                // drops "Path=", so "Path=/app" gives "/app". Otherwise the request URL's path is
                // kept.
                foreach (var raw in fields.Skip(1)) { var attribute = raw.Trim(); if (attribute.StartsWith("Path=/", StringComparison.OrdinalIgnoreCase)) path = attribute.Substring(5); }
                var scope = new UriBuilder(uri) { Path = path, Query = string.Empty, Fragment = string.Empty }.Uri;
                // The scope URI carries the cookie's own path, so GetCookies returns the cookie
                // just set. Only the first cookie it returns is used.
                container.SetCookies(scope, sanitized); var cookie = container.GetCookies(scope).Cast<System.Net.Cookie>().FirstOrDefault();
                if (cookie == null || !AllowedDomain(uri.Host, cookie.Domain)) throw new AccountPageException("COOKIE_WRITE_FAILED", "Invalid cookie domain or path");
                // When the header named a Domain and it is a DNS name, it is stored in dotted
                // form, for example "cyraro.com" becomes ".cyraro.com". IP addresses are left as
                // they are.
                if (fields.Skip(1).Any(a => a.TrimStart().StartsWith("Domain=", StringComparison.OrdinalIgnoreCase)) && Uri.CheckHostName(cookie.Domain.TrimStart('.')) == UriHostNameType.Dns) cookie.Domain = "." + cookie.Domain.TrimStart('.');
                var sameSite = Microsoft.Web.WebView2.Core.CoreWebView2CookieSameSiteKind.Lax; long? maxAge = null; DateTime? expires = null;
                foreach (var raw in fields.Skip(1)) { var attribute = raw.Trim();
                    // A Max-Age that is not an integer throws. An Expires that cannot be parsed is
                    // simply ignored.
                    if (attribute.StartsWith("Max-Age=", StringComparison.OrdinalIgnoreCase)) { if (!long.TryParse(attribute.Substring(8), NumberStyles.Integer, CultureInfo.InvariantCulture, out var age)) throw new AccountPageException("COOKIE_WRITE_FAILED", "Invalid cookie expiry"); maxAge = age; }
                    if (attribute.StartsWith("Expires=", StringComparison.OrdinalIgnoreCase) && DateTime.TryParse(attribute.Substring(8), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var expiry)) expires = expiry;
                    if (attribute.Equals("SameSite=None", StringComparison.OrdinalIgnoreCase)) sameSite = Microsoft.Web.WebView2.Core.CoreWebView2CookieSameSiteKind.None;
                    if (attribute.Equals("SameSite=Strict", StringComparison.OrdinalIgnoreCase)) sameSite = Microsoft.Web.WebView2.Core.CoreWebView2CookieSameSiteKind.Strict; }
                // Max-Age overrides Expires. Zero or a negative value gives a time one day in the
                // past, which marks the cookie for deletion. A positive value is capped at 400
                // days (34,560,000 seconds), so Max-Age=3600 gives now plus one hour.
                if (maxAge.HasValue) expires = maxAge.Value <= 0 ? DateTime.UtcNow.AddDays(-1) : DateTime.UtcNow.AddSeconds(Math.Min(maxAge.Value, 400L * 24 * 60 * 60));
                // A cookie marked Expired is deleted from the store below instead of being
                // written.
                if (expires.HasValue) { cookie.Expires = expires.Value; cookie.Expired = expires.Value <= DateTime.UtcNow; }
                // SameSite=None or a __Secure- name prefix requires the Secure attribute.
                if ((sameSite == Microsoft.Web.WebView2.Core.CoreWebView2CookieSameSiteKind.None || cookie.Name.StartsWith("__Secure-", StringComparison.Ordinal)) && !cookie.Secure) throw new AccountPageException("COOKIE_WRITE_FAILED", "Invalid secure cookie attributes");
                // A __Host- cookie needs Secure, path "/" and no Domain attribute.
                if (cookie.Name.StartsWith("__Host-", StringComparison.Ordinal) && (!cookie.Secure || cookie.Path != "/" || fields.Skip(1).Any(a => a.TrimStart().StartsWith("Domain=", StringComparison.OrdinalIgnoreCase)))) throw new AccountPageException("COOKIE_WRITE_FAILED", "Invalid secure cookie attributes");
                parsed.Add(new KeyValuePair<System.Net.Cookie, Microsoft.Web.WebView2.Core.CoreWebView2CookieSameSiteKind>(cookie, sameSite));
            }
            // Cancellation is checked only while waiting here and once when the dispatcher work
            // starts. After writing begins, the loop runs to the end.
            await serial.WaitAsync(cancellation).ConfigureAwait(false);
            try { await (await dispatcher.InvokeAsync(async () =>
            {
                cancellation.ThrowIfCancellationRequested();
                // An expired cookie deletes any stored cookie with the same name, domain and path.
                // Otherwise the flags are copied, and Expires is set only when an expiry was
                // given, since DateTime.MinValue means none.
                foreach (var operation in parsed) { var cookie = operation.Key; var native = manager.CreateCookie(cookie.Name, cookie.Value, cookie.Domain, cookie.Path);
                    if (cookie.Expired) manager.DeleteCookiesWithDomainAndPath(cookie.Name, cookie.Domain, cookie.Path);
                    else { native.IsHttpOnly = cookie.HttpOnly; native.IsSecure = cookie.Secure; native.SameSite = operation.Value; if (cookie.Expires != DateTime.MinValue) native.Expires = cookie.Expires.ToUniversalTime(); manager.AddOrUpdateCookie(native); }
                }
                // An empty URI reads the whole store so that every target can be checked.
                var stored = await manager.GetCookiesAsync(string.Empty);
                // Polls up to 10 more times, 25 ms apart (about 250 ms), until the last header for
                // each name, domain and path is reflected: deleted cookies are absent and written
                // cookies hold the expected value.
                for (var attempt = 0; attempt < 10 && !parsed.GroupBy(p => p.Key.Name + "\n" + p.Key.Domain + "\n" + p.Key.Path).Select(g => g.Last()).All(item =>
                {
                    var actual = stored.FirstOrDefault(c => c.Name == item.Key.Name && c.Domain == item.Key.Domain && c.Path == item.Key.Path);
                    return item.Key.Expired ? actual == null : actual != null && actual.Value == item.Key.Value;
                }); attempt++) { await Task.Delay(25); stored = await manager.GetCookiesAsync(string.Empty); }
                // After polling, the first mismatch throws, and the message says whether a
                // deletion or a write could not be confirmed.
                foreach (var expected in parsed.GroupBy(p => p.Key.Name + "\n" + p.Key.Domain + "\n" + p.Key.Path).Select(g => g.Last()))
                {
                    var actual = stored.FirstOrDefault(c => c.Name == expected.Key.Name && c.Domain == expected.Key.Domain && c.Path == expected.Key.Path);
                    if (expected.Key.Expired ? actual != null : actual == null || actual.Value != expected.Key.Value) throw new AccountPageException("COOKIE_WRITE_FAILED", expected.Key.Expired ? "Cookie deletion could not be verified" : "Cookie write could not be verified");
                }
            }).Task).ConfigureAwait(false); }
            finally { serial.Release(); }
        }

        internal async Task ClearAsync()
        {
            await serial.WaitAsync().ConfigureAwait(false);
            // Removes every cookie in the store without any URL check, then polls with the same 10
            // × 25 ms schedule until the store is empty, and throws if it never empties.
            try { await (await dispatcher.InvokeAsync(async () => { manager.DeleteAllCookies(); var after = await manager.GetCookiesAsync(string.Empty); for (var i = 0; i < 10 && after.Count != 0; i++) { await Task.Delay(25); after = await manager.GetCookiesAsync(string.Empty); } if (after.Count != 0) throw new AccountPageException("COOKIE_WRITE_FAILED", "Cookie clearing could not be verified"); }).Task).ConfigureAwait(false); }
            finally { serial.Release(); }
        }

        private void RequireTarget(string url) { if (!policy.CanTarget(url)) throw new AccountPageException("FORBIDDEN_URL", "Cookie target is not allowed"); }
        /// <summary>
        /// Accepts the exact host, or the cyraro.com parent domain when the host is one of its
        /// subdomains.
        /// </summary>
        private static bool AllowedDomain(string host, string value) { var domain = value.TrimStart('.').ToLowerInvariant(); return domain == host || (domain == "cyraro.com" && host.EndsWith(".cyraro.com", StringComparison.Ordinal)); }
        /// <summary>
        /// Decides whether a cookie would be sent to this URL. It drops expired persistent cookies,
        /// Secure cookies on non-https URLs, names rejected by AccountPagePolicy.HeaderName, and
        /// values containing control characters, DEL or ';'.
        /// </summary>
        private static bool Matches(CoreWebView2Cookie cookie, Uri uri)
        {
            if (!cookie.IsSession && cookie.Expires <= DateTime.UtcNow) return false; if (cookie.IsSecure && uri.Scheme != "https") return false;
            if (!AccountPagePolicy.HeaderName(cookie.Name) || cookie.Value.Any(c => c < 32 || c == 127 || c == ';')) return false;
            // A domain without a leading dot must equal the host exactly. A dotted domain also
            // matches subdomains, so ".cyraro.com" matches "a.cyraro.com". An empty path counts as
            // "/".
            var domain = cookie.Domain.TrimStart('.'); var hostMatches = uri.Host == domain || (cookie.Domain.StartsWith(".", StringComparison.Ordinal) && uri.Host.EndsWith("." + domain, StringComparison.Ordinal)); var cookiePath = string.IsNullOrEmpty(cookie.Path) ? "/" : cookie.Path;
            // The path prefix must end at a segment boundary: "/app" matches "/app" and "/app/x"
            // but not "/apps".
            return hostMatches && uri.AbsolutePath.StartsWith(cookiePath, StringComparison.Ordinal) && (cookiePath.EndsWith("/", StringComparison.Ordinal) || uri.AbsolutePath.Length == cookiePath.Length || uri.AbsolutePath[cookiePath.Length] == '/');
        }
    }
}
