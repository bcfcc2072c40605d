using System;
using System.Windows;
using System.Windows.Media;
using MellaRix.Settings.UI.Themes;
using MellaRix.Settings.ViewModels.Account;

namespace MellaRix.Settings.App.Account
{
    /// <summary>
    /// The window that holds the account page's WebView2 in PageContent. Until the page is ready
    /// it shows the page model's status, detail and retry. While preloading it stays off-screen
    /// and leaves the owner alone; once presented, AcquireOwner dims the owner like the account
    /// dialogs do.
    /// </summary>
    internal partial class AccountWebWindow : Window
    {
        private readonly AccountPageViewModel model;
        private readonly AccountDialogMask mask;

        internal event Action<Color> PageBackgroundChanged;
        internal bool IsPreloading { get; set; }

        /// <summary>
        /// The page background follows the theme, so the web view never flashes the other one.
        /// </summary>
        internal Color PageBackgroundColor => ThemeManager.IsDark ? Color.FromRgb(0x26, 0x26, 0x26) : Colors.White;

        internal AccountWebWindow(AccountPageViewModel model)
        {
            this.model = model;
            InitializeComponent();
            DataContext = model;
            mask = new AccountDialogMask(this, () => !IsPreloading);
            ApplyTheme();
            ThemeManager.ThemeChanged += OnThemeChanged;
            Closed += (_, __) => ThemeManager.ThemeChanged -= OnThemeChanged;
        }

        internal void SetPageKind(bool management)
        {
            model.IsManagement = management;
        }

        internal void AcquireOwner()
        {
            mask.Update();
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            ApplyTheme();
            PageBackgroundChanged?.Invoke(PageBackgroundColor);
        }

        private void ApplyTheme()
        {
            Background = new SolidColorBrush(PageBackgroundColor);
            Foreground = new SolidColorBrush(ThemeManager.IsDark ? Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0xD9, 0, 0, 0));
        }
    }
}
