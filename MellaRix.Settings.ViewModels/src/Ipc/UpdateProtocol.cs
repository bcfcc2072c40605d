/*
 * Enumerates replies to update requests, the phases an update screen shows, and the ways an update
 * can be installed.
 */
namespace MellaRix.Settings.ViewModels.Ipc
{
    public enum UpdateCheckRequestStatus
    {
        Accepted,
        Busy,
        InvalidState,
        Unavailable
    }

    public enum UpdateUiPhase
    {
        Latest,
        Checking,
        Available,
        Downloading,
        ReadyToInstall,
        Installing,
        Installed,
        Failed
    }

    public enum UpdateInstallMode
    {
        Unknown,
        InstallerExe,
        TaskPackage
    }
}
