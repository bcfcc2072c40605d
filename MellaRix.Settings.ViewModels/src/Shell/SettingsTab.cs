/*
 * Declares the nine tabs of the settings shell, from Voice to SmartText; Voice is listed first and
 * so is the default value of a SettingsTab field.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using MellaRix.Settings.ViewModels.Account;
using MellaRix.Settings.ViewModels.Base;
using MellaRix.Settings.ViewModels.Clipboard;
using MellaRix.Settings.ViewModels.CommonPhrases;
using MellaRix.Settings.ViewModels.Onboarding;
using MellaRix.Settings.ViewModels.Shortcut;
using MellaRix.Settings.ViewModels.SuperTransfer;
using MellaRix.Settings.ViewModels.Update;
using MellaRix.Settings.ViewModels.Voice;

namespace MellaRix.Settings.ViewModels.Shell
{
    public enum SettingsTab { Voice, Keyboard, Appearance, Mobile, UpdateFeedback, SuperTransfer, CommonPhrases, Clipboard, SmartText }
}
