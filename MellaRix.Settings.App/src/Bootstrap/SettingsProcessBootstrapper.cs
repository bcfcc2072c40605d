using MellaRix.Settings.App.Interop;

namespace MellaRix.Settings.App.Bootstrap
{
    /// <summary>
    /// The settings process's link to the product runtime; telemetry and track events go out
    /// through the same native bridge the account code uses.
    /// </summary>
    internal sealed class SettingsProcessBootstrapper
    {
        private readonly SettingsNativeRuntimeBridge nativeRuntime;

        internal SettingsProcessBootstrapper(SettingsNativeRuntimeBridge nativeRuntime)
        {
            this.nativeRuntime = nativeRuntime;
        }

        internal void ReportEvent(string eventName, string json)
        {
            nativeRuntime.ReportEvent(eventName, json);
        }
    }
}
