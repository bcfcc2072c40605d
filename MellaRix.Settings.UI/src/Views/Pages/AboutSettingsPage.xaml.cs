/*
 * Code-behind for an About page. The version string comes from a version.dat file beside the entry
 * assembly, or else from that assembly's file version info, or else from its assembly version.
 * Five quick clicks on the logo show the device ID and version, copy them to the clipboard and
 * fade in a toast, which a two-second timer fades out again. Other handlers pass wheel scrolling
 * from a changelog that cannot scroll to the page, and they record and open the feedback dialog
 * and the legal pages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MellaRix.Settings.UI.Controls;
using MellaRix.Settings.UI.Interop;
using MellaRix.Settings.ViewModels.Shell;
namespace MellaRix.Settings.UI.Views.Pages;

public partial class AboutSettingsPage
{
    /// <summary>
    /// This is read once, when the type is first used, so later changes to the system double-click
    /// time are not picked up.
    /// </summary>
    private static readonly TimeSpan LogoTapResetInterval = TimeSpan.FromMilliseconds(GetDoubleClickTime());
    private readonly DispatcherTimer toastTimer;
    /// <summary>
    /// Starting at MinValue makes the first click always look stale, so counting begins from zero.
    /// </summary>
    private DateTime lastLogoTapAt = DateTime.MinValue;
    private int logoTapCount;

    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();

    public AboutSettingsPage()
    {
        this.InitializeComponent();
        // The timer stops itself on its first tick, so each ShowToast leads to exactly one hide.
        this.toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        this.toastTimer.Tick += (s, e) =>
        {
            this.toastTimer.Stop();
            this.HideToast();
        };
    }

    public string AppVersionText
    {
        get
        {
            try
            {
                // An empty directory or a read error falls through to the file version lookup
                // below.
                var assemblyDir = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
                if (!string.IsNullOrEmpty(assemblyDir))
                {
                    var versionDatPath = Path.Combine(assemblyDir, "version.dat");
                    if (File.Exists(versionDatPath))
                    {
                        return File.ReadAllText(versionDatPath).Trim();
                    }
                }
            }
            catch { }

            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var location = assembly.Location;
            if (!string.IsNullOrEmpty(location))
            {
                var info = FileVersionInfo.GetVersionInfo(location);
                if (!string.IsNullOrEmpty(info.ProductVersion))
                {
                    return NormalizeVersion(info.ProductVersion);
                }
                if (!string.IsNullOrEmpty(info.FileVersion))
                {
                    return NormalizeVersion(info.FileVersion);
                }
            }

            return assembly.GetName().Version?.ToString() ?? "0.0.0";
        }
    }

    private static string NormalizeVersion(string version)
    {
        // Drops build metadata after a plus sign; for example, 1.2.3+abc123 becomes 1.2.3.
        var plusIndex = version.IndexOf('+');
        return plusIndex >= 0 ? version.Substring(0, plusIndex) : version;
    }

    private void OnLogoMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        var now = DateTime.UtcNow;
        // The gap is measured from the previous click, not the first one. With a 500 ms interval,
        // clicks at 0, 300, 600, 900 and 1200 ms reach a count of five.
        if (now - this.lastLogoTapAt > LogoTapResetInterval)
        {
            this.logoTapCount = 0;
        }

        this.lastLogoTapAt = now;
        this.logoTapCount++;
        if (this.logoTapCount < 5)
        {
            return;
        }

        // The count is reset so that another five clicks are needed to show the info again.
        this.logoTapCount = 0;
        var deviceId = SettingsNativeDeviceInfo.GetDeviceId();
        if (string.IsNullOrEmpty(deviceId))
        {
            deviceId = "Unavailable";
        }

        var info = "Device ID: " + deviceId + "\r\nVersion: " + this.AppVersionText;
        this.DeviceInfoTextBlock.Text = info;
        this.DeviceInfoTextBlock.Visibility = Visibility.Visible;
        // A clipboard failure is ignored. The text block still shows the info, but no toast
        // appears.
        try
        {
            Clipboard.SetText(info);
            this.ShowToast();
        }
        catch
        {
        }
    }

    private void OnChangeLogPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var innerScrollViewer = sender as System.Windows.Controls.ScrollViewer;
        // An inner viewer that can scroll keeps the wheel event. One with nothing to scroll hands
        // it to the page, so scrolling does not stall under the pointer.
        if (innerScrollViewer == null || innerScrollViewer.ScrollableHeight > 0)
        {
            return;
        }

        e.Handled = true;
        this.PageScrollViewer.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = Mouse.MouseWheelEvent,
            Source = this.PageScrollViewer
        });
    }

    private void ShowToast()
    {
        // Stopping first restarts the two-second countdown when the toast is shown again before it
        // hides.
        this.toastTimer.Stop();
        this.InfoCopiedToast.Visibility = Visibility.Visible;
        this.InfoCopiedToast.BeginAnimation(OpacityProperty, new DoubleAnimation { To = 1, Duration = TimeSpan.FromMilliseconds(150) });
        this.toastTimer.Start();
    }

    private void HideToast()
    {
        var animation = new DoubleAnimation { To = 0, Duration = TimeSpan.FromMilliseconds(150) };
        // The toast is collapsed only after the fade-out ends, so it fades instead of vanishing.
        animation.Completed += (s, e) => this.InfoCopiedToast.Visibility = Visibility.Collapsed;
        this.InfoCopiedToast.BeginAnimation(OpacityProperty, animation);
    }

    private void OnFeedbackClick(object sender, MouseButtonEventArgs e)
    {
        (this.DataContext as SettingsShellViewModel)?.TrackAboutItem("feedback");
        // The dialog gets the overlay's Hide as its close callback.
        var dialog = new FeedbackQrCodeDialog(ModalOverlayService.Hide);
        ModalOverlayService.Show(dialog);
    }

    private void OnUserAgreementClick(object sender, MouseButtonEventArgs e)
    {
        (this.DataContext as SettingsShellViewModel)?.TrackAboutItem("user_agreement");
        OpenUrl("https://legal.example/ime/user_agreement.html");
    }

    private void OnPrivacyPolicyClick(object sender, MouseButtonEventArgs e)
    {
        (this.DataContext as SettingsShellViewModel)?.TrackAboutItem("privacy_policy");
        OpenUrl("https://legal.example/ime/privacy_policy.html");
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // The using block disposes the returned Process handle at once, and errors from
            // starting the browser are ignored.
            using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { }
        }
        catch
        {
        }
    }
}
