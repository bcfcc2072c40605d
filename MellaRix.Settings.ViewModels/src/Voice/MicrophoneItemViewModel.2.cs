/*
 * Holds one microphone entry for the device dropdown: a fixed id, name and default flag, plus an
 * amplitude that raises change notifications when set.
 */
using MellaRix.Settings.ViewModels.Base;

namespace MellaRix.Settings.ViewModels.Voice
{
    /// <summary>麦克风下拉的一项。</summary>
    public sealed class MicrophoneItemViewModel : ObservableObject
    {
        private double amplitude;

        /// <summary>
        /// A null id or name becomes an empty string, so Id and Name are never null.
        /// </summary>
        public MicrophoneItemViewModel(string id, string name, bool isDefault) {
            Id = id ?? string.Empty;
            Name = name ?? string.Empty;
            IsDefault = isDefault;
        }

        public string Id { get; }
        public string Name { get; }
        public bool IsDefault { get; }

        /// <summary>波形条相对振幅。</summary>
        public double Amplitude {
            get { return amplitude; }
            set { SetProperty(ref amplitude, value); }
        }

        /// <summary>默认设备在名字后带「（默认）」。</summary>
        public string DisplayName {
            get { return IsDefault ? Name + "（默认）" : Name; }
        }
    }
}
