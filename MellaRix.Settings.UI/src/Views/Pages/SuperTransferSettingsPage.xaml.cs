/*
 * Themes and drives a settings page for sending content between linked devices. It rebuilds its
 * own brush and icon resources from ThemeManager.IsDark, and turns clicks into view-model tracking
 * calls, a bubbling login event, a modal guide dialog or per-device switch changes. It subscribes
 * to the static ThemeManager.ThemeChanged only while loaded, so after unload the event no longer
 * reaches the page. When a disabled, unsupported device is toggled, an upgrade toast shows for
 * three seconds; the timer, a data context change or unload hides it again. The preparingDialog
 * flag lets only one dialog be built at a time.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MellaRix.Settings.UI.Controls;
using MellaRix.Settings.UI.Themes;
using MellaRix.Settings.ViewModels.SuperTransfer;

namespace MellaRix.Settings.UI.Views.Pages
{
    public partial class SuperTransferSettingsPage : UserControl
    {
        /// <summary>
        /// Bubbles up from the page so an ancestor in the visual tree can handle login; the page
        /// itself raises it only from OnLogin.
        /// </summary>
        public static readonly RoutedEvent LoginRequestedEvent =
            EventManager.RegisterRoutedEvent("LoginRequested", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SuperTransferSettingsPage));

        /// <summary>
        /// Each Tick hides the toast, and HideUpgradeToast stops the timer, so it fires once per
        /// showing rather than repeatedly.
        /// </summary>
        private readonly DispatcherTimer upgradeToastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// True while ShowDialog awaits shadow preparation; clicks in that window are dropped
        /// instead of building a second dialog.
        /// </summary>
        private bool preparingDialog;

        public SuperTransferSettingsPage()
        {
            InitializeComponent();
            ApplyTheme();
            upgradeToastTimer.Tick += (_, __) => HideUpgradeToast();
            // A toast about one view model's device should not linger after another view model is
            // bound.
            DataContextChanged += (_, __) => HideUpgradeToast();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Reapplying here picks up a theme change made while the page was unloaded and
            // unsubscribed.
            ThemeManager.ThemeChanged -= OnThemeChanged;
            ThemeManager.ThemeChanged += OnThemeChanged;
            ApplyTheme();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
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
            // Every key gets a new brush or image object, so only DynamicResource lookups of these
            // keys follow a theme switch; the four named images are assigned directly instead.
            var dark = ThemeManager.IsDark;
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
            CopyIcon.Source = SuperTransferAssetExtension.LoadFramed(dark ? "03309e914eac1dc48a88b91f4c71dd32f2de3c77.svg" : "be9be82482b339a9badef13cce04c2ed7aa75326.svg", 16);
            InfoIcon.Source = SuperTransferAssetExtension.LoadFramed(dark ? "c16c48b3120695a472e64b8e980ae91ef0792bf4.svg" : "ebd2b3df71f80eeff3c57c5e2362ab1a7b41b565.svg", 12);
            ImageIcon.Source = SuperTransferAssetExtension.LoadFramed(dark ? "5469613016093ca58e8bbe1a83757232db5d4359.svg" : "5e652871442453ca4e81a7a75375814ebe241272.svg", 16);
            FlashIcon.Source = SuperTransferAssetExtension.LoadFramed(dark ? "64d6e85f8903bfc8e9d9dcc2fbf6491bdd426a3c.svg" : "bdde10314d35b2d199edc3cd2ee957395780179a.svg", 13.0909);
        }

        private void SetBrush(string key, string color)
        {
            // ConvertFromString reads #RRGGBB or #AARRGGBB, so "#14FFFFFF" is white at alpha 0x14
            // (20 of 255), about 8% opacity.
            Resources[key] = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
        }

        private void OnLogin(object sender, RoutedEventArgs e)
        {
            (DataContext as SuperTransferSettingsViewModel)?.TrackLoginClick();
            // Tracking is skipped when DataContext is not the expected view model, but the event
            // is raised regardless.
            RaiseEvent(new RoutedEventArgs(LoginRequestedEvent, this));
        }

        private void OnNotice(object sender, RoutedEventArgs e)
        {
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
                // Captured before the await so that, if DataContext is swapped while the shadow is
                // prepared, the stale dialog is not shown.
                var dataContextAtStart = DataContext;
                var sink = (DataContext as SuperTransferSettingsViewModel)?.TrackSink;
                var dialog = new SuperTransferGuideDialog(notice, sink);
                var source = PresentationSource.FromVisual(this);
                // M11 is the device pixels per DIP, e.g. 1.5 at 144 DPI; it falls back to 1.0 when
                // the page has no presentation source yet.
                var scale = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
                await dialog.PrepareShadowAsync(scale);
                // The page may have been hidden or rebound during the await; the dialog is then
                // discarded.
                if (IsVisible && ReferenceEquals(DataContext, dataContextAtStart))
                {
                    ModalOverlayService.ShowWithBackdropResource(dialog, "bg-mask-brush");
                }
            }
            finally
            {
                // Reset in finally so a failure while building or preparing the dialog does not
                // block every later dialog.
                preparingDialog = false;
            }
        }

        private async void OnToggle(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as SuperTransferSettingsViewModel;
            // The clicked element's own DataContext is the device row, while the page's
            // DataContext is the view model.
            if (vm == null || !(sender is FrameworkElement element) || !(element.DataContext is SuperTransferDevice device))
            {
                return;
            }

            // Only switching on is blocked: an enabled device that is unsupported can still be
            // switched off.
            if (!device.IsEnabled && !device.IsSupported)
            {
                // Stopping before starting restarts the three-second countdown, so repeated clicks
                // keep the toast up.
                upgradeToastTimer.Stop();
                UpgradeToast.Visibility = Visibility.Visible;
                upgradeToastTimer.Start();
                return;
            }

            // Both calls read IsEnabled before the await, so the tracked value and the requested
            // state agree.
            vm.TrackDeviceSwitchClick(device, !device.IsEnabled);
            await vm.SetDeviceEnabledAsync(device.DeviceId, !device.IsEnabled);
        }
    }
}
