/*
 * Declares two result enums, one for logout outcomes and one for cleanup isolation outcomes.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using MellaRix.Settings.App.Interop;

namespace MellaRix.Settings.App.Account
{
    internal enum AccountLogoutResult { Completed, CookieCleanupPending }
    internal enum AccountCleanupIsolationResult { Isolated, TimedOut, Unavailable }
}
