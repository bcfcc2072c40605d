/*
 * Decides which URLs an embedded account page may navigate to, send requests to, load resources
 * from or open in an outside browser, and checks request parameters before building an
 * AccountPageRequest. Most URL checks first go through TryUrl. They then either require the single
 * loopback fixture origin, when one was given, or fixed HTTPS hosts and path prefixes.
 * ParseRequest adds method, body and header limits on top of the target check and throws
 * AccountPageException with a code at the first failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MellaRix.Settings.App.Account
{
    internal sealed class AccountPagePolicy
    {
        /// <summary>
        /// Matching is case-sensitive, so "get" is rejected as INVALID_METHOD.
        /// </summary>
        private static readonly HashSet<string> Methods = new HashSet<string>(new[] { "GET", "POST", "PUT", "PATCH", "DELETE", "HEAD" });
        private static readonly HashSet<string> ForbiddenHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "host", "content-length", "connection", "proxy-connection", "keep-alive", "transfer-encoding", "te",
            "trailer", "upgrade", "expect", "cookie", "set-cookie", "authorization", "proxy-authorization",
            "x-tt-token", "x-uc-bypass-token"
        };
        private readonly Uri fixtureOrigin;

        internal AccountPagePolicy(Uri fixtureOrigin = null)
        {
            if (fixtureOrigin != null && (fixtureOrigin.Scheme != "http" || fixtureOrigin.Host != "127.0.0.1"))
            {
                throw new ArgumentException("Fixture origin must be loopback HTTP");
            }
            this.fixtureOrigin = fixtureOrigin;
        }

        /// <summary>
        /// In fixture mode every instance URL check reduces to a same-origin test and ignores the
        /// path.
        /// </summary>
        internal bool IsFixture => fixtureOrigin != null;

        internal bool CanNavigate(string value)
        {
            Uri uri;
            if (!TryUrl(value, out uri)) return false;
            if (IsFixture) return SameOrigin(uri, fixtureOrigin);
            return uri.Scheme == "https" && uri.Port == 443 && uri.Host == "www.cyraro.com" &&
                   uri.AbsolutePath.StartsWith("/flow-account/", StringComparison.Ordinal);
        }

        internal bool CanBridge(string value) { return CanNavigate(value); }

        internal bool CanTarget(string value)
        {
            Uri uri;
            if (!TryUrl(value, out uri)) return false;
            if (IsFixture) return SameOrigin(uri, fixtureOrigin);
            if (uri.Scheme != "https" || uri.Port != 443 || (uri.Host != "www.cyraro.com" && uri.Host != "api-normal.cyraro.com" && uri.Host != "accounts.cyraro.com")) return false;
            if (!uri.AbsolutePath.StartsWith("/passport/", StringComparison.Ordinal)) return false;
            // Dots and percent-escapes in the path are rejected, so "/passport/a.b" fails even
            // though it starts with the prefix.
            foreach (var c in uri.AbsolutePath) if (!char.IsLetterOrDigit(c) && c != '/' && c != '_' && c != '-') return false;
            return true;
        }

        internal bool CanSign(string value) { return CanTarget(value); }

        internal bool CanLoadResource(string value)
        {
            Uri uri;
            // This calls Uri.TryCreate directly rather than TryUrl, so there is no length or
            // character filter and hostless data and blob URLs can reach the scheme test.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri)) return false;
            if (uri.Scheme == "data" || uri.Scheme == "blob") return true;
            if (IsFixture) return SameOrigin(uri, fixtureOrigin);
            // Outside fixture mode, any HTTPS host on port 443 without user info is accepted.
            return uri.Scheme == "https" && uri.Port == 443 && string.IsNullOrEmpty(uri.UserInfo);
        }

        internal static bool CanOpenBrowser(string value)
        {
            Uri uri;
            // Static and independent of fixture mode, and plain http is allowed.
            return TryUrl(value, out uri) && (uri.Scheme == "https" || uri.Scheme == "http");
        }

        /// <summary>
        /// Signing forces POST and makes body and headers mandatory. Checks run in the order url,
        /// method, body, headers, so only the first failure's code is reported.
        /// </summary>
        internal AccountPageRequest ParseRequest(IDictionary<string, object> parameters, bool signing)
        {
            string target = RequiredText(parameters, "url");
            if (signing ? !CanSign(target) : !CanTarget(target)) throw new AccountPageException("FORBIDDEN_URL", "Request target is not allowed");
            string method = signing ? "POST" : RequiredText(parameters, "method");
            if (!Methods.Contains(method)) throw new AccountPageException("INVALID_METHOD", "Unsupported HTTP method");
            object bodyValue;
            string body = string.Empty;
            if (parameters.TryGetValue("body", out bodyValue))
            {
                body = bodyValue as string;
                if (body == null) throw new AccountPageException("INVALID_BODY", "Body must be text");
            }
            else if (signing) throw new AccountPageException("INVALID_PARAMS", "Body is required");
            // The limit is 1,048,576 UTF-8 bytes. A NUL character is also reported as
            // PAYLOAD_TOO_LARGE.
            if (Encoding.UTF8.GetByteCount(body) > 1024 * 1024 || body.IndexOf('\0') >= 0) throw new AccountPageException("PAYLOAD_TOO_LARGE", "Body exceeds the supported size");
            if ((method == "GET" || method == "HEAD") && body.Length != 0) throw new AccountPageException("INVALID_BODY", "GET and HEAD require an empty body");
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            object headerValue;
            if (parameters.TryGetValue("headers", out headerValue))
            {
                var source = headerValue as IDictionary<string, object>;
                if (source == null || source.Count > 100) throw new AccountPageException("INVALID_HEADERS", "Invalid headers");
                int size = 0;
                foreach (var item in source)
                {
                    string value = item.Value as string;
                    // The target dictionary ignores case, so "Accept" plus "accept" counts as a
                    // duplicate. Any character below 32, including tab, and DEL rejects the value.
                    if (!HeaderName(item.Key) || value == null || value.Any(c => c < 32 || c == 127) || ForbiddenHeaders.Contains(item.Key) || headers.ContainsKey(item.Key))
                    {
                        throw new AccountPageException("INVALID_HEADERS", "Invalid or reserved header");
                    }
                    // The running total covers names and values of all headers. For example, 100
                    // headers of about 700 bytes each exceed 65,536 and throw partway through.
                    size += Encoding.UTF8.GetByteCount(item.Key) + Encoding.UTF8.GetByteCount(value);
                    if (size > 64 * 1024) throw new AccountPageException("PAYLOAD_TOO_LARGE", "Headers exceed the supported size");
                    headers.Add(item.Key, value);
                }
            }
            else if (signing) throw new AccountPageException("INVALID_PARAMS", "Headers are required");
            return new AccountPageRequest { Url = target, Method = method, Body = body, Headers = headers };
        }

        internal static bool HeaderName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (var c in name)
            {
                // These are the HTTP token characters, so a name with a space or colon fails.
                bool token = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || "!#$%&'*+-.^_`|~".IndexOf(c) >= 0;
                if (!token) return false;
            }
            return true;
        }

        internal static string RequiredText(IDictionary<string, object> parameters, string key)
        {
            object value;
            // A missing key and a non-string value give the same INVALID_PARAMS error.
            if (!parameters.TryGetValue(key, out value) || !(value is string)) throw new AccountPageException("INVALID_PARAMS", "Missing text parameter");
            return (string)value;
        }

        private static bool TryUrl(string value, out Uri uri)
        {
            uri = null;
            if (string.IsNullOrEmpty(value) || Encoding.UTF8.GetByteCount(value) > 16 * 1024) return false;
            // Spaces, control characters, non-ASCII, backslashes and fragments are refused before
            // parsing, so Uri's lenient parsing never sees them.
            if (value.Any(c => c <= 32 || c >= 127 || c == '\\' || c == '#')) return false;
            // Relative URLs, URLs carrying user info and hostless URLs such as data: all fail
            // here.
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && string.IsNullOrEmpty(uri.UserInfo) && !string.IsNullOrEmpty(uri.Host);
        }
        /// <summary>
        /// Only scheme, host and port are compared. Path and query play no part.
        /// </summary>
        private static bool SameOrigin(Uri left, Uri right) { return left.Scheme == right.Scheme && left.Host == right.Host && left.Port == right.Port; }
    }
}
