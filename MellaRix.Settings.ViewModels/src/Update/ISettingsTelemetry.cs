/*
 * Declares a sink that reports a named event with a dictionary of parameters.
 */
using System.Collections.Generic;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.Voice;
using System.Diagnostics.CodeAnalysis;

namespace MellaRix.Settings.ViewModels.Update
{
    public interface ISettingsTelemetry
    {
        void Report(string eventName, IDictionary<string, object> parameters);
    }
}
