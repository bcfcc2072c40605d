/*
 * Shows a small notification window in the bottom-right corner of the work area that invites the
 * user to try the SuperTransfer settings tab, and closes itself after ten seconds unless the user
 * acts first. On load it places itself, prepares its shadow, reports a "push" show event and
 * starts the auto-dismiss timer. Theme changes recolour the surface and reload the close icon
 * until Closed unhooks the handlers. The link and close buttons report a click, then close through
 * the same BeginClose path the timer uses, so the closing flag stops any later timeout.
 */
using MellaRix.Settings.App.Logging;
using MellaRix.Settings.UI.Controls;
using MellaRix.Settings.UI.Themes;
using MellaRix.Settings.ViewModels.Shell;
using MellaRix.Settings.ViewModels.Track;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MellaRix.Settings.App
{
    public partial class SuperTransferNotificationWindow : Window
    {
        /// <summary>
        /// Interval of the auto-dismiss timer, internal so other code can read the same delay.
        /// </summary>
        internal static readonly TimeSpan AutoDismissDelay = TimeSpan.FromSeconds(10);
        private readonly Action<string, string> trackSink;
        private readonly Action<string, string> clickReporter;
        private readonly DispatcherTimer autoDismissTimer;
        /// <summary>
        /// Set once by BeginClose; afterwards further timeouts do nothing and PrepareShadow returns
        /// early.
        /// </summary>
        private bool closing;

        /// <summary>
        /// Both delegates are optional: trackSink is passed to CrossCopyGuideTracker as given, and
        /// a null clickReporter makes click tracking fall back to that tracker.
        /// </summary>
        public SuperTransferNotificationWindow(Action<string, string> trackSink = null, Action<string, string> clickReporter = null)
        {
            this.trackSink = trackSink;
            this.clickReporter = clickReporter;
            this.InitializeComponent();
            // Runs after InitializeComponent because it sets brushes on named elements created
            // there; its PrepareShadow call returns early at this point because the window has no
            // presentation source yet.
            ApplyTheme();
            autoDismissTimer = new DispatcherTimer { Interval = AutoDismissDelay };
            autoDismissTimer.Tick += OnAutoDismissTick;
            ThemeManager.ThemeChanged += OnThemeChanged;
            Closed += OnClosed;
            Loaded += (_, __) =>
            {
                Rect workArea = SystemParameters.WorkArea;
                // Example: work area right edge 1920, surface width 360, left margin 16 gives Left
                // = 1920 - 360 - 16 - 8 = 1536.
                Left = workArea.Right - Surface.Width - Surface.Margin.Left - 8;
                Top = workArea.Bottom - Surface.Height - Surface.Margin.Top - 8;
                PrepareShadow();
                CrossCopyGuideTracker.ReportShow(trackSink, "push");
                // Started only after loading, so the ten seconds count from when the window is
                // shown.
                autoDismissTimer.Start();
            };
        }

        /// <summary>
        /// True from load until the timer is stopped by a timeout, a button or closing.
        /// </summary>
        internal bool AutoDismissPending
        {
            get { return autoDismissTimer.IsEnabled; }
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // Removing the static ThemeChanged handler means ThemeManager no longer holds a
            // reference to the closed window.
            autoDismissTimer.Stop();
            autoDismissTimer.Tick -= OnAutoDismissTick;
            ThemeManager.ThemeChanged -= OnThemeChanged;
        }

        private void OnAutoDismissTick(object sender, EventArgs e)
        {
            DismissByTimeout();
        }

        internal void DismissByTimeout()
        {
            if (!BeginClose()) return;
            Close();
        }

        private bool BeginClose()
        {
            // Returns false on repeat calls, so DismissByTimeout closes the window at most once.
            if (closing) return false;
            closing = true;
            autoDismissTimer.Stop();
            return true;
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            ApplyTheme();
        }

        private void ApplyTheme()
        {
            bool dark = ThemeManager.IsDark;
            Surface.Background = Brush(dark ? "#262626" : "#FFFFFF");
            Surface.BorderBrush = Brush(dark ? "#14FFFFFF" : "#14000000");
            IconFrame.BorderBrush = Brush(dark ? "#14FFFFFF" : "#14000000");
            TitleText.Foreground = Brush(dark ? "#D9FFFFFF" : "#D9000000");
            BodyText.Foreground = Brush(dark ? "#99FFFFFF" : "#99000000");
            TryLink.Foreground = Brush(dark ? "#5B8CFF" : "#4F84FF");
            CloseIcon.Source = SuperTransferAssetExtension.LoadFramed(
                dark ? "665b9c6477c28c9ca4a6e11f81e2f475b8393923.svg" : "8ee8ec8238acc8c0518fbf49f596b150fdfc5a41.svg", 20);
            PrepareShadow();
        }

        private async void PrepareShadow()
        {
            PresentationSource source = PresentationSource.FromVisual(this);
            // The source is null before the window is shown, and shadow work is skipped once
            // closing has begun.
            if (source == null || closing) return;
            try
            {
                // M11 is the horizontal device scale, for example 1.5 at 144 DPI; any exception
                // from shadow preparation is caught and ignored.
                await NotificationShadow.PrepareAsync(source.CompositionTarget.TransformToDevice.M11, ThemeManager.IsDark);
            }
            catch (Exception)
            {
            }
        }

        private static Brush Brush(string value)
        {
            // ColorConverter accepts both #RRGGBB and #AARRGGBB forms, so the alpha-prefixed
            // strings above give translucent brushes.
            return new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value));
        }

        private void OnTry(object sender, RoutedEventArgs e)
        {
            TrackTry();
            try
            {
                // The window closes only if Launch returns normally; if it throws, the window
                // stays open and a warning is logged.
                SettingsNavigation.Launch(SettingsTab.SuperTransfer, "push");
                BeginClose();
                Close();
            }
            catch (Exception)
            {
                SettingsLog.Warn("super transfer notification activation unavailable");
            }
        }

        private void OnDismiss(object sender, RoutedEventArgs e)
        {
            // Tracking runs before closing, and a tracking failure is caught inside TrackClick, so
            // the window still closes.
            TrackDismiss();
            BeginClose();
            Close();
        }

        internal void TrackTry()
        {
            TrackClick("立即体验");
        }

        internal void TrackDismiss()
        {
            TrackClick("close");
        }

        private void TrackClick(string buttonName)
        {
            try
            {
                if (clickReporter != null)
                {
                    // When a reporter is supplied it replaces the tracker; the two are never both
                    // called.
                    clickReporter("push", buttonName);
                    return;
                }

                CrossCopyGuideTracker.ReportClick(trackSink, "push", buttonName);
            }
            catch (Exception exception)
            {
                SettingsLog.Error("super transfer notification click tracking failed", exception);
            }
        }
    }
}
