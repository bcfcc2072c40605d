/*
 * Hosts a choice between real-time and immersive voice input. It shows a restart hint for the
 * selected card that the user can dismiss, and saves the choice through the caller's applyMode
 * callback when Done is pressed. The constructor sets the starting card before hooking Checked, so
 * that first assignment runs no handlers. Loaded starts the previews and a background read of the
 * reboot state; Unloaded drops any pending read and disposes the previews. VoiceModeVideoPair
 * fills both card backgrounds: first a poster split into halves, then halves of one looping muted
 * video once playback advances, falling back to the poster whenever the video cannot play.
 */
using MellaRix.Settings.UI.Themes;
using MellaRix.Settings.Updates;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MellaRix.Settings.UI.Controls
{
    public partial class VoiceInputModeDialog : UserControl
    {
        /// <summary>
        /// Both preview brushes are bound by the XAML and set only by the callback given to
        /// VoiceModeVideoPair, so the two cards change together.
        /// </summary>
        public static readonly DependencyProperty RealtimePreviewBrushProperty = DependencyProperty.Register(nameof(RealtimePreviewBrush), typeof(Brush), typeof(VoiceInputModeDialog));
        public static readonly DependencyProperty ImmersivePreviewBrushProperty = DependencyProperty.Register(nameof(ImmersivePreviewBrush), typeof(Brush), typeof(VoiceInputModeDialog));
        public Brush RealtimePreviewBrush { get => (Brush)GetValue(RealtimePreviewBrushProperty); private set => SetValue(RealtimePreviewBrushProperty, value); }
        public Brush ImmersivePreviewBrush { get => (Brush)GetValue(ImmersivePreviewBrushProperty); private set => SetValue(ImmersivePreviewBrushProperty, value); }
        private readonly VoiceModeVideoPair previewVideo;
        private readonly Func<string, bool> applyMode;
        private readonly Action onComplete;
        /// <summary>
        /// Starts as Unknown with nothing acknowledged; hintLoaded keeps both hints hidden until a
        /// read replaces this value.
        /// </summary>
        private InstallRebootSnapshot reboot = new InstallRebootSnapshot(InstallRebootStatus.Unknown, false, false);
        /// <summary>
        /// The local flags hide a dismissed hint at once, without waiting for the background store
        /// write or the next read.
        /// </summary>
        private bool locallyRealtimeAcknowledged, locallyImmersiveAcknowledged, hintLoaded;
        /// <summary>
        /// Every read, Done and Unloaded bump this value. A read whose captured value no longer
        /// matches is discarded, so only the newest read can change the hint.
        /// </summary>
        private int readGeneration;
        private bool completing;
        private readonly Action<string> trackSelection;
        private readonly Action<string> trackTip;
        /// <summary>
        /// The last visibility seen for each hint, so trackTip fires once per change from hidden to
        /// shown rather than on every update.
        /// </summary>
        private bool realtimeTipVisible, immersiveTipVisible;

        public VoiceInputModeDialog(string currentMode, Func<string, bool> applyMode, Action onComplete, Action<string> trackSelection = null, Action<string> trackTip = null)
        {
            this.trackSelection = trackSelection;
            this.trackTip = trackTip;
            this.applyMode = applyMode ?? throw new ArgumentNullException(nameof(applyMode));
            this.onComplete = onComplete ?? throw new ArgumentNullException(nameof(onComplete));
            InitializeComponent();
            previewVideo = new VoiceModeVideoPair(this, (realtime, immersive) => { RealtimePreviewBrush = realtime; ImmersivePreviewBrush = immersive; });
            // Only the exact string "immersive" selects the immersive card; any other value,
            // including null, falls back to real-time.
            ImmersiveCard.IsChecked = currentMode == "immersive";
            RealtimeCard.IsChecked = !ImmersiveCard.IsChecked.GetValueOrDefault();
            // The handlers are attached after the starting IsChecked values are set, so choosing
            // the initial mode triggers no refresh and no tracking.
            RealtimeCard.Checked += Mode_Checked;
            ImmersiveCard.Checked += Mode_Checked;
            RealtimeCard.Click += Mode_Click;
            ImmersiveCard.Click += Mode_Click;
            Loaded += async (sender, e) =>
            {
                // Attach runs here rather than in the constructor because Window.GetWindow needs
                // the control to be in a window.
                previewVideo.Attach();
                (ImmersiveCard.IsChecked.GetValueOrDefault() ? ImmersiveCard : RealtimeCard).Focus();
                await RefreshRebootHint();
            };
            Unloaded += (sender, e) =>
            {
                // A read still running when the control unloads sees a changed generation and
                // returns without touching the detached control.
                readGeneration++;
                previewVideo.Dispose();
            };
        }

        private async Task RefreshRebootHint()
        {
            // Example: two quick card switches start reads 1 and 2; if read 1 finishes last, it
            // sees generation 2 and is ignored.
            int generation = ++readGeneration;
            InstallRebootSnapshot state = await Task.Run(() => InstallRebootHintStore.Read());
            if (!IsLoaded || generation != readGeneration) return;
            reboot = state;
            hintLoaded = true;
            UpdateRebootHints();
        }

        private void UpdateRebootHints()
        {
            // A hint counts as acknowledged if either the stored state or this session says so.
            bool realtime = reboot.RealtimeAcknowledged || locallyRealtimeAcknowledged;
            bool immersive = reboot.ImmersiveAcknowledged || locallyImmersiveAcknowledged;
            // Example: status Unknown, real-time checked and nothing acknowledged gives a visible
            // real-time hint; the hint hides once the status reads Rebooted.
            RealtimeHint.Visibility = hintLoaded && RealtimeCard.IsChecked.GetValueOrDefault() && reboot.Status != InstallRebootStatus.Rebooted && !realtime ? Visibility.Visible : Visibility.Collapsed;
            ImmersiveHint.Visibility = hintLoaded && ImmersiveCard.IsChecked.GetValueOrDefault() && reboot.Status != InstallRebootStatus.Rebooted && !immersive ? Visibility.Visible : Visibility.Collapsed;
            // IsVisible is read rather than Visibility, so a hint inside a hidden dialog does not
            // count as shown.
            ObserveTip(RealtimeHint.IsVisible, ref realtimeTipVisible);
            ObserveTip(ImmersiveHint.IsVisible, ref immersiveTipVisible);
        }

        private void ObserveTip(bool visible, ref bool previous)
        {
            if (visible && !previous) trackTip?.Invoke(null);
            previous = visible;
        }

        /// <summary>
        /// Click fires after the radio button has updated IsChecked, so the new mode is reported.
        /// It also fires when the already-checked card is clicked again, which Checked does not.
        /// </summary>
        private void Mode_Click(object sender, RoutedEventArgs e) =>
            trackSelection?.Invoke(ImmersiveCard.IsChecked.GetValueOrDefault() ? "immersive" : "realtime");

        /// <summary>
        /// The hint updates at once from the cached state and is then re-read, except while Done is
        /// saving.
        /// </summary>
        private async void Mode_Checked(object sender, RoutedEventArgs e)
        {
            UpdateRebootHints();
            if (IsLoaded && !completing) await RefreshRebootHint();
        }

        private async void AcknowledgeRealtime_Click(object sender, RoutedEventArgs e)
        {
            trackTip?.Invoke(@"get");
            // The hint hides first; the acknowledgement is then written to the store off the UI
            // thread.
            locallyRealtimeAcknowledged = true; UpdateRebootHints(); await Task.Run(() => InstallRebootHintStore.AcknowledgeRealtime());
        }

        private async void AcknowledgeImmersive_Click(object sender, RoutedEventArgs e)
        {
            trackTip?.Invoke(@"get");
            locallyImmersiveAcknowledged = true; UpdateRebootHints(); await Task.Run(() => InstallRebootHintStore.AcknowledgeImmersive());
        }

        private async void CompleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Repeated clicks are ignored while a save is in progress. The cards are disabled so
            // the mode cannot change underneath the save.
            if (completing) return;
            completing = true; CompleteButton.IsEnabled = false; RealtimeCard.IsEnabled = false; ImmersiveCard.IsEnabled = false;
            int generation = ++readGeneration;
            string mode = ImmersiveCard.IsChecked.GetValueOrDefault() ? @"immersive" : @"realtime";
            // If the dialog unloads or another read starts during this await, it returns without
            // applying the mode or completing.
            await Task.Run(() => InstallRebootHintStore.Read()); if (!IsLoaded || generation != readGeneration) return;
            // When applyMode fails, the error shows and every control is re-enabled so the user
            // can retry.
            if (!applyMode(mode)) { SaveError.Visibility = Visibility.Visible; completing = false; CompleteButton.IsEnabled = true; RealtimeCard.IsEnabled = true; ImmersiveCard.IsEnabled = true; return; }
            // onComplete runs only after applyMode returns true.
            onComplete();
        }
    }

    /// <summary>
    /// One MediaPlayer drives both previews through a single VideoDrawing. The left half of the
    /// frame becomes the real-time brush and the right half the immersive one, so the two always
    /// play in step.
    /// </summary>
    internal sealed class VoiceModeVideoPair : IDisposable
    {
        private readonly FrameworkElement host;
        private readonly Action<Brush, Brush> present;
        private Window owner;
        private MediaPlayer player;
        private VideoDrawing drawing;
        private DispatcherTimer readyTimer, loadTimer;
        /// <summary>
        /// attempted allows one load per stretch of playable time. It is cleared when playback
        /// becomes impossible, when the theme changes, or on Dispose.
        /// </summary>
        private bool attached, attempted, opened;
        /// <summary>
        /// Null until the first poster is built, then the theme the cached poster brushes belong
        /// to.
        /// </summary>
        private bool? posterDark;
        private Brush realtimePoster;
        private Brush immersivePoster;

        public VoiceModeVideoPair(FrameworkElement host, Action<Brush, Brush> present)
        {
            // Posters are shown from construction, so the cards have backgrounds before Loaded.
            this.host = host; this.present = present; ShowPoster();
        }

        public void Attach()
        {
            if (attached) return;
            attached = true;
            ThemeManager.ThemeChanged += OnThemeChanged;
            host.IsVisibleChanged += OnVisibilityChanged;
            // With no owning window, owner is null; owner?.WindowState then yields null, which is
            // not Minimized, so that check passes.
            owner = Window.GetWindow(host);
            if (owner != null) owner.StateChanged += OnStateChanged;
            ShowPoster();
            UpdatePlayback();
        }

        private bool CanPlay => attached && host.IsLoaded && host.IsVisible && owner?.WindowState != WindowState.Minimized;
        private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) => UpdatePlayback();
        private void OnStateChanged(object sender, EventArgs e) => UpdatePlayback();
        /// <summary>
        /// The video belongs to the old theme's file, so it is released and playback is tried again
        /// with the new theme's file.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e) { ReleaseMedia(); attempted = false; ShowPoster(); UpdatePlayback(); }

        private void UpdatePlayback()
        {
            // Leaving the playable state frees the player and clears attempted, so the next
            // playable moment can load again.
            if (!CanPlay) { ReleaseMedia(); attempted = false; return; }
            // A load that failed, timed out or found no file is not retried until visibility,
            // window state or theme changes.
            if (player != null || attempted) return;
            attempted = true;
            string file = ThemeManager.IsDark ? "voice_mode_pair_dark" : "voice_mode_pair_light";
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", file + ".mp4");
            if (!File.Exists(path)) return;
            try
            {
                player = new MediaPlayer { IsMuted = true, Volume = 0 };
                drawing = new VideoDrawing { Player = player, Rect = new Rect(0, 0, 428, 110) };
                player.MediaOpened += OnOpened;
                player.MediaEnded += OnEnded;
                player.MediaFailed += OnFailed;
                // If the video is not ready within 8 seconds it is released and the poster stays;
                // OnReady stops this timer on success.
                loadTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
                loadTimer.Tick += OnTimeout;
                readyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
                readyTimer.Tick += OnReady;
                loadTimer.Start();
                player.Open(new Uri(path, UriKind.Absolute));
                player.Play();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(@"Voice mode preview load failed: " + ex.Message);
                ReleaseMedia();
            }
        }

        private void OnOpened(object sender, EventArgs e)
        {
            // Events from a player already released are ignored.
            if (!ReferenceEquals(sender, player) || !CanPlay) return;
            // Only a video with this exact natural size is used; any other size releases the
            // player and keeps the poster.
            if (!player.HasVideo || player.NaturalVideoWidth != 1712 || player.NaturalVideoHeight != 440) { ReleaseMedia(); return; }
            opened = true; readyTimer.Start();
        }

        private void OnReady(object sender, EventArgs e)
        {
            if (!ReferenceEquals(sender, readyTimer) || !opened || player == null || !CanPlay) return;
            // The brushes swap only after playback has passed 80 ms; until then the posters stay
            // and the timer keeps polling every 50 ms.
            if (player.Position < TimeSpan.FromMilliseconds(80)) return;
            StopTimers();
            present(VideoBrush(0), VideoBrush(.5));
        }

        /// <summary>
        /// Viewbox units are relative, so x = 0 takes the left half of the drawing and x = 0.5 the
        /// right half.
        /// </summary>
        private Brush VideoBrush(double x) => new DrawingBrush(drawing)
        {
            ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
            Viewbox = new Rect(x, 0, .5, 1),
            Stretch = Stretch.Fill
        };
        /// <summary>
        /// Playback loops by rewinding to zero and playing again, but only while it can still play.
        /// </summary>
        private void OnEnded(object sender, EventArgs e) { if (!ReferenceEquals(sender, player) || !CanPlay) return; player.Position = TimeSpan.Zero; player.Play(); }

        private void OnFailed(object sender, ExceptionEventArgs e)
        {
            if (!ReferenceEquals(sender, player)) return;
            System.Diagnostics.Trace.WriteLine(@"Voice mode preview media failed: " + e?.ErrorException?.Message);
            ReleaseMedia();
        }

        private void OnTimeout(object sender, EventArgs e) { if (ReferenceEquals(sender, loadTimer)) ReleaseMedia(); }

        private void ShowPoster()
        {
            bool dark = ThemeManager.IsDark;
            // If the theme is unchanged, the cached brushes are shown again without reloading the
            // bitmap.
            if (posterDark == dark) { present(realtimePoster, immersivePoster); return; }
            string file = dark ? "voice_mode_pair_dark" : "voice_mode_pair_light";
            var bitmap = new BitmapImage();
            // OnLoad reads the whole image during EndInit, so the bitmap can be frozen and shared
            // by both frozen brushes.
            bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri("pack://application:,,,/MellaRix.Settings.UI;component/Assets/" + file + ".png");
            bitmap.EndInit(); bitmap.Freeze();
            Func<double, Brush> create = x =>
            {
                var brush = new ImageBrush(bitmap)
                {
                    Viewbox = new Rect(x, 0, .5, 1),
                    Stretch = Stretch.Fill
                };
                brush.Freeze();
                return brush;
            };
            realtimePoster = create(0); immersivePoster = create(.5);
            posterDark = dark; present(realtimePoster, immersivePoster);
        }

        private void StopTimers()
        {
            if (readyTimer != null) { readyTimer.Stop(); readyTimer.Tick -= OnReady; readyTimer = null; }
            if (loadTimer != null) { loadTimer.Stop(); loadTimer.Tick -= OnTimeout; loadTimer = null; }
        }

        private void ReleaseMedia()
        {
            StopTimers();
            MediaPlayer oldPlayer = player;
            // player is cleared before ShowPoster, so callbacks arriving during the release
            // already see no player.
            player = null; opened = false; ShowPoster();
            if (drawing != null) { drawing.Player = null; drawing = null; }
            if (oldPlayer == null) return;
            oldPlayer.MediaOpened -= OnOpened;
            oldPlayer.MediaEnded -= OnEnded;
            oldPlayer.MediaFailed -= OnFailed;
            oldPlayer.Close();
        }

        public void Dispose()
        {
            // Clearing attached makes CanPlay false, and lets a later Attach, such as on a repeat
            // Loaded, hook everything up again.
            attached = false;
            ThemeManager.ThemeChanged -= OnThemeChanged;
            host.IsVisibleChanged -= OnVisibilityChanged;
            if (owner != null) owner.StateChanged -= OnStateChanged;
            owner = null;
            ReleaseMedia();
            attempted = false;
        }
    }
}
