/*
 * Shows a QR code for downloading the mobile app on the chosen platform. For iOS a fixed link is
 * encoded at once. For Android and Harmony, a blocking web request runs on a worker thread, the
 * first "url" string is taken from its reply, and that string is encoded. Every load first calls
 * CancelDownload, which bumps _loadGeneration and aborts the pending request, so a reply arriving
 * after a retry, close or unload is dropped. Three state methods switch between the loading,
 * success and failure panels and start or stop the spinner.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using QRCoder;

namespace MellaRix.Settings.UI.Controls
{
    /// <summary>
    /// 移动端下载二维码弹窗面板。
    /// Android / HarmonyOS 的下载链接通过接口动态获取后生成二维码；
    /// iOS 直接使用静态链接生成二维码。
    /// </summary>
    public partial class QrCodeDownloadDialog : UserControl
    {
        /// <summary>
        /// Picks the title text and decides whether the link is static (Ios) or fetched from the
        /// matching endpoint (Android, Harmony).
        /// </summary>
        public enum Platform
        {
            Android,
            Ios,
            Harmony
        }

        // 动态链接获取接口
        private const string AndroidDownloadApi = "https://download.example/api/v1/app/download_url?platform=android";
        private const string HarmonyDownloadApi = "https://download.example/api/v1/app/download_url?platform=harmony";

        // iOS 静态跳转链接
        private const string IosStaticUrl = "https://mobile.example/h5?source=win_client";

        private readonly Platform _platform;
        private readonly Action _onClose;
        /// <summary>
        /// Built once per control and begun as controllable against this control, so the state
        /// methods and Unloaded can stop it.
        /// </summary>
        private readonly System.Windows.Media.Animation.Storyboard _spinnerStoryboard;
        /// <summary>
        /// The in-flight request, kept so CancelDownload can abort it; it is cleared only by the
        /// attempt whose generation is still current.
        /// </summary>
        private HttpWebRequest _downloadRequest;
        /// <summary>
        /// Bumped on every cancel; an async load captures it at the start and discards its result
        /// if the value has changed since.
        /// </summary>
        private int _loadGeneration;

        public QrCodeDownloadDialog(Platform platform, Action onClose)
        {
            InitializeComponent();
            _platform = platform;
            _onClose = onClose;

            // Any value other than Harmony or Android gets the iOS title.
            TitleText.Text = platform == Platform.Harmony ? "HarmonyOS NEXT 下载" :
                             platform == Platform.Android ? "Android 下载" : "iOS 下载";
            FooterText.Text = "扫描二维码即可下载";

            _spinnerStoryboard = BuildSpinnerStoryboard();

            // Loading starts only once the control is in the visual tree and runs again each time
            // it is reloaded; Unloaded aborts the request and stops the spinner so no reply
            // updates a detached view.
            Loaded += (s, e) => LoadQrCode();
            Unloaded += (s, e) =>
            {
                CancelDownload();
                _spinnerStoryboard.Stop(this);
            };
        }

        /// <summary>
        /// One full turn of the element named SpinnerRotate every 0.9 seconds, repeated forever;
        /// that name is resolved against the control passed to Begin.
        /// </summary>
        private static System.Windows.Media.Animation.Storyboard BuildSpinnerStoryboard()
        {
            var anim = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = new Duration(TimeSpan.FromSeconds(0.9)),
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            };
            System.Windows.Media.Animation.Storyboard.SetTargetName(anim, "SpinnerRotate");
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(
                anim, new System.Windows.PropertyPath("Angle"));

            var sb = new System.Windows.Media.Animation.Storyboard();
            sb.Children.Add(anim);
            return sb;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            // Cancelling before the callback keeps a late reply from updating a closed dialog.
            CancelDownload();
            _onClose?.Invoke();
        }

        private void CancelDownload()
        {
            // Bumping the generation first means even a request that has finished but not yet
            // resumed on the UI thread is ignored.
            _loadGeneration++;
            _downloadRequest?.Abort();
            _downloadRequest = null;
        }

        private void OnRetryClick(object sender, RoutedEventArgs e)
        {
            LoadQrCode();
        }

        /// <summary>
        /// Shared by Loaded and the retry button: any earlier attempt is cancelled before the
        /// spinner appears.
        /// </summary>
        private void LoadQrCode()
        {
            CancelDownload();
            SetLoadingState();

            if (_platform == Platform.Ios)
            {
                GenerateQrCode(IosStaticUrl);
            }
            else
            {
                LoadDownloadQrCodeAsync();
            }
        }

        /// <summary>
        /// The code after await resumes on the UI thread, so its panel updates need no dispatching;
        /// any error from the request or its parsing is caught and shown as the failure panel.
        /// </summary>
        private async void LoadDownloadQrCodeAsync()
        {
            int generation = _loadGeneration;
            string downloadUrl;

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(
                    _platform == Platform.Harmony ? HarmonyDownloadApi : AndroidDownloadApi);
                request.Method = "GET";
                // Both limits are 15000 ms, that is 15 seconds.
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;
                request.UserAgent = "MellaRixSettings";
                _downloadRequest = request;

                // GetResponse blocks, so it runs off the UI thread; an Abort from CancelDownload
                // makes it throw, which lands in the catch below.
                downloadUrl = await System.Threading.Tasks.Task.Run(() => ResolveDownloadUrl(request));
            }
            catch (Exception)
            {
                // A stale or unloaded attempt exits without touching _downloadRequest, which may
                // already belong to a newer attempt.
                if (generation != _loadGeneration || !IsLoaded)
                {
                    return;
                }

                _downloadRequest = null;
                SetFailureState();
                return;
            }

            if (generation != _loadGeneration || !IsLoaded)
            {
                return;
            }

            _downloadRequest = null;

            // A non-OK status or a reply without a usable url gives null or empty here.
            if (string.IsNullOrEmpty(downloadUrl))
            {
                SetFailureState();
                return;
            }

            GenerateQrCode(downloadUrl);
        }

        private static string ResolveDownloadUrl(HttpWebRequest request)
        {
            // Adds TLS 1.2 to the process-wide protocol set without removing protocols already
            // enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                using (var responseStream = response.GetResponseStream())
                {
                    using (var reader = new StreamReader(responseStream))
                    {
                        return response.StatusCode == HttpStatusCode.OK ? ExtractDataUrl(reader.ReadToEnd()) : null;
                    }
                }
            }
        }

        /// <summary>
        /// Scans the text instead of parsing JSON: it finds the first "url" key and the colon after
        /// it, returns whatever lies between the next two quotes, and turns each \/ into /. For
        /// {"data":{"url":"a\/b.apk"}} it returns a/b.apk; if any marker is missing it returns
        /// null.
        /// </summary>
        private static string ExtractDataUrl(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            int urlIndex = json.IndexOf("\"url\"", StringComparison.Ordinal);
            if (urlIndex < 0) return null;

            int colonIndex = json.IndexOf(':', urlIndex + "\"url\"".Length);
            if (colonIndex < 0) return null;

            int firstQuote = json.IndexOf('"', colonIndex + 1);
            if (firstQuote < 0) return null;

            int secondQuote = json.IndexOf('"', firstQuote + 1);
            if (secondQuote < 0) return null;

            return json.Substring(firstQuote + 1, secondQuote - firstQuote - 1).Replace("\\/", "/");
        }

        private void GenerateQrCode(string content)
        {
            try
            {
                using (var qrGenerator = new QRCodeGenerator())
                {
                    // Medium error correction; any exception while encoding or decoding the image
                    // shows the failure panel.
                    using (var qrCodeData = qrGenerator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M))
                    {
                        var qrCode = new PngByteQRCode(qrCodeData);
                        // 20 pixels per module, returned as PNG bytes.
                        byte[] qrCodeBytes = qrCode.GetGraphic(20, false);

                        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                        using (var memStream = new MemoryStream(qrCodeBytes))
                        {
                            bitmap.BeginInit();
                            // OnLoad decodes the whole image inside EndInit, so the stream can be
                            // disposed when the using block ends.
                            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            bitmap.StreamSource = memStream;
                            bitmap.EndInit();
                        }
                        // Freezing makes the bitmap immutable, which lets it be shared across
                        // threads.
                        bitmap.Freeze();

                        QrImage.Source = bitmap;
                        SetSuccessState();
                    }
                }
            }
            catch (Exception)
            {
                SetFailureState();
            }
        }

        private void SetLoadingState()
        {
            LoadingPanel.Visibility = Visibility.Visible;
            FailurePanel.Visibility = Visibility.Collapsed;
            QrImage.Visibility = Visibility.Collapsed;
            // isControllable is required for the later Stop(this) calls to halt this storyboard.
            _spinnerStoryboard.Begin(this, isControllable: true);
        }

        private void SetSuccessState()
        {
            _spinnerStoryboard.Stop(this);
            LoadingPanel.Visibility = Visibility.Collapsed;
            FailurePanel.Visibility = Visibility.Collapsed;
            QrImage.Visibility = Visibility.Visible;
        }

        private void SetFailureState()
        {
            _spinnerStoryboard.Stop(this);
            LoadingPanel.Visibility = Visibility.Collapsed;
            QrImage.Visibility = Visibility.Collapsed;
            FailurePanel.Visibility = Visibility.Visible;
        }
    }
}
