/*
 * A telemetry sink that discards every event, shared through one static instance so callers can
 * always call Report without a null check.
 */
using System.Collections.Generic;

namespace MellaRix.Settings.ViewModels.Update
{
    public sealed class NullSettingsTelemetry : ISettingsTelemetry
    {
        public static readonly NullSettingsTelemetry Instance = new NullSettingsTelemetry();

        private NullSettingsTelemetry()
        {
        }

        public void Report(string eventName, IDictionary<string, object> parameters)
        {
        }
    }
}
