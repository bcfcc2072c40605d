/*
 * Shows three guide tabs, each with a title, a subtitle and a muted video chosen by the current
 * theme, shown over a PNG poster of its first frame. Every trigger (load, theme change, scroll,
 * window state, activation, size-move) ends in UpdatePlaybackSuspension, which decides whether to
 * release, create, pause or play the single MediaElement. StartLoad builds that element only when
 * playback is allowed and the tab has not failed, and ReleaseMedia tears it down and shows the
 * poster again. Advance steps through the tabs skipping failed ones. While the pointer is over the
 * indicator dots, an automatic advance is held in _advancePending until the pointer leaves the
 * panel.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using MellaRix.Settings.UI.Themes;

namespace MellaRix.Settings.UI.Controls
{
    /// <summary>
    /// 语音输入引导轮播，内部维持固定的创建-使用-销毁时序。
    ///
    /// 顺序约束：
    ///   1. 视图切到可播放状态时才创建 WPF MediaElement；
    ///   2. 创建后先绑定 MediaOpened/MediaFailed，再设置 Source，之后 Play；
    ///   3. MediaOpened 只表示媒体头已加载，仍要等 150ms 后才隐藏静态帧；
    ///   4. 失败、切换 Tab、Unload 时先解绑事件，再清 Source 并移除元素。
    /// 失败标记 + 当前自动播放循环会跳过失败项；若所有媒体都失败，只保留静态
    /// 海报，绝不再次调用 MediaElement.Play。</summary>
    public partial class VoiceGuideCarousel : UserControl
    {
        /// <summary>
        /// Plain data for one tab. VideoFile and DarkVideoFile are relative to the application base
        /// directory, and their file names also name the poster resources.
        /// </summary>
        private sealed class GuideTab
        {
            public string Title;
            public string Subtitle;
            public string VideoFile;
            public string DarkVideoFile;
            public bool HasDialectLink;
        }

        /// <summary>
        /// Exactly three entries, matching the three dots and the length of _failed; Advance
        /// indexes _failed with Tabs indices, so the three must stay equal in size.
        /// </summary>
        private static readonly GuideTab[] Tabs = new[]
        {
            new GuideTab
            {
                Title = "语音输入实时上屏",
                Subtitle = "语音转文字，实时看得见",
                VideoFile = @"assets\voice_guide_realtime.mp4",
                DarkVideoFile = @"assets\voice_guide_realtime_dark.mp4"
            },
            new GuideTab
            {
                Title = "全场景语音精准识别",
                Subtitle = "支持中文、英语、30种方言",
                VideoFile = @"assets\voice_guide_dialect.mp4",
                DarkVideoFile = @"assets\voice_guide_dialect_dark.mp4",
                HasDialectLink = true
            },
            new GuideTab
            {
                Title = "语音输入智能纠错",
                Subtitle = "个性化词语，改一次就能对",
                VideoFile = @"assets\voice_guide_correction.mp4",
                DarkVideoFile = @"assets\voice_guide_correction_dark.mp4"
            }
        };

        /// <summary>
        /// 带方言链接的副标题被点击。
        /// </summary>
        public event EventHandler DialectLinkRequested;

        private MediaElement _video;
        private Border[] _dots;
        /// <summary>
        /// One flag per tab, set when its file is missing, loading throws, MediaFailed fires or the
        /// 8-second load timeout elapses. The flags are cleared on unload and on theme change.
        /// </summary>
        private readonly bool[] _failed = new bool[3];
        private DispatcherTimer _readyTimer;
        /// <summary>
        /// Fails the current tab if MediaOpened has not arrived within 8 seconds of the source
        /// being set.
        /// </summary>
        private DispatcherTimer _loadTimer;
        /// <summary>
        /// An idle-priority release queued by ReleaseAfterRender; a non-null value means one is
        /// already pending.
        /// </summary>
        private DispatcherOperation _releaseOperation;
        /// <summary>
        /// Becomes true only after the 150 ms delay that follows MediaOpened. Until then
        /// UpdatePlaybackSuspension does not play or pause, and a release does not save the
        /// position.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Applied on the next MediaOpened. Only a release with preservePosition keeps it; every
        /// other release resets it to zero.
        /// </summary>
        private TimeSpan _resumePosition;
        private int _current;
        private bool _hoveringIndicator;
        /// <summary>
        /// Set when a video ends while the pointer is over the indicator; the next panel MouseLeave
        /// runs the deferred Advance.
        /// </summary>
        private bool _advancePending;
        private bool _suspended;
        /// <summary>
        /// True between Loaded and Unloaded. SwitchTo and UpdatePlaybackSuspension do nothing while
        /// it is false.
        /// </summary>
        private bool _started;
        /// <summary>
        /// True between WM_ENTERSIZEMOVE and WM_EXITSIZEMOVE, while the window is being moved or
        /// resized; playback is paused during that time.
        /// </summary>
        private bool _windowDragging;
        private ScrollViewer _scrollViewer;
        private Window _window;
        private HwndSource _windowSource;
        private const int WM_ENTERSIZEMOVE = 0x0231;
        private const int WM_EXITSIZEMOVE = 0x0232;

        /// <summary>
        /// ApplyTab(0) here makes the first title, dots and poster show before Loaded. No media is
        /// created until Loaded sets _started.
        /// </summary>
        public VoiceGuideCarousel()
        {
            InitializeComponent();
            _dots = new[] { Dot0, Dot1, Dot2 };
            ApplyTab(0);
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps a single subscription if Loaded fires more than once.
            // The Unloaded handler removes it again so the static event does not keep the control
            // alive.
            ThemeManager.ThemeChanged -= OnThemeChanged;
            ThemeManager.ThemeChanged += OnThemeChanged;
            AttachLifetimeHooks();
            // Only the first Loaded after construction or after an Unloaded resets to tab 0; a
            // repeated Loaded keeps the current tab.
            if (!_started)
            {
                _started = true;
                ApplyTab(0);
            }
            UpdatePlaybackSuspension();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            ThemeManager.ThemeChanged -= OnThemeChanged;
            DetachLifetimeHooks();
            // With preservePosition false, returning to the page restarts the video from zero.
            ReleaseMedia(preservePosition: false);
            _started = false;
            _hoveringIndicator = false;
            _advancePending = false;
            _suspended = false;
            Array.Clear(_failed, 0, _failed.Length);   // 下次进入给媒体一次重试机会
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            // The running video belongs to the old theme, so it is dropped and restarted from
            // zero. The failure flags are cleared because the other theme uses different files.
            ReleaseMedia(preservePosition: false);
            Array.Clear(_failed, 0, _failed.Length);
            _advancePending = false;
            ApplyPoster();
            UpdatePlaybackSuspension();
        }

        private void AttachLifetimeHooks()
        {
            // Detaching first makes this safe to repeat, so a second Loaded does not double the
            // handlers.
            DetachLifetimeHooks();

            var scroll = FindAncestor<ScrollViewer>(this);
            if (scroll != null)
            {
                _scrollViewer = scroll;
                scroll.ScrollChanged += OnScrollChanged;
            }

            var window = Window.GetWindow(this);
            if (window != null)
            {
                _window = window;
                window.StateChanged += OnWindowStateChanged;
                window.Activated += OnWindowActivationChanged;
                window.Deactivated += OnWindowActivationChanged;
                // Until the window has a handle, no size-move hook is installed, and dragging
                // cannot suspend playback.
                IntPtr handle = new WindowInteropHelper(window).Handle;
                if (handle != IntPtr.Zero)
                {
                    _windowSource = HwndSource.FromHwnd(handle);
                    _windowSource?.AddHook(OnWindowWndProc);
                }
            }
        }

        private void DetachLifetimeHooks()
        {
            if (_scrollViewer != null)
            {
                _scrollViewer.ScrollChanged -= OnScrollChanged;
                _scrollViewer = null;
            }
            if (_window != null)
            {
                _window.StateChanged -= OnWindowStateChanged;
                _window.Activated -= OnWindowActivationChanged;
                _window.Deactivated -= OnWindowActivationChanged;
                _window = null;
            }
            if (_windowSource != null)
            {
                _windowSource.RemoveHook(OnWindowWndProc);
                _windowSource = null;
            }
            _windowDragging = false;
        }

        private IntPtr OnWindowWndProc(
            IntPtr hwnd,
            int msg,
            IntPtr wParam,
            IntPtr lParam,
            ref bool handled)
        {
            if (msg == WM_ENTERSIZEMOVE && !_windowDragging)
            {
                _windowDragging = true;
                UpdatePlaybackSuspension();
            }
            else if (msg == WM_EXITSIZEMOVE && _windowDragging)
            {
                _windowDragging = false;
                UpdatePlaybackSuspension();
            }
            // handled is left unchanged, so the window still processes every message normally.
            return IntPtr.Zero;
        }

        private void OnWindowActivationChanged(object sender, EventArgs e)
        {
            UpdatePlaybackSuspension();
        }

        private static T FindAncestor<T>(DependencyObject node) where T : DependencyObject
        {
            for (DependencyObject parent = VisualTreeHelper.GetParent(node);
                 parent != null;
                 parent = VisualTreeHelper.GetParent(parent))
            {
                // Walks visual parents only and returns the nearest match; the starting node
                // itself is not tested.
                if (parent is T typed) return typed;
            }
            return null;
        }

        private void ApplyTab(int index)
        {
            // Only updates the text, the dots and the poster. It neither releases nor starts
            // media, so SwitchTo releases before calling it.
            _current = index;
            var t = Tabs[index];
            TitleText.Text = t.Title;
            SubtitleText.Text = t.Subtitle;
            SubtitleArrow.Visibility = t.HasDialectLink
                ? Visibility.Visible
                : Visibility.Collapsed;
            SubtitleButton.Cursor = t.HasDialectLink
                ? Cursors.Hand
                : Cursors.Arrow;
            SubtitleButton.Focusable = t.HasDialectLink;
            for (int i = 0; i < _dots.Length; i++)
            {
                // SetResourceReference keeps the dot colours following theme switches without
                // reapplying.
                _dots[i].SetResourceReference(Border.BackgroundProperty,
                    i == index ? "SettingsVoiceGuideDotActiveBrush" : "SettingsVoiceGuideDotInactiveBrush");
            }
            ApplyPoster();
        }

        private void ApplyPoster()
        {
            var t = Tabs[_current];
            // The poster is named after the theme's video: 'assets\voice_guide_realtime_dark.mp4'
            // becomes 'voice_guide_realtime_dark', which loads
            // Assets/voice_guide_realtime_dark_poster.png.
            string imageName = System.IO.Path.GetFileNameWithoutExtension(
                (ThemeManager.IsDark ? t.DarkVideoFile : t.VideoFile).Replace('\\', '/'));
            const string prefix = "/MellaRix.Settings.UI;component/Assets/";
            const string suffix = ".png";
            var firstFrame = Application.GetResourceStream(
                new Uri(prefix + imageName + "_poster" + suffix, UriKind.Relative));
            using (firstFrame.Stream)
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                // right after and the frozen bitmap kept.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = firstFrame.Stream;
                image.EndInit();
                image.Freeze();
                VideoPoster.Source = image;
            }
            VideoPoster.Visibility = Visibility.Visible;
        }

        private void SwitchTo(int index)
        {
            // Selecting the tab that is already current does not restart it, and before Loaded
            // there is nothing to switch.
            if (index == _current || !_started) return;
            _advancePending = false;
            ReleaseMedia(preservePosition: false);
            ApplyTab(index);
            ShowCurrentAtStart();
        }

        /// <summary>
        /// 媒体播放完成（或加载失败）后自动跳到下一张，顺序 0->1->2->0；失败视频
        /// 会被跳过。若全部失败，只保留海报。
        /// </summary>
        private void Advance()
        {
            // Tries the following tabs in wrapping order and goes to the first one not yet failed.
            // For example, from tab 2 it checks 0 and then 1.
            for (int attempt = 1; attempt < Tabs.Length; attempt++)
            {
                int next = (_current + attempt) % Tabs.Length;
                if (!_failed[next])
                {
                    SwitchTo(next);
                    return;
                }
            }

            // When no other tab is usable, the current tab restarts if it has not failed.
            // Otherwise tab 0's poster is shown and nothing plays.
            if (!_failed[_current])
            {
                ShowCurrentAtStart();
            }
            else
            {
                // 仅保留静态第一帧，绝不递归重试。
                if (_current != 0) ApplyTab(0);
            }
        }

        private void ShowCurrentAtStart()
        {
            // Releases any video and shows the poster. UpdatePlaybackSuspension then creates a
            // fresh element from position zero if playback is allowed.
            _resumePosition = TimeSpan.Zero;
            ReleaseMedia(preservePosition: false);
            ApplyPoster();
            UpdatePlaybackSuspension();
        }

        private void StartLoad(int index)
        {
            // Allows at most one MediaElement, never one for a failed tab, and only while the
            // control is displayed, the window is active and no drag is under way.
            if (_failed[index] || _video != null || !IsPlaybackAllowed())
            {
                return;
            }

            try
            {
                string file = ThemeManager.IsDark
                    ? Tabs[index].DarkVideoFile
                    : Tabs[index].VideoFile;
                string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
                // A missing file counts as a failure. Only the current tab advances, and not while
                // the pointer is on the indicator, where its poster stays.
                if (!System.IO.File.Exists(path))
                {
                    _failed[index] = true;
                    if (index == _current && !_hoveringIndicator) Advance();
                    return;
                }

                var media = new MediaElement
                {
                    LoadedBehavior = MediaState.Manual, // 顺序控制播放节奏
                    UnloadedBehavior = MediaState.Close,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    IsMuted = true // 静音保证任何情况下都没有声音。
                };
                _video = media;                          // 1. 先持有句柄
                media.MediaOpened += OnMediaOpened;      // 2. 先绑事件，再给资源
                media.MediaEnded += OnMediaEnded;
                media.MediaFailed += OnMediaFailed;
                MediaHost.Children.Add(media);

                // Started alongside the source so the timeout covers the whole open. The closure
                // compares against this media, so a timer from an older element cannot fail a
                // newer one.
                _loadTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
                _loadTimer.Tick += (_, __) =>
                {
                    if (ReferenceEquals(_video, media)) FailCurrent();
                };
                media.Source = new Uri(path, UriKind.Absolute);
                _loadTimer.Start();
                // Play is needed here because LoadedBehavior is Manual; OnMediaOpened calls Play
                // again after seeking.
                media.Play();
            }
            catch (Exception)
            {
                // Any exception while creating or opening the element marks the current tab as
                // failed.
                FailCurrent();
            }
        }

        private void OnMediaOpened(object sender, RoutedEventArgs e)
        {
            var media = (MediaElement)sender;
            // Events from an already-released element, or arriving after unload, are ignored.
            if (!ReferenceEquals(media, _video) || !IsLoaded) return;
            _loadTimer?.Stop();
            // The saved position is non-zero only after a suspension released the element with
            // preservePosition, so playback resumes where it stopped.
            media.Position = _resumePosition;
            media.Play();

            _readyTimer?.Stop();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _readyTimer = timer;
            // The tick re-checks the captured media, so a delay started for an element that has
            // since been replaced does nothing.
            timer.Tick += (_, __) =>
            {
                timer.Stop();
                if (!ReferenceEquals(media, _video) || !IsLoaded) return;
                _ready = true;
                VideoPoster.Visibility = Visibility.Hidden;
                UpdatePlaybackSuspension();
            };
            timer.Start();
        }

        private void ReleaseMedia(bool preservePosition)
        {
            CancelPendingRelease();
            _readyTimer?.Stop();
            _loadTimer?.Stop();
            _readyTimer = null;
            _loadTimer = null;

            var media = _video;
            // Only a ready element's position is saved. A preserve request without a ready element
            // leaves _resumePosition as it was.
            if (preservePosition && media != null && _ready)
                _resumePosition = media.Position;
            else if (!preservePosition)
                _resumePosition = TimeSpan.Zero;

            // Clearing _video before Close makes any late event from this element fail the
            // ReferenceEquals checks.
            _video = null;
            _ready = false;
            VideoPoster.Visibility = Visibility.Visible;   // Stop/Close 前静态帧可见

            if (media == null) return;
            media.MediaOpened -= OnMediaOpened;
            media.MediaEnded -= OnMediaEnded;
            media.MediaFailed -= OnMediaFailed;
            media.Close();
            media.Source = null;

            MediaHost.Children.Remove(media);
        }

        private void CancelPendingRelease()
        {
            _releaseOperation?.Abort();
            _releaseOperation = null;
        }

        private void ReleaseAfterRender()
        {
            // Allows at most one deferred release, and skips the release when there is no element.
            if (_video == null || _releaseOperation != null) return;

            _releaseOperation = Dispatcher.BeginInvoke(
                DispatcherPriority.ContextIdle,
                new Action(() =>
                {
                    _releaseOperation = null;
                    // Checks again at ContextIdle. If the control became displayable in between,
                    // the element survives; otherwise it is removed with its position kept for
                    // resuming.
                    if (!IsDisplayAllowed()) ReleaseMedia(preservePosition: true);
                }));
        }

        private void OnMediaEnded(object sender, RoutedEventArgs e)
        {
            if (!ReferenceEquals(sender, _video) || !IsLoaded) return;
            if (_hoveringIndicator)
            {
                // 方案2：入口悬停（含点击瞬间）期间视频自然结束时不切换、停在末帧，
                // 待鼠标移开入口再切换（见 OnIndicatorPanelMouseLeave）。
                _advancePending = true;
                return;
            }
            Advance();
        }

        private void OnMediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // Only the current element can mark a failure.
            if (!ReferenceEquals(sender, _video)) return;
            FailCurrent();
        }

        private void FailCurrent()
        {
            // Set before Advance so that its loop skips this tab and StartLoad refuses to reload
            // it.
            _failed[_current] = true;
            ReleaseMedia(preservePosition: false);

            // 指针仍停在入口上时先展示海报，但绝不重试已失败媒体，也不硬切换布局。
            if (!_hoveringIndicator) Advance();
        }

        private void OnIndicatorMouseEnter(object sender, MouseEventArgs e)
        {
            _hoveringIndicator = true;   // 入口悬停：Ended 仅置位 pending，由 Leave 统一切换
            // Each dot's Tag must hold its tab index as a string.
            int target = int.Parse((string)((FrameworkElement)sender).Tag);

            // 方案2：同一条目悬停/点击 = 重播 —— 取消待切换，视频回到开头继续播放
            if (target == _current)
            {
                _advancePending = false;
                ShowCurrentAtStart();
                return;
            }

            // _hoveringIndicator is already set, so if the new video ends before the pointer
            // leaves, the advance is deferred.
            SwitchTo(target);
        }

        private void OnIndicatorPanelMouseEnter(object sender, MouseEventArgs e)
        {
            // 入口面板自身也参与命中测试；用它作为恢复判定兜底。
            _hoveringIndicator = true;
        }

        private void OnIndicatorPanelMouseLeave(object sender, MouseEventArgs e)
        {
            _hoveringIndicator = false;
            // 方案2：恢复轮播 —— 悬停期间挂起的切换在离开入口时执行
            if (_advancePending)
            {
                _advancePending = false;
                Advance();
                return;
            }
            // A tab that failed while the pointer was over the indicator stayed on its poster;
            // leaving the panel moves on from it.
            if (_failed[_current]) Advance();
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdatePlaybackSuspension();
        }

        private void OnWindowStateChanged(object sender, EventArgs e)
        {
            UpdatePlaybackSuspension();
        }

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            UpdatePlaybackSuspension();
        }

        /// <summary>
        /// Stricter than IsDisplayAllowed: while the window is inactive or being dragged, the
        /// element may stay created but paused.
        /// </summary>
        private bool IsPlaybackAllowed()
        {
            return IsDisplayAllowed()
                && !_windowDragging
                && (_window == null || _window.IsActive);
        }

        private bool IsDisplayAllowed()
        {
            // Being unloaded, hidden, minimized or scrolled out of view each release the element
            // rather than just pausing it.
            return IsLoaded
                && IsVisible
                && (_window == null || _window.WindowState != WindowState.Minimized)
                && IsInViewport();
        }

        /// <summary>
        /// 视口相交播放策略：视口外完全移除 MediaElement（与最小化、隐藏共用一条路径）。
        /// </summary>
        private bool IsInViewport()
        {
            // Without a scroll viewer, or before the control has a size, it is treated as visible.
            if (_scrollViewer == null || RenderSize.Width <= 0 || RenderSize.Height <= 0) return true;
            try
            {
                // For example, after scrolling 300 px, a control at offset 100 with height 150
                // maps from -200 to -50. That misses a viewport starting at 0, so the control
                // counts as off-screen.
                Rect bounds = TransformToAncestor(_scrollViewer)
                    .TransformBounds(new Rect(new Point(0, 0), RenderSize));
                Rect viewport = new Rect(0, 0, _scrollViewer.ViewportWidth, _scrollViewer.ViewportHeight);
                return bounds.IntersectsWith(viewport);
            }
            catch (InvalidOperationException)
            {
                // 控件尚未接入可计算变换的可视树，视为不在视口内
                return false;
            }
        }

        private void UpdatePlaybackSuspension()
        {
            // Before Loaded or after Unloaded this does nothing.
            if (!_started) return;

            // The release is only queued. CancelPendingRelease below drops it if display becomes
            // allowed again before the dispatcher goes idle.
            if (!IsDisplayAllowed())
            {
                // 视口外/最小化/隐藏：空闲时移除 MediaElement。
                ReleaseAfterRender();
                _suspended = true;
                return;
            }

            CancelPendingRelease();

            if (_video == null)
            {
                // 不可见/最小化期间切换项会置 null；回到可见时按当前项按需重建
                if (IsPlaybackAllowed()) StartLoad(_current);
                return;
            }

            // The 150 ms ready tick calls back here, which then applies play or pause.
            if (!_ready) return;

            _suspended = !IsPlaybackAllowed();
            // While an advance is pending, the video stays paused on its last frame until the
            // pointer leaves.
            var movingAway = _suspended || _advancePending;
            if (movingAway)
                _video.Pause();
            else
                _video.Play();
        }

        private void OnSubtitleClick(object sender, RoutedEventArgs e)
        {
            // Only a tab with HasDialectLink raises DialectLinkRequested; clicks on the other
            // subtitles do nothing.
            if (Tabs[_current].HasDialectLink)
            {
                DialectLinkRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        private void OnVideoClipHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Rebuilt on every size change so the 6-pixel rounded corners clip the video at its
            // current size.
            VideoClipHost.Clip = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 6, 6);
        }
    }
}
