using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MellaRix.Settings.App.Account
{
    /// <summary>
    /// Downloads and decodes the account avatar. An empty or non-HTTPS url, a failed download or an
    /// undecodable image all give null, so the entry shows no avatar.
    /// </summary>
    internal static class AccountAvatarLoader
    {
        internal static async Task<ImageSource> LoadAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttps)
                return null;
            try
            {
                byte[] data;
                using (var client = new WebClient())
                    data = await client.DownloadDataTaskAsync(uri);
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(data);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
