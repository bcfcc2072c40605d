/*
 * Maps a platform string to the device_type and device_os telemetry values: DeviceType sorts known
 * platforms into phone, laptop or pc, and OsName uses it as a gate so only those five platform
 * strings yield an OS name.
 */
namespace MellaRix.Settings.ViewModels.SuperTransfer
{
    // 超级传文本 device_type/device_os 枚举映射（data_event_onlytext_20260623）。
    // 平台取值 mac/macos 统一规范到 mac。
    // 抽成纯静态类以便单测直接覆盖映射真值表。
    internal static class SuperTransferDeviceMapping
    {
        // ios/android -> phone；mac/macos -> laptop；windows -> pc；其余 -> null
        internal static string DeviceType(string platform)
        {
            // Matching is exact and case-sensitive, so "iOS" falls to default and returns null, as
            // does a null platform.
            switch (platform)
            {
                case "ios":
                case "android":
                    return "phone";
                case "macos":
                case "mac":
                    return "laptop";
                case "windows":
                    return "pc";
                default:
                    return null;
            }
        }

        // 已知平台下 macos 规范为 mac，其余平台名原样透传。
        internal static string OsName(string platform)
        {
            // An unknown platform gets no OS either, so "linux" yields null rather than passing
            // through.
            if (DeviceType(platform) == null) return null;
            return platform == "macos" ? "mac" : platform;
        }
    }
}
