/*
 * Declares an async client that fetches a state snapshot, refreshes devices and enables or
 * disables a device, the last two within a session and returning a string.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows.Threading;
using MellaRix.Settings.ViewModels.Base;

namespace MellaRix.Settings.ViewModels.SuperTransfer
{
    public interface ISuperTransferClient
    {
        Task<SuperTransferSnapshot> GetStateAsync();
        Task<string> RefreshDevicesAsync(string sessionId);
        Task<string> SetDeviceEnabledAsync(string sessionId, string deviceId, bool enabled);
    }
}
