/*
 * Runs the super transfer and dictionary sync view models against a settings center started on its
 * own pipe from the default test state. Asynchronous steps run on UiThread, so continuations come
 * back to one posting thread as they would on the window thread. UiThread.Until polls for changes
 * the settings center confirms later.
 */
using System.Linq;
using System.Threading.Tasks;
using MellaRix.Settings.ViewModels.Account;
using MellaRix.Settings.ViewModels.Shell;
using Xunit;

namespace MellaRix.Settings.Tests.Jobs
{
    /// <summary>Super transfer devices and the dictionary-sync switches.</summary>
    public class AccountAreaJobTests
    {
        [Fact]
        public void SuperTransferListsDevicesAndTogglesOne()
        {
            using (var center = new SettingsCenter())
            {
                UiThread.Run(async () =>
                {
                    var shell = center.Shell(SettingsTab.SuperTransfer);
                    var transfer = shell.SuperTransfer;
                    // The account is marked as signed in before the refresh. The three device ids
                    // then come back from the default state in this order.
                    transfer.AccountChanged(true);
                    await transfer.RefreshStateAsync();
                    Assert.Equal(new[] { "pc-1", "phone-1", "tablet-1" }, transfer.Devices.Select(device => device.DeviceId));

                    // SetDeviceEnabledAsync updates the local row at once. The settings center
                    // only sees the change after the switch's debounce, so the next lines poll for
                    // it.
                    await transfer.RefreshDevicesAsync();
                    await transfer.SetDeviceEnabledAsync("phone-1", true);
                    Assert.True(transfer.Devices.Single(device => device.DeviceId == "phone-1").IsEnabled);

                    // The switch is sent after its debounce and confirmed by the settings center.
                    await UiThread.Until(() => center.Client.GetStateAsync().Result.Devices.Single(device => device.DeviceId == "phone-1").IsEnabled);
                    // The view model is done only when it is no longer busy and has no pending
                    // operation id. The row must still be enabled afterwards, with no error code.
                    await UiThread.Until(() => !transfer.IsBusy && transfer.PendingOperationId.Length == 0);
                    Assert.True(transfer.Devices.Single(device => device.DeviceId == "phone-1").IsEnabled);
                    Assert.Equal(string.Empty, transfer.ErrorCode);
                    shell.Dispose();
                });
            }
        }

        [Fact]
        public void DictionarySyncSwitchesAreSaved()
        {
            using (var center = new SettingsCenter())
            {
                UiThread.Run(async () =>
                {
                    var sync = new DictionarySyncViewModel(center.Client);
                    await sync.LoadAsync();
                    Assert.True(sync.CommonPhraseChecked);

                    // The common phrase switch is turned off before the master switch. After the
                    // master switch is off, personal entries can no longer be edited. Both values
                    // are then read back from the dictionarySync section.
                    await sync.SetAsync(SyncPreference.CommonPhrase, false);
                    await sync.SetAsync(SyncPreference.Master, false);

                    Assert.False(sync.CommonPhraseChecked);
                    Assert.False(sync.CanEditPersonal);
                    var saved = center.Section("dictionarySync");
                    Assert.Equal(false, saved["commonPhraseEnabled"]);
                    Assert.Equal(false, saved["enabled"]);
                });
            }
        }
    }
}
