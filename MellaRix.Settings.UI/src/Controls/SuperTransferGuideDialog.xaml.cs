using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MellaRix.Settings.UI.Themes;
using MellaRix.Settings.ViewModels.Track;

namespace MellaRix.Settings.UI.Controls
{
    /// <summary>
    /// Login help for super transfer, with a phone and a PC tab; the notice icon opens it with an
    /// extra notice line. Each tab reports its guide show once it is chosen, and the close button
    /// reports its click. The caller gives no close callback, so the dialog hides the overlay
    /// itself.
    /// </summary>
    public partial class SuperTransferGuideDialog : UserControl
    {
        private readonly Action<string, string> _trackSink;

        public SuperTransferGuideDialog(bool notice, Action<string, string> trackSink)
        {
            InitializeComponent();
            _trackSink = trackSink;
            NoticeText.Visibility = notice ? Visibility.Visible : Visibility.Collapsed;
            // Checking the first tab once loaded reports its show only when the dialog is really
            // on screen.
            Loaded += (s, e) =>
            {
                if (PhoneTab.IsChecked != true && PcTab.IsChecked != true) PhoneTab.IsChecked = true;
            };
        }

        private string GuideType => PcTab.IsChecked == true
            ? CrossCopyGuideTracker.GuideTypeLoginHelpPc
            : CrossCopyGuideTracker.GuideTypeLoginHelpPhone;

        public Task PrepareShadowAsync(double scale) => Shadow.PrepareAsync(scale, ThemeManager.IsDark);

        private void OnTabChecked(object sender, RoutedEventArgs e)
        {
            PhoneGuide.Visibility = PhoneTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PcGuide.Visibility = PcTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            CrossCopyGuideTracker.ReportShow(_trackSink, GuideType);
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            CrossCopyGuideTracker.ReportClick(_trackSink, GuideType, "close");
            ModalOverlayService.Hide();
        }
    }
}
