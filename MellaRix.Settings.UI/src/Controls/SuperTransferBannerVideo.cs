/*
 * Displays a theme-specific banner: a poster image, plus a muted MediaElement video that plays
 * only while the control is on screen. UpdatePlayback is the single decision point, called on
 * load, visibility, window-state, scroll and theme changes. It starts one load attempt when the
 * control can play, and when it cannot it schedules a release at ContextIdle. Loading is guarded
 * by an eight-second open timeout. After the media opens, a 150 ms timer runs before the poster is
 * hidden. The video loops by rewinding on end. Releasing the video after it scrolls out of view
 * keeps its position for the next open, while unload and theme changes start over from zero.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MellaRix.Settings.UI.Controls;

public sealed class SuperTransferBannerVideo : Grid
{
    /// <summary>
    /// The poster stays in Children the whole time; the video is inserted below it at index 0, so
    /// the poster covers the video until it is ready.
    /// </summary>
    private readonly Image poster = new Image { Stretch = Stretch.UniformToFill };
    private DispatcherTimer readyTimer;
    private DispatcherTimer loadTimer;
    private DispatcherOperation releaseOperation;
    private MediaElement video;
    private ScrollViewer scrollViewer;
    private Window owner;
    /// <summary>
    /// Stops StartLoad from running again, even after a missing file or failure, until a
    /// release-after-render, unload or theme change resets it.
    /// </summary>
    private bool attempted;
    private bool opened;
    private bool ready;
    private bool playing;
    private bool dark;
    /// <summary>
    /// The position the next opened video seeks to; it is set only when a ready video is released
    /// while out of view.
    /// </summary>
    private TimeSpan resumePosition;

    public SuperTransferBannerVideo()
    {
        IsHitTestVisible = false;
        Children.Add(poster);
        ApplyPoster();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += (_, _) => UpdatePlayback();
        // Clips to the current size with 7-pixel rounded corners, so both poster and video get
        // rounded edges.
        SizeChanged += (_, e) => Clip = new RectangleGeometry(new Rect(e.NewSize), 7, 7);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Remove-then-add avoids a second subscription to the static event when Loaded fires more
        // than once; Unloaded removes it so the static event no longer holds this control.
        MellaRix.Settings.UI.Themes.ThemeManager.ThemeChanged -= OnThemeChanged;
        MellaRix.Settings.UI.Themes.ThemeManager.ThemeChanged += OnThemeChanged;
        owner = Window.GetWindow(this);
        if (owner != null) owner.StateChanged += OnViewportChanged;
        // Only the nearest ScrollViewer ancestor is tracked for visibility.
        for (DependencyObject parent = VisualTreeHelper.GetParent(this); parent != null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is ScrollViewer viewer)
            {
                scrollViewer = viewer;
                scrollViewer.ScrollChanged += OnScrollChanged;
                break;
            }
        }
        ApplyPoster();
        UpdatePlayback();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        MellaRix.Settings.UI.Themes.ThemeManager.ThemeChanged -= OnThemeChanged;
        if (owner != null) owner.StateChanged -= OnViewportChanged;
        if (scrollViewer != null) scrollViewer.ScrollChanged -= OnScrollChanged;
        owner = null;
        scrollViewer = null;
        ReleaseMedia();
        resumePosition = TimeSpan.Zero;
        attempted = false;
    }

    private void OnThemeChanged(object sender, EventArgs e)
    {
        ReleaseMedia();
        resumePosition = TimeSpan.Zero;
        attempted = false;
        ApplyPoster();
        UpdatePlayback();
    }

    private void ApplyPoster()
    {
        dark = MellaRix.Settings.UI.Themes.ThemeManager.IsDark;
        poster.Source = SuperTransferAssetExtension.Load(dark ? "super_transfer_banner_dark.png" : "super_transfer_banner_light.png");
        poster.Visibility = Visibility.Visible;
    }

    private void StartLoad()
    {
        attempted = true;
        // The video is read from an assets folder beside the executable, and a missing file leaves
        // attempted set so it is not retried until a reset.
        var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", dark ? "super_transfer_banner_dark.mp4" : "super_transfer_banner_light.mp4");
        if (!File.Exists(path)) return;
        try
        {
            readyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            loadTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            readyTimer.Tick += OnReady;
            loadTimer.Tick += OnLoadTimeout;
            video = new MediaElement
            {
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Close,
                Stretch = Stretch.UniformToFill,
                IsMuted = true
            };
            video.MediaOpened += OnOpened;
            video.MediaEnded += OnEnded;
            video.MediaFailed += OnFailed;
            Children.Insert(0, video);
            video.Source = new Uri(path, UriKind.Absolute);
            // If MediaOpened does not arrive within eight seconds, OnLoadTimeout releases the
            // element and the poster stays.
            loadTimer.Start();
            video.Play();
            playing = true;
        }
        catch
        {
            ReleaseMedia();
        }
    }

    private void OnOpened(object sender, RoutedEventArgs e)
    {
        // The ReferenceEquals check ignores events from an element that has already been released
        // and replaced.
        if (!ReferenceEquals(sender, video) || !IsLoaded) return;
        loadTimer.Stop();
        opened = true;
        // Seeks to the saved position, so a video released at 12 s while off-screen resumes there.
        video.Position = resumePosition;
        video.Play();
        playing = true;
        // Hiding the poster waits 150 ms after opening so the video has time to show a frame.
        readyTimer.Start();
    }

    private void OnReady(object sender, EventArgs e)
    {
        if (!ReferenceEquals(sender, readyTimer)) return;
        readyTimer.Stop();
        if (video is null || !IsLoaded) return;
        ready = true;
        poster.Visibility = Visibility.Hidden;
        UpdatePlayback();
    }

    private void OnEnded(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(sender, video) || !IsLoaded) return;
        // Rewinds and clears playing so UpdatePlayback plays it again if the control is still in
        // view, which makes the video loop.
        video.Position = TimeSpan.Zero;
        resumePosition = TimeSpan.Zero;
        playing = false;
        UpdatePlayback();
    }

    private void OnFailed(object sender, ExceptionRoutedEventArgs e)
    {
        if (!ReferenceEquals(sender, video)) return;
        ReleaseMedia();
    }

    private void OnLoadTimeout(object sender, EventArgs e)
    {
        if (ReferenceEquals(sender, loadTimer)) ReleaseMedia();
    }

    private void OnViewportChanged(object sender, EventArgs e)
    {
        UpdatePlayback();
    }

    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        UpdatePlayback();
    }

    private bool CanPlay()
    {
        // Returns false when unloaded, hidden or minimised; returns true with no ScrollViewer or
        // before layout gives a size; otherwise plays only if the control's bounds overlap the
        // viewport.
        if (!IsLoaded || !IsVisible || owner?.WindowState == WindowState.Minimized) return false;
        if (scrollViewer is null || ActualWidth <= 0 || ActualHeight <= 0) return true;
        try
        {
            var bounds = TransformToAncestor(scrollViewer).TransformBounds(new Rect(RenderSize));
            return bounds.IntersectsWith(new Rect(0, 0, scrollViewer.ViewportWidth, scrollViewer.ViewportHeight));
        }
        catch (InvalidOperationException)
        {
            // TransformToAncestor throws when the ScrollViewer is no longer an ancestor, and that
            // case counts as not visible.
            return false;
        }
    }

    private void UpdatePlayback()
    {
        if (!CanPlay())
        {
            ReleaseAfterRender();
            return;
        }
        CancelPendingRelease();
        if (video is null)
        {
            if (!attempted) StartLoad();
            return;
        }
        // Opened but not yet ready means the ready timer is still pending and Play was already
        // called.
        if (opened && !ready) return;
        if (playing) return;
        video.Play();
        playing = true;
    }

    private void CancelPendingRelease()
    {
        releaseOperation?.Abort();
        releaseOperation = null;
    }

    private void ReleaseAfterRender()
    {
        // With no video there is nothing to release, so only the attempt flag is reset to let the
        // next visible moment load again.
        if (video is null)
        {
            attempted = false;
            return;
        }
        if (releaseOperation != null) return;
        // Release is deferred to ContextIdle and queued once; coming back into view before then
        // cancels it through CancelPendingRelease.
        releaseOperation = Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
        {
            releaseOperation = null;
            // Checks again at idle time, because the view may have changed after the release was
            // queued.
            if (CanPlay()) return;
            ReleaseMedia(true);
            attempted = false;
        }));
    }

    private void ReleaseMedia(bool preservePosition = false)
    {
        CancelPendingRelease();
        if (readyTimer != null) { readyTimer.Stop(); readyTimer.Tick -= OnReady; readyTimer = null; }
        if (loadTimer != null) { loadTimer.Stop(); loadTimer.Tick -= OnLoadTimeout; loadTimer = null; }
        var media = video;
        // The position is saved only for a video that was showing, so a release during loading
        // keeps the earlier resume point.
        if (preservePosition && media != null && ready) resumePosition = media.Position;
        video = null;
        opened = ready = playing = false;
        poster.Visibility = Visibility.Visible;
        if (media is null) return;
        media.MediaOpened -= OnOpened;
        media.MediaEnded -= OnEnded;
        media.MediaFailed -= OnFailed;
        media.Close();
        media.Source = null;
        Children.Remove(media);
    }
}
