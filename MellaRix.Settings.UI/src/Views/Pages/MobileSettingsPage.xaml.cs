/*
 * Shows a mobile-app poster that follows the light or dark theme and opens a QR-code download
 * dialog for Android, iOS or Harmony. The theme subscription lasts from Loaded to Unloaded, and
 * every theme change reloads the poster. Each download click logs a platform key on the
 * SettingsShellViewModel, if that is the DataContext, and then shows the dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using MellaRix.Settings.UI.Controls;
using MellaRix.Settings.UI.Themes;
using MellaRix.Settings.ViewModels.Shell;

namespace MellaRix.Settings.UI.Views.Pages;

public partial class MobileSettingsPage : UserControl
{
    public MobileSettingsPage()
    {
        InitializeComponent();
        Loaded += OnPageLoaded;
        Unloaded += OnPageUnloaded;
    }

    private void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        // Removing the handler before adding it keeps a single subscription when the page is
        // loaded again without having been unloaded in between.
        ThemeManager.ThemeChanged -= OnThemeChanged;
        ThemeManager.ThemeChanged += OnThemeChanged;
        RefreshPoster();
    }

    private void OnPageUnloaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing stops theme changes from reloading the poster of a page that is no longer
        // shown.
        ThemeManager.ThemeChanged -= OnThemeChanged;
    }

    private void OnThemeChanged(object sender, EventArgs e)
    {
        RefreshPoster();
    }

    private void RefreshPoster()
    {
        if (PosterImage is null)
            return;

        // Prefer the themed asset (mobile_sketch_map_{light,dark}); fall back to light.
        var poster = TryLoadPng(ThemeManager.IsDark ? "mobile_sketch_map_dark" : "mobile_sketch_map_light")
             ?? TryLoadPng("mobile_sketch_map_light");
        // If neither asset loads, Source becomes null and the previous poster is cleared.
        PosterImage.Source = poster;
    }

    /// <summary>
    /// Loads a PNG embedded in this assembly by name, and returns null on any failure or when the
    /// resource stream is missing.
    /// </summary>
    private static BitmapImage TryLoadPng(string name)
    {
        try
        {
            StreamResourceInfo info = Application.GetResourceStream(
                new Uri(string.Format("/MellaRix.Settings.UI;component/Assets/{0}.png", name), UriKind.Relative));
            if (info is null || info.Stream is null)
                return null;

            using (info.Stream)
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole image inside EndInit, so the stream can be closed when
                // the using block ends.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = info.Stream;
                bitmap.EndInit();
                // Freezing makes the bitmap read-only so that it can be shared across threads.
                bitmap.Freeze();
                return bitmap;
            }
        }
        catch
        {
            return null;
        }
    }

    private void OnAndroidDownloadClick(object sender, RoutedEventArgs e)
    {
        (DataContext as SettingsShellViewModel)?.TrackMobileDownload("android_download");
        // The dialog is still shown when tracking is skipped because DataContext is not a
        // SettingsShellViewModel.
        ShowQrDialog(QrCodeDownloadDialog.Platform.Android);
    }

    private void OnIosDownloadClick(object sender, RoutedEventArgs e)
    {
        (DataContext as SettingsShellViewModel)?.TrackMobileDownload("ios_download");
        ShowQrDialog(QrCodeDownloadDialog.Platform.Ios);
    }

    private static void ShowQrDialog(QrCodeDownloadDialog.Platform platform)
    {
        ModalOverlayService.Show(new QrCodeDownloadDialog(platform, onClose: ModalOverlayService.Hide));
    }

    private void OnHarmonyDownloadClick(object sender, RoutedEventArgs e)
    {
        (DataContext as SettingsShellViewModel)?.TrackMobileDownload("harmony_download");
        ShowQrDialog(QrCodeDownloadDialog.Platform.Harmony);
    }
}
