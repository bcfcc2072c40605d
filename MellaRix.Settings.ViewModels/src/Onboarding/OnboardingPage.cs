/*
 * Declares the two onboarding pages, shortcut setup and voice tryout; ShortcutSetup is the first
 * value, zero, and so the enum's default.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using MellaRix.Settings;
using MellaRix.Settings.ViewModels.Account;
using MellaRix.Settings.ViewModels.Base;
using MellaRix.Settings.ViewModels.CommonPhrases;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.Shell;
using MellaRix.Settings.ViewModels.Shortcut;
using MellaRix.Settings.ViewModels.SuperTransfer;
using MellaRix.Settings.ViewModels.Voice;

namespace MellaRix.Settings.ViewModels.Onboarding
{
    public enum OnboardingPage { ShortcutSetup, VoiceTryout }
}
