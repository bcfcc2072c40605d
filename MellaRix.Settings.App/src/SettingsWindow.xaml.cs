/*
 * Holds the fixed size of the settings window, 714 by 570 units, as public constants that other
 * code can share.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Shell;
using MellaRix.Settings.App.Interop;
using MellaRix.Settings.Updates;
using MellaRix.Settings.ViewModels;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Security.Cryptography;

namespace MellaRix.Settings.App
{
    public static class SettingsWindowDimensions
    {
        public const double Width = 714;
        public const double Height = 570;
    }
}
