/*
 * Renders the transfer settings page, recolours it from ThemeManager, and passes user actions to a
 * SuperTransferSettingsViewModel read from DataContext. Theme brushes and icons are rebuilt in the
 * control's own Resources at construction, on each Loaded, and on every ThemeChanged while the
 * page is loaded. A login click bubbles out as the LoginRequested routed event. Notice and guide
 * clicks build a SuperTransferGuideDialog, wait for its shadow at the current DPI scale, then show
 * it through ModalOverlayService. A device switch click either flips the device through the view
 * model or shows an upgrade toast that a three-second timer hides.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MellaRix.Settings.UI.Controls;
using MellaRix.Settings.UI.Themes;
using MellaRix.Settings.ViewModels.SuperTransfer;
using ModalOverlayService = MellaRix.Settings.UI.Controls.ModalOverlayService;

namespace MellaRix.Settings.UI.Views.Pages
{
    public partial class SuperTransferSettingsPage : UserControl
    {
        /// <summary>
        /// Bubbling lets any ancestor of the page, such as the hosting window, handle the login
        /// request.
        /// </summary>
        public static readonly RoutedEvent LoginRequestedEvent = EventManager.RegisterRoutedEvent(
            "LoginRequested", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SuperTransferSettingsPage));
        /// <summary>
        /// The timer is restarted on each show, so the toast stays up three seconds after the last
        /// blocked toggle.
        /// </summary>
        private readonly DispatcherTimer upgradeToastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// True while a dialog awaits shadow preparation, so that further notice or guide clicks
        /// are dropped until it finishes.
        /// </summary>
        private bool preparingDialog;

        public SuperTransferSettingsPage()
        {
            InitializeComponent();
            // Applied before Loaded so the brushes exist for the first layout pass.
            ApplyTheme();
            upgradeToastTimer.Tick += delegate { HideUpgradeToast(); };
            // The toast belongs to the previous view model's devices, so a new DataContext hides
            // it.
            DataContextChanged += delegate { HideUpgradeToast(); };
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing first keeps repeated Loaded events from attaching the handler twice. The
            // theme is reapplied because it may have changed while unloaded.
            ThemeManager.ThemeChanged -= OnThemeChanged;
            ThemeManager.ThemeChanged += OnThemeChanged;
            ApplyTheme();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Pairs with OnLoaded, so the static event holds no reference to the page while it is
            // off screen.
            ThemeManager.ThemeChanged -= OnThemeChanged;
            HideUpgradeToast();
        }

        private void HideUpgradeToast()
        {
            upgradeToastTimer.Stop();
            UpgradeToast.Visibility = Visibility.Collapsed;
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            ApplyTheme();
        }

        private void ApplyTheme()
        {
            bool dark = ThemeManager.IsDark;
            // Each key gets one colour per theme. Eight-digit values are ARGB, so "#14FFFFFF" is
            // white with alpha 0x14.
            SetBrush("TransferBackground", dark ? "#191919" : "#F7F7F7");
            SetBrush("TransferCard", dark ? "#0AFFFFFF" : "#FFFFFF");
            SetBrush("TransferBorder", dark ? "#14FFFFFF" : "#14000000");
            SetBrush("TransferText", dark ? "#D9FFFFFF" : "#D9000000");
            SetBrush("TransferSecondary", dark ? "#B2FFFFFF" : "#B2000000");
            SetBrush("TransferBannerTextInk", dark ? "#FFFFFF" : "#000000");
            SetBrush("TransferTertiary", dark ? "#73FFFFFF" : "#73000000");
            SetBrush("TransferGroup", dark ? "#05FFFFFF" : "#03000000");
            SetBrush("TransferFill", dark ? "#14FFFFFF" : "#0F000000");
            SetBrush("TransferHint", dark ? "#0FFFFFFF" : "#08000000");
            SetBrush("TransferAccent", dark ? "#5B8CFF" : "#4F84FF");
            SetBrush("TransferBanner", dark ? "#181818" : "#F7FBFE");
            SetBrush("TransferToastBackground", dark ? "#F3F3F3" : "#262626");
            SetBrush("TransferToastText", dark ? "#000000" : "#FFFFFF");
            Resources["TransferDeviceIcon"] = SuperTransferAssetExtension.Load(dark ? "9f24a7bba87d7eb22b6bdf52a184709599e3ff30.svg" : "66a8245cfdd97994fbe4c2b53effcfc7cebeef91.svg");
            Resources["TransferMobileIcon"] = SuperTransferAssetExtension.Load(dark ? "fab4e935cf0d6c56f103d52d1bb7fa6bc4de4e5a.svg" : "0186efcb9a0d210836d95deeb230b249debc24f1.svg");
            Resources["TransferSwitchOn"] = SuperTransferAssetExtension.Load(dark ? "e7fc0bd5097d159267a6e0def0af703278cafd23.svg" : "51748b8a73d43a3b817b6f96d493e1ac251a1c37.svg");
            Resources["TransferSwitchOff"] = SuperTransferAssetExtension.Load(dark ? "42e09e92bde98578aa8085ac0d44339337eb9e91.svg" : "9afb9ceed2c26605522605a21b1804209b63c8d9.svg");
            // These icons go straight to named elements instead of into Resources.
            CopyIcon.Source = SuperTransferAssetExtension.LoadFramed(dark ? "03309e914eac1dc48a88b91f4c71dd32f2de3c77.svg" : "be9be82482b339a9badef13cce04c2ed7aa75326.svg", 16);
            InfoIcon.Source = SuperTransferAssetExtension.LoadFramed(dark ? "c16c48b3120695a472e64b8e980ae91ef0792bf4.svg" : "ebd2b3df71f80eeff3c57c5e2362ab1a7b41b565.svg", 12);
            ImageIcon.Source = SuperTransferAssetExtension.LoadFramed(dark ? "5469613016093ca58e8bbe1a83757232db5d4359.svg" : "5e652871442453ca4e81a7a75375814ebe241272.svg", 16);
            FlashIcon.Source = SuperTransferAssetExtension.LoadFramed(dark ? "64d6e85f8903bfc8e9d9dcc2fbf6491bdd426a3c.svg" : "bdde10314d35b2d199edc3cd2ee957395780179a.svg", 144.0 / 11.0);
        }

        private void SetBrush(string key, string color)
        {
            Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }
        private void OnLogin(object sender, RoutedEventArgs e)
        {
            (DataContext as SuperTransferSettingsViewModel)?.TrackLoginClick();
            // The page itself is the source, so handlers see it as the sender of the request.
            RaiseEvent(new RoutedEventArgs(LoginRequestedEvent, this));
        }

        private void OnNotice(object sender, RoutedEventArgs e)
        {
            // True selects the notice variant of the dialog, and false selects the guide variant.
            ShowDialog(true);
        }

        private void OnGuide(object sender, RoutedEventArgs e)
        {
            (DataContext as SuperTransferSettingsViewModel)?.TrackLoginHelpClick();
            ShowDialog(false);
        }

        private async void ShowDialog(bool notice)
        {
            if (preparingDialog)
            {
                return;
            }

            preparingDialog = true;
            try
            {
                // Captured so the check after the await can tell whether DataContext was replaced
                // meanwhile.
                var viewModel = DataContext;
                var dialog = new SuperTransferGuideDialog(notice, (DataContext as SuperTransferSettingsViewModel)?.TrackSink);
                var presentation = PresentationSource.FromVisual(this);
                // M11 is the horizontal device scale, for example 1.5 at 144 DPI. It falls back to
                // 1 when the page has no presentation source yet.
                var dpi = presentation?.CompositionTarget == null ? 1 : presentation.CompositionTarget.TransformToDevice.M11;
                await dialog.PrepareShadowAsync(dpi);
                // The dialog is dropped if the page was hidden or rebound during the await.
                if (IsVisible && ReferenceEquals(viewModel, DataContext))
                {
                    ModalOverlayService.ShowWithBackdropResource(dialog, "bg-mask-brush");
                }
            }
            finally
            {
                // Reset in finally so a failed preparation does not block every later dialog.
                preparingDialog = false;
            }
        }

        private async void OnToggle(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as SuperTransferSettingsViewModel;
            if (viewModel == null)
            {
                return;
            }

            // The sender's DataContext is the device row the clicked switch is bound to.
            if (!((sender as FrameworkElement)?.DataContext is SuperTransferDevice device))
            {
                return;
            }

            // Only turning on an unsupported device is blocked, and an enabled one can still be
            // switched off.
            if (!device.IsEnabled && !device.IsSupported)
            {
                // Stop then Start restarts the three-second countdown when the toast is already
                // showing.
                upgradeToastTimer.Stop();
                UpgradeToast.Visibility = Visibility.Visible;
                upgradeToastTimer.Start();
                return;
            }

            // The requested state is the negation of the current one, and it is tracked before the
            // change is awaited.
            viewModel.TrackDeviceSwitchClick(device, !device.IsEnabled);
            await viewModel.SetDeviceEnabledAsync(device.DeviceId, !device.IsEnabled);
        }
    }
}
