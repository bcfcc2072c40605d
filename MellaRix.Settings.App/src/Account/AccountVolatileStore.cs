/*
 * Keeps native SDK key-value data only in process memory, under a single lock. Values are copied
 * on the way in and out, so callers never share arrays with the store, and arrays are zeroed
 * before they are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using MellaRix.Settings.App.Logging;
using MellaRix.Settings.ViewModels.Account;

namespace MellaRix.Settings.App.Account
{
    internal sealed class AccountVolatileStore : AccountSdkNativeClient.IStore
    {
        private readonly Dictionary<string, byte[]> values = new Dictionary<string, byte[]>();
        public int Read(string key, out byte[] value)
        {
            lock (values)
            {
                byte[] cached;
                bool found = values.TryGetValue(key, out cached);
                value = found ? (byte[])cached.Clone() : null;
                // Status 0 means found and 1 means missing.
                return found ? 0 : 1;
            }
        }
        /// <summary>
        /// Removing first zeroes the old array before it is replaced; the nested lock re-enters
        /// safely.
        /// </summary>
        public int Write(string key, byte[] value) { lock (values) { Remove(key); values[key] = (byte[])value.Clone(); return 0; } }
        public int Remove(string key)
        {
            lock (values)
            {
                byte[] old;
                if (values.TryGetValue(key, out old))
                {
                    Array.Clear(old, 0, old.Length);
                    values.Remove(key);
                }
            }
            return 0;
        }
        internal void Clear()
        {
            lock (values)
            {
                foreach (byte[] value in values.Values)
                    Array.Clear(value, 0, value.Length);
                values.Clear();
            }
        }
    }
}
