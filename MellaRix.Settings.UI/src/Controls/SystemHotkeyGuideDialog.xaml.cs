/*
 * Plays a muted, looping guide video from the application folder inside a rounded frame. If the
 * file is absent or playback fails, it shows a hint text instead. The close and go-to-settings
 * buttons call back into the callbacks passed to the constructor. Each load resets the visibility
 * and starts loading the video. When the media opens, it is paused on its first frame, and a 150
 * ms timer later swaps the cover for the player and plays it. A media failure sets a flag that
 * switches the hint to the failure wording. Unloading stops the timer and releases the player, so
 * late media events are ignored.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MellaRix.Settings.UI.Controls
{
    public partial class SystemHotkeyGuideDialog : UserControl
    {
        /// <summary>
        /// Resolved against the application base directory; when no file exists there, the
        /// placeholder is shown instead of the player.
        /// </summary>
        internal const string GuideVideoRelativePath = @"assets\ctrl_switch_guide.mp4";

        private readonly Action _onClose;
        private readonly Action _onGoSettings;
        private readonly DispatcherTimer _videoReadyTimer;
        /// <summary>
        /// Set only by a media failure and cleared on each load; it cancels the pending reveal and
        /// selects the failure wording in ShowPlaceholder.
        /// </summary>
        private bool _videoFailed;

        public SystemHotkeyGuideDialog(Action onClose, Action onGoSettings)
        {
            InitializeComponent();
            _onClose = onClose;
            _onGoSettings = onGoSettings;

            _videoReadyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _videoReadyTimer.Tick += OnVideoReadyTimerTick;

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // The cover is shown again and Source is cleared so a reload starts hidden behind the
            // cover, and any media event still in flight hits the null-Source guard.
            _videoReadyTimer.Stop();
            VideoCoverImage.Visibility = Visibility.Visible;
            VideoPlayer.Close();
            VideoPlayer.Source = null;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Cleared so a failure from an earlier showing does not block the reveal or force the
            // failure wording after the control is loaded again.
            _videoFailed = false;
            _videoReadyTimer.Stop();
            VideoPlayer.Visibility = Visibility.Collapsed;
            VideoCoverImage.Visibility = Visibility.Visible;
            VideoPlaceholder.Visibility = Visibility.Collapsed;
            TryLoadGuideVideo();
        }

        private void TryLoadGuideVideo()
        {
            try
            {
                var fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GuideVideoRelativePath);
                if (!File.Exists(fullPath))
                {
                    ShowPlaceholder();
                    return;
                }

                VideoPlayer.Source = new Uri(fullPath, UriKind.Absolute);
                // The player stays collapsed while the media opens; it only becomes visible on the
                // timer tick.
                VideoPlayer.Play();
            }
            catch (Exception)
            {
                // _videoFailed is still false here, so an exception while building the path or URI
                // shows the demo hint, not the failure text.
                ShowPlaceholder();
            }
        }

        private void OnVideoMediaOpened(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || VideoPlayer.Source == null)
                return;
            // Pausing on the first frame and restarting the timer means several opens produce a
            // single reveal, 150 ms after the last one.
            VideoPlayer.Pause();
            VideoPlayer.Position = TimeSpan.Zero;
            _videoReadyTimer.Stop();
            _videoReadyTimer.Start();
        }

        private void OnVideoReadyTimerTick(object sender, EventArgs e)
        {
            _videoReadyTimer.Stop();
            // The dialog may have been unloaded, or the media may have failed, during the 150 ms
            // wait.
            if (!IsLoaded || _videoFailed)
                return;
            VideoCoverImage.Visibility = Visibility.Collapsed;
            VideoPlaceholder.Visibility = Visibility.Collapsed;
            VideoPlayer.Visibility = Visibility.Visible;
            VideoPlayer.Play();
        }

        private void OnVideoMediaEnded(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded)
                return;
            // Rewinding and playing again at every end makes the muted demo loop.
            VideoPlayer.Position = TimeSpan.Zero;
            VideoPlayer.Play();
        }

        private void OnVideoClipHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A Border's CornerRadius does not clip its children, so the host is clipped to a
            // 10-radius rectangle matching the frame, rebuilt on every resize.
            VideoClipHost.Clip = new System.Windows.Media.RectangleGeometry(
                new System.Windows.Rect(0, 0, e.NewSize.Width, e.NewSize.Height),
                10,
                10);
        }

        private void OnVideoMediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            if (!IsLoaded || VideoPlayer.Source == null)
                return;
            // The flag is set before ShowPlaceholder so that it picks the failure wording.
            _videoFailed = true;
            _videoReadyTimer.Stop();
            VideoPlayer.Source = null;
            ShowPlaceholder();
        }

        private void ShowPlaceholder()
        {
            VideoPlayer.Visibility = Visibility.Collapsed;
            VideoCoverImage.Visibility = Visibility.Collapsed;
            VideoPlaceholder.Visibility = Visibility.Visible;
            VideoHintText.Text = _videoFailed
                ? "视频加载失败（不影响以下操作）"
                : "视频讲解（步骤 1~3 操作演示）";
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            _onClose?.Invoke();
        }

        private void OnGoSettingsClick(object sender, RoutedEventArgs e)
        {
            _onGoSettings?.Invoke();
        }
    }
}
