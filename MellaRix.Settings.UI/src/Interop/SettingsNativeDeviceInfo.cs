using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MellaRix.Settings.UI.Interop
{
    /// <summary>
    /// Reads the device id from the product's native runtime module beside the executable, through
    /// the same export the account code binds (settings_runtime_try_get_device_id).
    /// </summary>
    public static class SettingsNativeDeviceInfo
    {
        [DllImport("MellaRix.AccountSdkBridge.dll", EntryPoint = "settings_runtime_try_get_device_id", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int TryGetDeviceId(StringBuilder buffer, int capacity);

        /// <summary>
        /// Empty when the module or its export is missing, or no id is registered yet.
        /// </summary>
        public static string GetDeviceId()
        {
            try
            {
                var buffer = new StringBuilder(128);
                return TryGetDeviceId(buffer, buffer.Capacity) == 0 ? string.Empty : buffer.ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
