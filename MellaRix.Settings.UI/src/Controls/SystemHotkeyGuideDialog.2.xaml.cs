/*
 * Shows a guide panel with a looping demo video and falls back to a text placeholder when the
 * video file is missing or fails to load. The two optional callbacks are raised by the close and
 * go-to-settings buttons. Each load resets the visuals and loads the video from the program
 * directory. When the media opens, the player is paused at the start and a short timer later swaps
 * the cover image for the playing video. `_videoFailed` links the failure handler, the timer and
 * the placeholder text. Unloading stops the timer and closes the player.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MellaRix.Settings.UI.Controls;

/// <summary>
/// 系统热键共存引导。
/// </summary>
public partial class SystemHotkeyGuideDialog : UserControl
{
    /// <summary>
    /// Optional callbacks; when null, the matching button does nothing.
    /// </summary>
    private readonly Action? _onClose;
    private readonly Action? _onGoSettings;

    internal const string GuideVideoRelativePath = @"assets\ctrl_switch_guide.mp4";
    /// <summary>
    /// One-shot delay: it is restarted when the media opens and stopped on its first tick, so the
    /// cover image stays until 150 ms after opening.
    /// </summary>
    private readonly DispatcherTimer _videoReadyTimer;
    /// <summary>
    /// Set only by the failure handler and cleared on each load; it blocks the reveal on the timer
    /// tick and selects the failure text in the placeholder.
    /// </summary>
    private bool _videoFailed;

    public SystemHotkeyGuideDialog(Action? onClose, Action? onGoSettings)
    {
        InitializeComponent();
        _onClose = onClose;
        _onGoSettings = onGoSettings;
        _videoReadyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        _videoReadyTimer.Tick += OnVideoReadyTimerTick;

        // 控件可能被重新加载，状态需要重置。
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Restores the cover and clears Source so the next load starts fresh, and so late opened
        // or failed handlers exit early.
        _videoReadyTimer.Stop();
        VideoCoverImage.Visibility = Visibility.Visible;
        VideoPlayer.Close();
        VideoPlayer.Source = null;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _videoFailed = false;
        _videoReadyTimer.Stop();
        VideoPlayer.Visibility = Visibility.Collapsed;
        VideoCoverImage.Visibility = Visibility.Visible;
        VideoPlaceholder.Visibility = Visibility.Collapsed;
        TryLoadGuideVideo();
    }

    /// <summary>
    /// 从程序目录加载引导视频；文件缺失或加载出错时显示占位提示。
    /// </summary>
    private void TryLoadGuideVideo()
    {
        try
        {
            // Resolved against the base directory, giving "<base>\assets\ctrl_switch_guide.mp4".
            var abs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GuideVideoRelativePath);
            if (!File.Exists(abs))
            {
                ShowPlaceholder();
                return;
            }

            VideoPlayer.Source = new Uri(abs, UriKind.Absolute);
            VideoPlayer.Play();
        }
        catch (Exception)
        {
            ShowPlaceholder();
        }
    }

    private void OnVideoMediaOpened(object sender, RoutedEventArgs e)
    {
        // Ignores notifications after unload or after Source was cleared.
        if (!IsLoaded || VideoPlayer.Source == null)
        {
            return;
        }

        // Rewinding to the first frame means visible playback starts from the beginning. Stop
        // before Start restarts the full 150 ms if the media opens again.
        VideoPlayer.Pause();
        VideoPlayer.Position = TimeSpan.Zero;
        _videoReadyTimer.Stop();
        _videoReadyTimer.Start();
    }

    private void OnVideoReadyTimerTick(object? sender, EventArgs e)
    {
        _videoReadyTimer.Stop();
        // A failure during the delay leaves the placeholder showing.
        if (!IsLoaded || _videoFailed)
        {
            return;
        }

        VideoCoverImage.Visibility = Visibility.Collapsed;
        VideoPlaceholder.Visibility = Visibility.Collapsed;
        VideoPlayer.Visibility = Visibility.Visible;
        VideoPlayer.Play();
    }

    private void OnVideoMediaEnded(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        // Rewinds and replays, so the video loops for as long as the control is loaded.
        VideoPlayer.Position = TimeSpan.Zero;
        VideoPlayer.Play();
    }

    private void OnVideoClipHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Rebuilds the 10-unit rounded clip at each new size so the video corners stay rounded.
        VideoClipHost.Clip = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 10, 10);
    }

    private void OnVideoMediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        if (!IsLoaded || VideoPlayer.Source == null)
        {
            return;
        }

        // Set before ShowPlaceholder so the hint shows the failure message rather than the default
        // caption.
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
