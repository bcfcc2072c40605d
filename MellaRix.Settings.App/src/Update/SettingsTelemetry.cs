/*
 * Adapts the update view models' telemetry interface to the process bootstrapper, which receives
 * each event name with its parameters serialized to JSON by MiniJson.
 */
using MellaRix.Settings.App.Bootstrap;
using MellaRix.Settings.App.Ipc;
using MellaRix.Settings.ViewModels.Update;
using System;
using System.Collections.Generic;

namespace MellaRix.Settings.App.Update
{
    internal sealed class SettingsTelemetry : ISettingsTelemetry
    {
        private readonly SettingsProcessBootstrapper bootstrapper;

        internal SettingsTelemetry(SettingsProcessBootstrapper bootstrapper)
        {
            this.bootstrapper = bootstrapper ?? throw new ArgumentNullException(nameof(bootstrapper));
        }

        public void Report(string eventName, IDictionary<string, object> parameters)
        {
            // A null parameter map is replaced by an empty dictionary before serializing.
            bootstrapper.ReportEvent(eventName, MiniJson.Serialize(parameters ?? new Dictionary<string, object>()));
        }
    }
}
