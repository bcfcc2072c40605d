/*
 * Shows a carousel of muted guide videos, one MediaElement per slide, with a poster image laid
 * over them until the current video has really started moving. When the control loads, every
 * slide's video is opened. Each video is warmed up by polling its position, then either revealed
 * (the current slide) or paused and rewound in the background so a hover preview can reuse it.
 * Visibility, scroll, window state, activation and drag events all go through
 * UpdatePlaybackSuspension. It releases media after rendering when the control cannot be shown,
 * and otherwise loads, warms up, plays or pauses the current video. A missing file, a load timeout
 * or MediaFailed marks a slide as failed so Advance skips it, and a theme change releases and
 * reloads everything with the other set of files and posters.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MellaRix.Settings.UI.Themes;

namespace MellaRix.Settings.UI.Controls
{
    /// <summary>
    /// 主界面“语音输入”栏目顶部的功能介绍视频轮播。
    /// 悬停指示点预览对应视频；控件不可见、滚出视口、窗口最小化、失去焦点或拖动窗口时暂停，
    /// 不可显示时释放媒体，回来后从原位置继续。
    /// </summary>
    public partial class VoiceGuideCarousel : UserControl
    {
        /// <summary>
        /// Indexed by slide; _dots, _ready, _failed and both timer arrays share these indices,
        /// which match the Tag strings the media handlers parse.
        /// </summary>
        private MediaElement[] _videos;
        private Border[] _dots;
        /// <summary>
        /// Index of the slide whose text, active dot and poster are shown; it is written only by
        /// ApplyTab.
        /// </summary>
        private int _current;
        /// <summary>
        /// While true, ending or failing videos do not advance automatically; leaving the dot row
        /// does it instead.
        /// </summary>
        private bool _hoveringIndicator;
        /// <summary>
        /// Warmup polls from WarmupVideo; an enabled one tells UpdatePlaybackSuspension that warmup
        /// is already under way.
        /// </summary>
        private readonly DispatcherTimer[] _readyTimers;
        /// <summary>
        /// Eight-second watchdogs from StartLoad; OnMediaOpened stops them, and a tick marks the
        /// slide failed.
        /// </summary>
        private readonly DispatcherTimer[] _loadTimers;
        /// <summary>
        /// Non-null while a deferred release is queued, so ReleaseAfterRender never queues a second
        /// one.
        /// </summary>
        private DispatcherOperation _releaseOperation;
        /// <summary>
        /// Set once a video has played ReadyPlaybackMs past its start position or has reached its
        /// end; only then does UpdatePlaybackSuspension pause or play it directly.
        /// </summary>
        private bool[] _ready;
        /// <summary>
        /// Cleared on load, unload and theme change, so a slide that failed gets another try after
        /// any of them.
        /// </summary>
        private bool[] _failed;
        /// <summary>
        /// Position of the current video saved by a position-keeping release and used as the warmup
        /// start when it reopens; ShowCurrentAtStart and plain releases reset it to zero.
        /// </summary>
        private TimeSpan _resumePosition;

        /// <summary>
        /// One slide's text plus light and dark video paths relative to the application base
        /// directory; the poster name is derived from whichever path the theme selects.
        /// </summary>
        private sealed class GuideTab
        {
            public string Title;
            public string Subtitle;
            public string VideoFile;
            public string DarkVideoFile;
            /// <summary>
            /// Gives the subtitle an arrow, a hand cursor and focus, and makes clicking it raise
            /// DialectLinkRequested.
            /// </summary>
            public bool HasDialectLink;
        }

        /// <summary>
        /// Three slides, one for each MediaElement and indicator dot.
        /// </summary>
        private static readonly GuideTab[] VoiceTabs = new[]
        {
            new GuideTab
            {
                Title = "语音输入实时上屏",
                Subtitle = "语音转文字，实时看得见",
                VideoFile = "assets\\voice_guide_realtime.mp4",
                DarkVideoFile = "assets\\voice_guide_realtime_dark.mp4"
            },
            new GuideTab
            {
                Title = "全场景语音精准识别",
                Subtitle = "支持中文、英语、30种方言",
                VideoFile = "assets\\voice_guide_dialect.mp4",
                DarkVideoFile = "assets\\voice_guide_dialect_dark.mp4",
                HasDialectLink = true
            },
            new GuideTab
            {
                Title = "语音输入智能纠错",
                Subtitle = "个性化词语，改一次就能对",
                VideoFile = "assets\\voice_guide_correction.mp4",
                DarkVideoFile = "assets\\voice_guide_correction_dark.mp4"
            }
        };

        /// <summary>
        /// Two slides, so the third video and dot go unused and OnLoaded collapses dot 2's host.
        /// </summary>
        private static readonly GuideTab[] TextOrganizeTabs = new[]
        {
            new GuideTab
            {
                Title = "轻松说话",
                Subtitle = "随口说，智能帮你理顺表达",
                VideoFile = "assets\\text_organize_speech_light.mp4",
                DarkVideoFile = "assets\\text_organize_speech_dark.mp4"
            },
            new GuideTab
            {
                Title = "专心创作",
                Subtitle = "智能分段分点、规范标点",
                VideoFile = "assets\\text_organize_writing_light.mp4",
                DarkVideoFile = "assets\\text_organize_writing_dark.mp4"
            }
        };

        /// <summary>
        /// Set when the current video ends during a hover; leaving the dot row advances, and until
        /// then UpdatePlaybackSuspension keeps the ended video paused.
        /// </summary>
        private bool _advancePending;
        private bool _suspended;
        /// <summary>
        /// Guards SwitchTo and UpdatePlaybackSuspension so they do nothing before the first load
        /// starts or after unload.
        /// </summary>
        private bool _started;
        /// <summary>
        /// True between the window's enter and exit size/move messages.
        /// </summary>
        private bool _windowDragging;
        /// <summary>
        /// The ScrollViewer, window and HwndSource hooked for lifetime events, kept so
        /// DetachLifetimeHooks can unhook exactly these.
        /// </summary>
        private ScrollViewer _scrollViewer;
        private Window _window;
        private HwndSource _windowSource;

        private const int WM_ENTERSIZEMOVE = 0x0231;
        private const int WM_EXITSIZEMOVE = 0x0232;
        /// <summary>
        /// Warmup polls every 50 ms and counts a video as ready once it is 100 ms past its start,
        /// so a decoded frame replaces the poster.
        /// </summary>
        private const int ReadyPollIntervalMs = 50;
        private const int ReadyPlaybackMs = 100;

        /// <summary>
        /// Dot 2's visibility is set only in OnLoaded and loading starts there, so the value at
        /// load time decides the slide set.
        /// </summary>
        public bool UseTextOrganizeSlides { get; set; }

        private GuideTab[] Tabs => UseTextOrganizeSlides ? TextOrganizeTabs : VoiceTabs;

        /// <summary>
        /// Raised by a subtitle click, and only when the current slide has HasDialectLink.
        /// </summary>
        public event EventHandler DialectLinkRequested;

        public VoiceGuideCarousel()
        {
            InitializeComponent();
            // All arrays are sized to the three media elements whatever the slide set, so the
            // text-organize mode leaves index 2 unused.
            _videos = new[] { Video0, Video1, Video2 };
            _dots = new[] { Dot0, Dot1, Dot2 };
            _ready = new bool[_videos.Length];
            _failed = new bool[_videos.Length];
            _readyTimers = new DispatcherTimer[_videos.Length];
            _loadTimers = new DispatcherTimer[_videos.Length];

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again after Unloaded; removing the handler first keeps one
            // subscription on the static event.
            ThemeManager.ThemeChanged -= OnThemeChanged;
            ThemeManager.ThemeChanged += OnThemeChanged;

            AttachLifetimeHooks();
            // Parent is the padded hover Border around Dot2, so collapsing it removes the third
            // hover target too.
            Dot2.Parent.SetValue(UIElement.VisibilityProperty, UseTextOrganizeSlides ? Visibility.Collapsed : Visibility.Visible);

            // Only the first load after construction or after Unloaded resets state, shows slide 0
            // and opens all videos; a repeat Loaded only rechecks suspension.
            if (!_started)
            {
                Array.Clear(_failed, 0, _failed.Length);
                Array.Clear(_ready, 0, _ready.Length);
                _started = true;
                ApplyTab(0);
                StartLoads();
            }

            UpdatePlaybackSuspension();
        }

        /// <summary>
        /// Clearing _started means the next Loaded starts again from slide 0 with fresh loads.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            ThemeManager.ThemeChanged -= OnThemeChanged;
            DetachLifetimeHooks();
            ReleaseMedia();
            _started = false;
            _hoveringIndicator = false;
            _advancePending = false;
            _suspended = false;
            Array.Clear(_failed, 0, _failed.Length);
        }

        /// <summary>
        /// Files and posters differ per theme, so all media is released and failures cleared, since
        /// the other variant's files may exist; the current slide is kept.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e)
        {
            if (!IsLoaded)
                return;

            ReleaseMedia();
            Array.Clear(_failed, 0, _failed.Length);
            _advancePending = false;
            ApplyPoster();
            StartLoads();
            UpdatePlaybackSuspension();
        }

        private void AttachLifetimeHooks()
        {
            // Detaching first lets a repeated Loaded rehook without doubling handlers; the nearest
            // ScrollViewer is the one IsInViewport tests against.
            DetachLifetimeHooks();
            _scrollViewer = FindAncestor<ScrollViewer>(this);
            if (_scrollViewer != null)
                _scrollViewer.ScrollChanged += OnScrollChanged;

            _window = Window.GetWindow(this);
            if (_window != null)
            {
                _window.StateChanged += OnWindowStateChanged;
                _window.Activated += OnWindowActivationChanged;
                _window.Deactivated += OnWindowActivationChanged;

                var hwnd = new WindowInteropHelper(_window).Handle;
                // The handle is zero before the window has been shown; drag detection is then left
                // off until the next attach.
                if (hwnd != IntPtr.Zero)
                {
                    _windowSource = HwndSource.FromHwnd(hwnd);
                    if (_windowSource != null)
                        _windowSource.AddHook(OnWindowWndProc);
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

        /// <summary>
        /// Toggles the drag flag only on real transitions, so each drag updates suspension once
        /// going in and once coming out; handled is never set, so the window still handles every
        /// message.
        /// </summary>
        private IntPtr OnWindowWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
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
            return IntPtr.Zero;
        }

        private void OnWindowActivationChanged(object sender, EventArgs e)
        {
            UpdatePlaybackSuspension();
        }

        /// <summary>
        /// Walks visual parents from node's parent up, returning the nearest T or null; node itself
        /// is never matched.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject node) where T : DependencyObject
        {
            var current = VisualTreeHelper.GetParent(node);
            while (current != null)
            {
                if (current is T match)
                    return match;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// Sets _current and the slide's text, link affordances and dot brushes, and shows the
        /// poster; it never touches the videos. Resource references let a theme change recolor the
        /// dots.
        /// </summary>
        private void ApplyTab(int index)
        {
            _current = index;
            var tab = Tabs[index];
            TitleText.Text = tab.Title;
            SubtitleText.Text = tab.Subtitle;
            SubtitleArrow.Visibility = tab.HasDialectLink ? Visibility.Visible : Visibility.Collapsed;
            SubtitleButton.Cursor = tab.HasDialectLink ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
            SubtitleButton.Focusable = tab.HasDialectLink;
            for (var i = 0; i < _dots.Length; i++)
            {
                _dots[i].SetResourceReference(Border.BackgroundProperty,
                    i == index ? "SettingsVoiceGuideDotActiveBrush" : "SettingsVoiceGuideDotInactiveBrush");
            }
            ApplyPoster();
        }

        private void ApplyPoster()
        {
            var tab = Tabs[_current];
            var videoFile = ThemeManager.IsDark ? tab.DarkVideoFile : tab.VideoFile;
            // Example: the dark dialect slide gives voice_guide_dialect_dark, so the poster loaded
            // is Assets/voice_guide_dialect_dark_poster.png from this assembly's resources.
            var name = Path.GetFileNameWithoutExtension(videoFile.Replace('\\', '/'));
            var uri = new Uri("/MellaRix.Settings.UI;component/Assets/" + name + "_poster.png", UriKind.Relative);
            var resource = Application.GetResourceStream(uri);
            using (resource.Stream)
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads all pixels now, so the using block can dispose the stream; Freeze
                // makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = resource.Stream;
                bitmap.EndInit();
                bitmap.Freeze();
                VideoPoster.Source = bitmap;
            }

            // The poster comes after MediaHost in the same grid cell and so covers the videos; a
            // video shows only after WarmupVideo or OnMediaEnded hides it.
            VideoPoster.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// 切到第 index 张：暂停并隐藏当前视频，再从头显示新视频。
        /// 悬停指示点视为用户预览，不接续上一段位置。
        /// </summary>
        private void SwitchTo(int index)
        {
            if (index == _current || !_started)
                return;
            _advancePending = false;

            // A video still warming up is left to its ready timer, which pauses and rewinds it
            // once it is no longer current.
            if (_ready[_current])
                _videos[_current].Pause();
            _videos[_current].Visibility = Visibility.Hidden;

            ApplyTab(index);
            ShowCurrentAtStart();
        }

        /// <summary>视频自然播完 / hover 离开时调用：依序切下一可用视频；全失败则回第一张海报。</summary>
        private void Advance()
        {
            // Example with three slides and _current 2: it tries 0, then 1, and switches to the
            // first that has not failed.
            for (var step = 1; step < Tabs.Length; step++)
            {
                var next = (_current + step) % Tabs.Length;
                if (_failed[next])
                    continue;

                SwitchTo(next);
                return;
            }

            // No other slide is usable: a failed current slide falls back to slide 0's text and
            // poster, and a working one replays from the start.
            if (_failed[_current])
            {
                if (_current != 0)
                    ApplyTab(0);
                return;
            }

            ShowCurrentAtStart();
        }

        /// <summary>固定回到当前视频顶部。播放窗口内继续流畅播放，其他状态下只显示该视频首帧。</summary>
        private void ShowCurrentAtStart()
        {
            // The current video is about to be used, so a queued release must not close it.
            _resumePosition = TimeSpan.Zero;
            CancelPendingRelease();
            var index = _current;
            var video = _videos[index];

            VideoPoster.Visibility = Visibility.Visible;
            if (_failed[index])
                return;

            // A null Source means released or never opened; StartLoad opens it and OnMediaOpened
            // warms it up from the zero resume position just set.
            if (video.Source == null)
            {
                video.Visibility = Visibility.Hidden;
                StartLoad(index);
                return;
            }

            video.Visibility = Visibility.Visible;
            if (IsPlaybackAllowed())
            {
                WarmupVideo(index, TimeSpan.Zero);
            }
            else
            {
                // Playback is not allowed now, so the video is only rewound and marked not ready;
                // UpdatePlaybackSuspension warms it up once playback is allowed.
                video.Position = TimeSpan.Zero;
                _ready[index] = false;
            }
        }

        /// <summary>首次进入时启动全部加载；后台视频解码后在第一帧暂停，点指示点预览时立即复用。</summary>
        private void StartLoads()
        {
            for (var i = 0; i < Tabs.Length; i++)
                StartLoad(i);
        }

        private void StartLoad(int index)
        {
            var video = _videos[index];
            // Already-open and failed slides are skipped, and nothing opens while playback is not
            // allowed; UpdatePlaybackSuspension calls StartLoads again later.
            if (_failed[index] || video.Source != null)
                return;
            if (!IsPlaybackAllowed())
                return;

            try
            {
                var relative = ThemeManager.IsDark ? Tabs[index].DarkVideoFile : Tabs[index].VideoFile;
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relative);
                if (!File.Exists(path))
                {
                    _failed[index] = true;
                    // A missing background file only marks the slide; the current one advances
                    // unless a hover is holding it.
                    if (index == _current && !_hoveringIndicator)
                        Advance();
                    return;
                }

                // Replaces any earlier watchdog for this slide; if MediaOpened has not stopped it
                // within eight seconds, the slide fails.
                var loadTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
                _loadTimers[index]?.Stop();
                _loadTimers[index] = loadTimer;
                loadTimer.Tick += (_, __) =>
                {
                    Fail(index);
                };

                video.Source = new Uri(path, UriKind.Absolute);
                loadTimer.Start();
                // With Manual LoadedBehavior, Play is what makes the element open the file and
                // later raise MediaOpened.
                video.Play();
            }
            catch (Exception)
            {
                // Any exception while building the path or opening the file fails the slide the
                // same way as MediaFailed.
                Fail(index);
            }
        }

        private void OnMediaOpened(object sender, RoutedEventArgs e)
        {
            var video = (MediaElement)sender;
            var i = int.Parse((string)video.Tag);
            // Events can arrive after unload, failure or release; a null Source means ReleaseMedia
            // already closed this element.
            if (!IsLoaded || _failed[i])
                return;
            if (video.Source == null)
                return;

            _loadTimers[i]?.Stop();
            // The current slide resumes where a release left it; background slides warm up from
            // zero.
            WarmupVideo(i, i == _current ? _resumePosition : TimeSpan.Zero);
        }

        /// <summary>
        /// Plays from startPosition and polls until the position passes startPosition +
        /// ReadyPlaybackMs; with a 3.0 s start it turns ready at 3.1 s or later. The current slide
        /// then replaces the poster and defers to UpdatePlaybackSuspension; a background one is
        /// paused at zero for a fast preview.
        /// </summary>
        private void WarmupVideo(int index, TimeSpan startPosition)
        {
            var video = _videos[index];
            video.Position = startPosition;
            _ready[index] = false;
            video.Play();

            // Stopping the old timer keeps a single poll per slide, so a stale poll cannot mark a
            // restarted video ready.
            _readyTimers[index]?.Stop();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ReadyPollIntervalMs) };
            _readyTimers[index] = timer;
            timer.Tick += (_, __) =>
            {
                // Unload or failure during warmup ends the poll without touching the element.
                if (!IsLoaded || _failed[index])
                {
                    timer.Stop();
                    return;
                }
                if (video.Position < startPosition + TimeSpan.FromMilliseconds(ReadyPlaybackMs))
                    return;

                timer.Stop();
                _ready[index] = true;
                if (index == _current)
                {
                    video.Visibility = Visibility.Visible;
                    VideoPoster.Visibility = Visibility.Hidden;
                    UpdatePlaybackSuspension();
                }
                else
                {
                    video.Pause();
                    video.Position = TimeSpan.Zero;
                    video.Visibility = Visibility.Hidden;
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Stops all timers and closes every video, leaving only the poster. With preservePosition
        /// a ready current video's position is kept, so hiding at 4.2 s resumes at 4.2 s; a
        /// not-ready one keeps the earlier saved position.
        /// </summary>
        private void ReleaseMedia(bool preservePosition = false)
        {
            CancelPendingRelease();
            for (var i = 0; i < _videos.Length; i++)
            {
                _readyTimers[i]?.Stop();
                _loadTimers[i]?.Stop();
                _readyTimers[i] = _loadTimers[i] = null;
            }

            if (preservePosition && _ready[_current])
                _resumePosition = _videos[_current].Position;
            else if (!preservePosition)
                _resumePosition = TimeSpan.Zero;

            for (var i = 0; i < _videos.Length; i++)
            {
                _ready[i] = false;
                _videos[i].Close();
                // A null Source is how StartLoad and UpdatePlaybackSuspension recognise a released
                // video.
                _videos[i].Source = null;
                _videos[i].Visibility = Visibility.Hidden;
            }

            VideoPoster.Visibility = Visibility.Visible;
        }

        private void CancelPendingRelease()
        {
            _releaseOperation?.Abort();
            _releaseOperation = null;
        }

        /// <summary>
        /// Queued at ContextIdle so it runs after pending layout and rendering. The callback checks
        /// display again, and a return to view cancels it, so a brief hide does not drop the loaded
        /// media.
        /// </summary>
        private void ReleaseAfterRender()
        {
            if (!Array.Exists(_videos, video => video.Source != null) || _releaseOperation != null)
                return;

            _releaseOperation = Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
            {
                _releaseOperation = null;
                if (!IsDisplayAllowed())
                    ReleaseMedia(true);
            }));
        }

        private void OnMediaEnded(object sender, RoutedEventArgs e)
        {
            // Only the current slide's end matters; background videos are paused by their warmup
            // before they could end.
            var i = int.Parse((string)((MediaElement)sender).Tag);
            if (!IsLoaded || i != _current)
                return;

            _readyTimers[i]?.Stop();
            // Reaching the end shows the video decoded, even if the warmup poll never fired.
            _ready[i] = true;
            // 用户仍在指示区域预览：停在片尾即可。只有离开预览后才跳到下一视频。
            if (_hoveringIndicator)
            {
                // The last frame stays on screen; _advancePending makes UpdatePlaybackSuspension
                // keep it paused until the pointer leaves.
                VideoPoster.Visibility = Visibility.Hidden;
                _advancePending = true;
                return;
            }
            Advance();
        }

        private void OnMediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            var i = int.Parse((string)((MediaElement)sender).Tag);
            Fail(i);
        }

        /// <summary>
        /// Drops only this slide's media. A failed current slide shows its poster and advances
        /// unless a hover holds it, in which case leaving the dot row advances.
        /// </summary>
        private void Fail(int index)
        {
            _failed[index] = true;
            _ready[index] = false;
            _readyTimers[index]?.Stop();
            _loadTimers[index]?.Stop();

            var video = _videos[index];
            video.Close();
            video.Source = null;
            video.Visibility = Visibility.Hidden;

            if (index == _current)
            {
                VideoPoster.Visibility = Visibility.Visible;
                if (!_hoveringIndicator)
                    Advance();
            }
        }

        /// <summary>
        /// Hovering the current dot replays it from zero and clears any pending advance; another
        /// dot switches to its slide.
        /// </summary>
        private void OnIndicatorMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _hoveringIndicator = true;
            var idx = int.Parse((string)((FrameworkElement)sender).Tag);
            if (idx == _current)
            {
                _advancePending = false;
                ShowCurrentAtStart();
                return;
            }
            SwitchTo(idx);
        }

        private void OnIndicatorPanelMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _hoveringIndicator = true;
        }

        /// <summary>
        /// A pending end-of-video advance comes first, so the current slide is not advanced twice.
        /// </summary>
        private void OnIndicatorPanelMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _hoveringIndicator = false;
            if (_advancePending)
            {
                _advancePending = false;
                Advance();
                return;
            }
            // 当前视频加载失败时，悬停期间不会前进；
            // 离开后必须推一次前进，否则视频切不出去。
            if (_failed[_current])
                Advance();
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
        /// Display must be allowed, the window not being dragged and active; without a window
        /// activation is not required.
        /// </summary>
        private bool IsPlaybackAllowed()
        {
            return IsDisplayAllowed()
                && !_windowDragging
                && (_window == null || _window.IsActive);
        }

        /// <summary>
        /// Unloaded, invisible, minimized or scrolled out of view all count as not displayable,
        /// which leads to release after rendering.
        /// </summary>
        private bool IsDisplayAllowed()
        {
            if (!IsLoaded || !IsVisible)
                return false;
            if (_window != null && _window.WindowState == WindowState.Minimized)
                return false;
            return IsInViewport();
        }

        /// <summary>
        /// Without a ScrollViewer or before the first measure the control counts as in view. Its
        /// bounds in ScrollViewer coordinates are tested against the viewport at origin: a 200 px
        /// carousel whose top sits at -250 spans -250 to -50 and is out of view.
        /// </summary>
        private bool IsInViewport()
        {
            if (_scrollViewer == null || RenderSize.Width <= 0 || RenderSize.Height <= 0)
                return true;

            try
            {
                var bounds = new Rect(new Point(), RenderSize);
                var carouselBounds = TransformToAncestor(_scrollViewer).TransformBounds(bounds);
                var viewport = new Rect(0, 0, _scrollViewer.ViewportWidth, _scrollViewer.ViewportHeight);
                return carouselBounds.IntersectsWith(viewport);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Not displayable queues a release; otherwise it reopens released media, starts warmup
        /// where none is running, or plays or pauses a ready video.
        /// </summary>
        private void UpdatePlaybackSuspension()
        {
            if (!_started)
                return;

            if (!IsDisplayAllowed())
            {
                ReleaseAfterRender();
                _suspended = true;
                return;
            }

            CancelPendingRelease();
            var video = _videos[_current];
            // Released media reloads every slide, not just the current one, so background previews
            // are ready again.
            if (video.Source == null)
            {
                if (IsPlaybackAllowed())
                    StartLoads();
                return;
            }

            if (!_ready[_current])
            {
                var readyTimer = _readyTimers[_current];
                // A running ready timer means warmup is under way, and restarting it would reset
                // its position.
                if (IsPlaybackAllowed() && (readyTimer == null || !readyTimer.IsEnabled))
                    WarmupVideo(_current, _resumePosition);
                return;
            }

            _suspended = !IsPlaybackAllowed();
            // An ended video held by a hover stays paused even when playback is allowed.
            if (_suspended || _advancePending)
                video.Pause();
            else
                video.Play();
        }

        private void OnSubtitleClick(object sender, RoutedEventArgs e)
        {
            if (Tabs[_current].HasDialectLink)
                DialectLinkRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OnVideoClipHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Both videos and the poster get 6 px rounded corners; the geometry has a fixed size,
            // so it is rebuilt at each resize.
            VideoClipHost.Clip = new RectangleGeometry(
                new Rect(0, 0, e.NewSize.Width, e.NewSize.Height),
                6,
                6);
        }
    }
}
