/*
 * Holds one microphone entry for the picker: the id, name and default flag are fixed when it is
 * built, and a live amplitude value raises change notification when it changes.
 */
using MellaRix.Settings.ViewModels.Base;

namespace MellaRix.Settings.ViewModels.Voice
{
    /// <summary>
    /// 麦克风选择面板的单行 ViewModel。
    /// </summary>
    public sealed class MicrophoneItemViewModel : ObservableObject
    {
        private double amplitude;

        /// <summary>
        /// A null id or name becomes an empty string, so Id, Name and DisplayName never return
        /// null.
        /// </summary>
        public MicrophoneItemViewModel(string id, string name, bool isDefault)
        {
            Id = id ?? string.Empty;
            Name = name ?? string.Empty;
            IsDefault = isDefault;
        }

        /// <summary>麦克风唯一 ID。</summary>
        public string Id { get; }

        /// <summary>麦克风设备名。</summary>
        public string Name { get; }

        /// <summary>是否为默认麦克风。</summary>
        public bool IsDefault { get; }

        /// <summary>实时音量（默认 0）。</summary>
        public double Amplitude
        {
            get => amplitude;
            set => SetProperty(ref amplitude, value);
        }

        /// <summary>设备名；默认设备追加「（默认）」。</summary>
        public string DisplayName => IsDefault ? Name + "（默认）" : Name;
    }
}
