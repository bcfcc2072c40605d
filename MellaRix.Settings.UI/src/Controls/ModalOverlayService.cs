using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MellaRix.Settings.UI.Controls
{
    /// <summary>
    /// Shows one dialog at a time in the overlay host the shell registers. The dialog itself is
    /// the host's content, so the shell can tell which dialog is open.
    /// </summary>
    public static class ModalOverlayService
    {
        private static Grid host;
        private static ContentPresenter content;
        private static Brush defaultBackdrop;

        public static void Register(Grid overlayHost, ContentPresenter overlayContent)
        {
            host = overlayHost;
            content = overlayContent;
            defaultBackdrop = overlayHost.Background;
        }

        public static void Show(object dialog)
        {
            if (host == null) return;
            host.Background = defaultBackdrop;
            Open(dialog);
        }

        /// <summary>
        /// Same as Show, with the backdrop taken from the theme resource under resourceKey.
        /// </summary>
        public static void ShowWithBackdropResource(object dialog, string resourceKey)
        {
            if (host == null) return;
            host.SetResourceReference(Panel.BackgroundProperty, resourceKey);
            Open(dialog);
        }

        public static void Hide()
        {
            if (host == null) return;
            host.Visibility = Visibility.Collapsed;
            content.Content = null;
        }

        private static void Open(object dialog)
        {
            content.Content = dialog;
            host.Visibility = Visibility.Visible;
        }
    }
}
