/*
 * Holds one device entry for the transfer settings list. Its values are set only within the
 * assembly, and only IsEnabled raises PropertyChanged, so views bound to a device see switch
 * changes in place.
 */
using System.ComponentModel;
namespace MellaRix.Settings.ViewModels.SuperTransfer
{
    public sealed class SuperTransferDevice : INotifyPropertyChanged
    {
        private bool isEnabled;
        public string DeviceId { get; internal set; }
        public string Name { get; internal set; }
        public string Platform { get; internal set; }
        public bool IsCurrentDevice { get; internal set; }
        public bool IsEnabled
        {
            get { return isEnabled; }
            internal set
            {
                // Skipping equal values means reapplying the same server state raises no event.
                if (isEnabled == value)
                {
                    return;
                }

                isEnabled = value;
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs("IsEnabled"));
                }
            }
        }
        public bool IsSupported { get; internal set; }
        public bool IsLast { get; internal set; }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
