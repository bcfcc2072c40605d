using System.Diagnostics.CodeAnalysis;
using MellaRix.Commands;
using MellaRix.Core.Config;
using MellaRix.Core.Logging;
using MellaRix.Core.Settings;
using MellaRix.Core.Voice.Audio;
using MellaRix.Settings.Services.Account;
using MellaRix.Settings.ViewModels.Account;
using MellaRix.Settings.ViewModels.Base;
using MellaRix.Settings.ViewModels.CommonPhrases;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.Shortcut;
using MellaRix.Settings.ViewModels.SuperTransfer;
using MellaRix.Settings.ViewModels.Track;
using MellaRix.Versioning;

namespace MellaRix.Settings.ViewModels.Voice
{
    /// <summary>
    /// Global voice input can be off, always on, or temporary.
    /// </summary>
    public enum GlobalVoiceSelection { Off, Continuous, Temporary }
    /// <summary>
    /// Lets the host read or set whether the microphone picker is open.
    /// </summary>
    public interface IMicrophonePickerHost { bool IsMicrophonePickerOpen { get; set; } }
}
