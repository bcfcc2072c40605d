/*
 * Carries an error code alongside the message for account page failures, and holds the URL,
 * method, body and headers of a page request.
 */
using System;
using System.Collections.Generic;

namespace MellaRix.Settings.App.Account
{
    internal sealed class AccountPageException : Exception
    {
        internal string Code { get; private set; }
        internal AccountPageException(string code, string message)
            : base(message)
        {
            Code = code;
        }
    }
    internal sealed class AccountPageRequest
    {
        internal string Url;
        internal string Method;
        internal string Body;
        internal Dictionary<string, string> Headers;
    }
}
