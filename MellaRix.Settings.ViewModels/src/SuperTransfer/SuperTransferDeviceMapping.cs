/*
 * Maps a platform string to the device type and OS values used in reports; matching is exact and
 * case-sensitive.
 */
namespace MellaRix.Settings.ViewModels.SuperTransfer
{
    /// <summary>超级传送平台 ↔ 上报维度值映射(同类多源口径合并)。</summary>
    internal static class SuperTransferDeviceMapping
    {
        internal static string DeviceType(string platform)
        {
            switch (platform)
            {
                case "ios":
                case "android": return "phone";
                case "macos":
                case "mac": return "laptop";
                case "windows": return "pc";
                // A null or unknown platform gives null, and OsName passes that null on.
                default: return null;
            }
        }

        internal static string OsName(string platform)
        {
            string type = DeviceType(platform);
            if (type == null) return null;
            // Only "macos" is renamed, to "mac"; for example, "ios" stays "ios".
            return platform == "macos" ? "mac" : platform;
        }
    }
}
