/*
 * Checks that SuperTransferSnapshot.Parse reads a logged-in payload into its flags and device
 * list, and that it refuses an inconsistent payload with an invalid_response SettingsRpcException.
 * LoggedIn builds a valid baseline. Each BrokenPayloads entry pairs a rule name with a mutation
 * that breaks that single rule, and the theory applies it to a fresh baseline before parsing.
 */
using System;
using System.Collections.Generic;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.SuperTransfer;
using Xunit;

namespace MellaRix.Settings.Tests.ViewModels
{
    public class SuperTransferSnapshotTests
    {
        /// <summary>
        /// Builds one device entry with enabled and supported set to true; only the id, its derived
        /// name and the current-device flag vary.
        /// </summary>
        private static Dictionary<string, object> Device(string id, bool current) => new Dictionary<string, object>
        {
            { "deviceId", id }, { "name", "PC " + id }, { "platform", "windows" },
            { "isCurrentDevice", current }, { "enabled", true }, { "supported", true },
        };

        /// <summary>
        /// A valid logged-in payload with an empty operation and two devices, the first marked as
        /// the current one.
        /// </summary>
        private static Dictionary<string, object> LoggedIn() => new Dictionary<string, object>
        {
            { "loggedIn", true }, { "sessionId", "s1" }, { "available", true }, { "refreshing", false },
            { "operationId", "" }, { "operationStatus", "" }, { "errorCode", "" },
            { "devices", new List<object> { Device("a", true), Device("b", false) } },
        };

        [Fact]
        public void ParsesLoggedInStateAndMarksTheLastDevice()
        {
            SuperTransferSnapshot snapshot = SuperTransferSnapshot.Parse(LoggedIn());

            Assert.True(snapshot.IsLoggedIn);
            // With an empty operationId in the payload, the parsed CleanupId is empty.
            Assert.Equal(string.Empty, snapshot.CleanupId);
            Assert.Equal(new[] { "a", "b" }, new[] { snapshot.Devices[0].DeviceId, snapshot.Devices[1].DeviceId });
            Assert.False(snapshot.Devices[0].IsLast);
            // IsLast is set only on the final entry of the device list.
            Assert.True(snapshot.Devices[1].IsLast);
        }

        public static IEnumerable<object[]> BrokenPayloads()
        {
            // A sessionId made of a single space counts as missing.
            yield return new object[] { "logged in without a session", (Action<Dictionary<string, object>>)(p => p["sessionId"] = " ") };
            yield return new object[] { "unknown operation status", (Action<Dictionary<string, object>>)(p => { p["operationId"] = "op"; p["operationStatus"] = "running"; }) };
            yield return new object[] { "operation id without status", (Action<Dictionary<string, object>>)(p => p["operationId"] = "op") };
            yield return new object[] { "duplicate device id", (Action<Dictionary<string, object>>)(p => p["devices"] = new List<object> { Device("a", false), Device("a", false) }) };
            yield return new object[] { "two current devices", (Action<Dictionary<string, object>>)(p => p["devices"] = new List<object> { Device("a", true), Device("b", true) }) };
            // The session id is cleared along with loggedIn, so only the remaining device list
            // breaks the rule.
            yield return new object[] { "logged out with devices", (Action<Dictionary<string, object>>)(p => { p["loggedIn"] = false; p["sessionId"] = ""; }) };
            yield return new object[] { "missing devices", (Action<Dictionary<string, object>>)(p => p.Remove("devices")) };
            // A string where a boolean is expected is refused and not converted.
            yield return new object[] { "wrongly typed flag", (Action<Dictionary<string, object>>)(p => p["available"] = "yes") };
        }

        [Theory]
        [MemberData(nameof(BrokenPayloads))]
        public void RejectsABrokenPayloadAsInvalidResponse(string rule, Action<Dictionary<string, object>> breakIt)
        {
            Dictionary<string, object> payload = LoggedIn();
            // The payload is built fresh for each case, so no mutation carries over to another
            // case.
            breakIt(payload);

            var error = Assert.Throws<SettingsRpcException>(() => SuperTransferSnapshot.Parse(payload));
            // The rule text is the assertion message, so a failing case names the rule it was
            // meant to break.
            Assert.True(error.Code == "invalid_response", rule);
        }
    }
}
