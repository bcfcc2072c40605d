/*
 * Declares three global voice modes, off, continuous and temporary, and a host interface whose
 * microphone-picker open state can be read and set.
 */
using System.Diagnostics.CodeAnalysis;
using MellaRix.Settings.ViewModels.Account;
using MellaRix.Settings.ViewModels.Base;
using MellaRix.Settings.ViewModels.CommonPhrases;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.Shortcut;
using MellaRix.Settings.ViewModels.SuperTransfer;
using MellaRix.Settings.ViewModels.Track;

namespace MellaRix.Settings.ViewModels.Voice
{
    public enum GlobalVoiceSelection { Off, Continuous, Temporary }
    public interface IMicrophonePickerHost { bool IsMicrophonePickerOpen { get; set; } }
}
