/*
 * Builds a QR code for a fixed feedback address once, in the constructor, and shows it in the
 * dialog. Closing is handed entirely to the caller's callback, so hiding or removing the control
 * is up to whoever supplied it.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using QRCoder;

namespace MellaRix.Settings.UI.Controls
{
    /// <summary>
    /// 意见反馈二维码弹窗：扫码打开反馈页。
    /// </summary>
    public partial class FeedbackQrCodeDialog : UserControl
    {
        private const string FeedbackUrl = "https://feedback.example/ime?source=win_client";

        private readonly Action _onClose;

        public FeedbackQrCodeDialog(Action onClose)
        {
            InitializeComponent();
            _onClose = onClose;
            // QrImage comes from the XAML, so this assignment has to follow InitializeComponent.
            QrImage.Source = CreateQrCode(FeedbackUrl);
        }

        /// <summary>
        /// Same rendering as the download dialog: 20 pixels per module, no quiet zone, decoded at
        /// once so the stream can be closed.
        /// </summary>
        private static BitmapImage CreateQrCode(string content)
        {
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M))
            using (var stream = new MemoryStream(new PngByteQRCode(data).GetGraphic(20, false)))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                // Freezing makes the bitmap read-only, which lets it be used from threads other
                // than the one that created it.
                bitmap.Freeze();
                return bitmap;
            }
        }

        /// <summary>
        /// When the constructor was given a null callback, the close button does nothing.
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e) => _onClose?.Invoke();
    }
}
