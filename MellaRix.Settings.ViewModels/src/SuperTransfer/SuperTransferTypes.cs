/*
 * Parses a super transfer state dictionary into a SuperTransferSnapshot, checking types and
 * cross-field rules and throwing SettingsRpcException with code "invalid_response" on the first
 * violation. UnavailableSuperTransferClient implements ISuperTransferClient so that every call
 * fails with "service_unavailable".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using MellaRix.Settings.ViewModels.Ipc;

namespace MellaRix.Settings.ViewModels.SuperTransfer
{
    /// <summary>Immutable snapshot parsed from super transfer state payloads.</summary>
    public sealed class SuperTransferSnapshot
    {
        /// <summary>
        /// Only Parse creates instances and all setters are private, so any snapshot has passed
        /// every check.
        /// </summary>
        private SuperTransferSnapshot() { }

        public bool IsLoggedIn { get; private set; }
        public string SessionId { get; private set; }
        public string CleanupId { get; private set; }
        public bool CleanupIsolated { get; private set; }
        public bool IsAvailable { get; private set; }
        public bool IsRefreshing { get; private set; }
        public string OperationId { get; private set; }
        public string OperationStatus { get; private set; }
        public string ErrorCode { get; private set; }
        public IReadOnlyList<SuperTransferDevice> Devices { get; private set; }

        /// <summary>
        /// Required keys must be present with the exact type; only cleanupId and cleanupIsolated
        /// are optional, defaulting to an empty string and false.
        /// </summary>
        public static SuperTransferSnapshot Parse(IDictionary<string, object> payload)
        {
            if (payload == null) throw InvalidPayload();

            var snapshot = new SuperTransferSnapshot
            {
                IsLoggedIn = Boolean(payload, "loggedIn"),
                SessionId = Text(payload, "sessionId"),
                CleanupId = payload.ContainsKey("cleanupId") ? Text(payload, "cleanupId") : string.Empty,
                CleanupIsolated = payload.ContainsKey("cleanupIsolated") && Boolean(payload, "cleanupIsolated"),
                IsAvailable = Boolean(payload, "available"),
                IsRefreshing = Boolean(payload, "refreshing"),
                OperationId = Text(payload, "operationId"),
                OperationStatus = Text(payload, "operationStatus"),
                ErrorCode = Text(payload, "errorCode")
            };

            // A logged-in state needs a non-blank session id; operationStatus must be empty,
            // "pending", "succeeded" or "failed"; operationId and operationStatus must be both
            // empty or both set.
            if (snapshot.IsLoggedIn && string.IsNullOrWhiteSpace(snapshot.SessionId)) throw InvalidPayload();
            if (snapshot.OperationStatus != string.Empty && snapshot.OperationStatus != "pending" &&
                snapshot.OperationStatus != "succeeded" && snapshot.OperationStatus != "failed")
                throw InvalidPayload();
            if ((snapshot.OperationStatus.Length == 0) != (snapshot.OperationId.Length == 0))
                throw InvalidPayload();

            object rawDevices;
            IList source;
            // devices is required even when logged out and must be a non-generic IList, which
            // arrays and List<object> both satisfy.
            if (!payload.TryGetValue("devices", out rawDevices) || (source = rawDevices as IList) == null)
                throw InvalidPayload();

            var devices = new List<SuperTransferDevice>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var currentCount = 0;
            foreach (var raw in source)
            {
                var item = raw as IDictionary<string, object>;
                if (item == null) throw InvalidPayload();
                var device = new SuperTransferDevice
                {
                    DeviceId = Text(item, "deviceId"),
                    Name = Text(item, "name"),
                    Platform = Text(item, "platform"),
                    IsCurrentDevice = Boolean(item, "isCurrentDevice"),
                    IsEnabled = Boolean(item, "enabled"),
                    IsSupported = Boolean(item, "supported")
                };
                // Ids must be non-blank and unique by ordinal comparison, so ids that differ only
                // in case are distinct; at most one device may be current.
                if (string.IsNullOrWhiteSpace(device.DeviceId) || !ids.Add(device.DeviceId)) throw InvalidPayload();
                if (device.IsCurrentDevice && ++currentCount > 1) throw InvalidPayload();
                devices.Add(device);
            }

            // Logged out requires an empty device list and an empty session id.
            if (!snapshot.IsLoggedIn && (devices.Count != 0 || snapshot.SessionId.Length != 0))
                throw InvalidPayload();
            // Only the final device gets IsLast, set before the list is wrapped read-only.
            if (devices.Count > 0) devices[devices.Count - 1].IsLast = true;
            snapshot.Devices = devices.AsReadOnly();
            return snapshot;
        }

        /// <summary>
        /// Strict read with no conversion: a missing key, null or a non-bool such as the string
        /// "true" is rejected.
        /// </summary>
        private static bool Boolean(IDictionary<string, object> source, string name)
        {
            object value;
            if (!source.TryGetValue(name, out value) || !(value is bool)) throw InvalidPayload();
            return (bool)value;
        }

        /// <summary>
        /// Missing, null or non-string values are rejected; an empty string is accepted.
        /// </summary>
        private static string Text(IDictionary<string, object> source, string name)
        {
            object value;
            if (!source.TryGetValue(name, out value) || !(value is string)) throw InvalidPayload();
            return (string)value;
        }

        private static SettingsRpcException InvalidPayload()
        {
            return new SettingsRpcException("invalid_response", "Invalid super transfer state payload");
        }
    }

    /// <summary>
    /// Each method returns an already-faulted task instead of throwing, so the error surfaces when
    /// the caller awaits.
    /// </summary>
    internal sealed class UnavailableSuperTransferClient : ISuperTransferClient
    {
        internal static readonly UnavailableSuperTransferClient Instance = new UnavailableSuperTransferClient();
        public Task<SuperTransferSnapshot> GetStateAsync() { return Task.FromException<SuperTransferSnapshot>(Unavailable()); }
        public Task<string> RefreshDevicesAsync(string sessionId) { return Task.FromException<string>(Unavailable()); }
        public Task<string> SetDeviceEnabledAsync(string sessionId, string deviceId, bool enabled) { return Task.FromException<string>(Unavailable()); }
        private static SettingsRpcException Unavailable()
        {
            return new SettingsRpcException("service_unavailable", "Super transfer is unavailable");
        }
    }
}
