/*
 * Shows an update notification card in the bottom-right corner of the work area on the taskbar's
 * monitor, as a topmost window that never takes focus. The constructor fills in the text from
 * UpdateNotificationOptions and wires up the close timer. Once the native window exists, extended
 * styles and a message hook stop it from being activated. On Loaded the window reports a show
 * event, positions itself, and fades and slides the card in; the close timer starts only after
 * that fade completes. The timer and all three buttons end in BeginClose, which fades the card out
 * once and then closes; for the update button it first runs a navigation callback.
 */
using MellaRix.Settings.App.Ipc;
using MellaRix.Settings.App.Logging;
using MellaRix.Settings.ViewModels.Update;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Resources;

namespace MellaRix.Settings.App
{
    /// <summary>
    /// 版本更新弹窗
    /// </summary>
    public partial class UpdateNotificationWindow : Window
    {
        /// <summary>
        /// Passed to SetWindowPos so the window sits above all non-topmost windows.
        /// </summary>
        private static readonly IntPtr HwndTopmost = new IntPtr(-1);
        private const int GwlExStyle = -20;
        private const int WsExToolWindow = 0x00000080;
        /// <summary>
        /// Together with WsExToolWindow, keeps the window off the taskbar and Alt+Tab and stops it
        /// being activated when shown.
        /// </summary>
        private const int WsExNoActivate = 0x08000000;
        private const int WmMouseActivate = 0x0021;
        private const int MaNoActivate = 3;
        private const uint MonitorDefaultToPrimary = 0x00000001;
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoActivate = 0x0010;
        /// <summary>
        /// Gap in DIPs kept between the card and the right and bottom edges of the work area.
        /// </summary>
        private const double FinalCardScreenMarginDip = 8.0;
        private readonly UpdateNotificationOptions options;
        private readonly ISettingsTelemetry telemetry;
        private readonly System.Windows.Threading.DispatcherTimer closeTimer;
        /// <summary>
        /// Set by the first BeginClose, so later close requests are ignored.
        /// </summary>
        private bool closing;

        internal UpdateNotificationWindow(UpdateNotificationOptions options, ISettingsTelemetry telemetry)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            // A null telemetry falls back to the shared no-op instance, so reporting calls need no
            // null checks.
            this.telemetry = telemetry ?? NullSettingsTelemetry.Instance;
            // Named elements exist only after InitializeComponent, so ApplyOptions must follow it.
            InitializeComponent();
            ApplyOptions();
            closeTimer = new System.Windows.Threading.DispatcherTimer();
            // With an infinite duration the interval keeps its default and the timer is never
            // started in OnLoaded, so the card stays until a button is pressed.
            if (options.DisplayDuration != System.Threading.Timeout.InfiniteTimeSpan)
            {
                closeTimer.Interval = options.DisplayDuration;
            }
            closeTimer.Tick += OnCloseTimerTick;
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The window handle first exists here, so the style change and the hook cannot be done
            // in the constructor.
            WindowInteropHelper helper = new WindowInteropHelper(this);
            Int64 style = GetWindowLongPtr(helper.Handle, GwlExStyle).ToInt64();
            style |= WsExToolWindow | WsExNoActivate;
            SetWindowLongPtr(helper.Handle, GwlExStyle, new IntPtr(style));
            // The hook answers WM_MOUSEACTIVATE, so clicks on the card do not activate the window.
            HwndSource.FromHwnd(helper.Handle)?.AddHook(WndProc);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            telemetry.Report("update_entry_show", BuildPushParameters());
            // This runs on Loaded, after layout, so the card's ActualWidth and ActualHeight are
            // known when the position is computed.
            PositionAboveTaskbar();
            IEasingFunction easing = (IEasingFunction)FindResource("NotificationEaseOut");
            DoubleAnimation opacity = new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(200.0)) { EasingFunction = easing, FillBehavior = FillBehavior.HoldEnd };
            // Starting the timer on completion makes DisplayDuration count from the moment the
            // card is fully visible.
            opacity.Completed += (s, args) =>
            {
                if (options.DisplayDuration != System.Threading.Timeout.InfiniteTimeSpan)
                {
                    closeTimer.Start();
                }
            };
            NotificationCard.BeginAnimation(OpacityProperty, opacity);
            // The card slides up from 8 DIPs below its place while it fades in over the same 200
            // ms.
            CardTranslate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8.0, 0.0, TimeSpan.FromMilliseconds(200.0)) { EasingFunction = easing, FillBehavior = FillBehavior.HoldEnd });
        }

        private void ApplyOptions()
        {
            TitleText.Text = options.Title;
            SubtitleText.Text = options.Subtitle;
            BodyText.Text = options.Body;
            PrimaryActionButton.Content = options.JumpTitle;
            PrimaryActionButton.ToolTip = "打开：" + SettingsNavigation.ToDisplayName(options.PrimaryTarget);
            PrimaryActionButton.Visibility = options.ShowPrimaryButton
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Without the primary button, the ignore button moves to column 0 and spans all three
            // columns, while the gap and primary columns shrink to zero width, so it fills the
            // row.
            if (!options.ShowPrimaryButton)
            {
                Grid.SetColumn(IgnoreButton, 0);
                Grid.SetColumnSpan(IgnoreButton, 3);
                ActionGapColumn.Width = new GridLength(0.0);
                PrimaryColumn.Width = new GridLength(0.0);
            }
        }

        private void PositionAboveTaskbar()
        {
            IntPtr windowHandle = new WindowInteropHelper(this).Handle;
            IntPtr taskbarHandle = FindWindow("Shell_TrayWnd", null);
            // Uses the monitor holding the taskbar, or else the window's own monitor, falling back
            // to the primary monitor.
            IntPtr monitor = MonitorFromWindow(taskbarHandle != IntPtr.Zero ? taskbarHandle : windowHandle, MonitorDefaultToPrimary);
            // GetMonitorInfo requires Size to be set to the struct size before the call.
            MonitorInfo info = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
            double dpiScale = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            // If no monitor info is found, the window keeps its current position.
            if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
            {
                return;
            }

            double width = NotificationCard.ActualWidth > 0.0 ? NotificationCard.ActualWidth : NotificationCard.Width;
            double height = NotificationCard.ActualHeight > 0.0 ? NotificationCard.ActualHeight : NotificationCard.Height;
            // The work area is in device pixels while card sizes are in DIPs, so the sum is scaled
            // first; e.g. Right 1920, Margin.Left 12, width 360 and margin 8 at scale 1.5 give
            // 1920 - 570 = 1350.
            int x = info.Work.Right - (int)Math.Round((NotificationCard.Margin.Left + width + FinalCardScreenMarginDip) * dpiScale);
            int y = info.Work.Bottom - (int)Math.Round((NotificationCard.Margin.Top + height + FinalCardScreenMarginDip) * dpiScale);
            // SWP_NOSIZE keeps the current size, so the zero width and height are ignored;
            // SWP_NOACTIVATE leaves focus where it is.
            SetWindowPos(windowHandle, HwndTopmost, x, y, 0, 0, SwpNoSize | SwpNoActivate);
        }

        private void OnCloseTimerTick(object sender, EventArgs e)
        {
            BeginClose();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            BeginClose();
        }

        private void OnIgnoreClick(object sender, RoutedEventArgs e)
        {
            BeginClose();
        }

        private void OnUpdateClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failed click report is only logged, so the close and the navigation still
                // happen.
                MellaRix.Settings.App.Ipc.SettingsRpcClient.CreateAndPing().ReportPushUpdateEntryClick(
                    ViewModels.Update.UpdateTelemetryValues.UpdateType(options.AutomaticUpdateEnabled),
                    options.Title,
                    options.JumpTitle);
            }
            catch (Exception ex)
            {
                MellaRix.Settings.App.Logging.SettingsLog.Error("report push update entry click failed", ex);
            }
            // Navigation runs inside the fade-out callback, just before the window closes.
            BeginClose(() => SettingsNavigation.Launch(options.PrimaryTarget, "update_notification"));
        }

        private IDictionary<string, object> BuildPushParameters()
        {
            return new Dictionary<string, object>
            {
                { "update_type", ViewModels.Update.UpdateTelemetryValues.UpdateType(options.AutomaticUpdateEnabled) },
                { "entry_source", "push" },
                { "push_content", options.Title }
            };
        }

        private void BeginClose(Action afterClose = null)
        {
            // The timer and a button click can both request a close; only the first runs the fade
            // and afterClose.
            if (closing)
            {
                return;
            }
            closing = true;
            closeTimer.Stop();
            // Fades from the current opacity, so a close during the fade-in starts from wherever
            // the card is.
            DoubleAnimation opacity = new DoubleAnimation(NotificationCard.Opacity, 0.0, TimeSpan.FromMilliseconds(120.0)) { FillBehavior = FillBehavior.HoldEnd };
            opacity.Completed += (s, e) =>
            {
                afterClose?.Invoke();
                Close();
            };
            NotificationCard.BeginAnimation(OpacityProperty, opacity);
        }

        private void OnClosed(object sender, EventArgs e)
        {
            closeTimer.Stop();
            // Detaches the handler so the closed window gets no further ticks.
            closeTimer.Tick -= OnCloseTimerTick;
        }

        /// <summary>
        /// Returning MA_NOACTIVATE with handled set tells Windows to deliver the click without
        /// activating the window; all other messages pass through unhandled.
        /// </summary>
        private static IntPtr WndProc(IntPtr hwnd, Int32 message, IntPtr wParam, IntPtr lParam, ref Boolean handled)
        {
            if (message == WmMouseActivate)
            {
                handled = true;
                return new IntPtr(MaNoActivate);
            }
            return IntPtr.Zero;
        }

        private static IntPtr GetWindowLongPtr(IntPtr hwnd, int index)
        {
            // 32-bit user32 exports only GetWindowLong and SetWindowLong, so the pointer-sized
            // entry points are used only when IntPtr.Size is 8.
            return IntPtr.Size == 8 ? GetWindowLongPtr64(hwnd, index) : new IntPtr(GetWindowLong32(hwnd, index));
        }

        private static IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr newValue)
        {
            return IntPtr.Size == 8 ? SetWindowLongPtr64(hwnd, index, newValue) : new IntPtr(SetWindowLong32(hwnd, index, newValue.ToInt32()));
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern Int32 GetWindowLong32(IntPtr hwnd, Int32 index);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hwnd, Int32 index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern Int32 SetWindowLong32(IntPtr hwnd, Int32 index, Int32 newValue);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hwnd, Int32 index, IntPtr newValue);

        [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(String className, String windowName);

        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, UInt32 flags);

        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Unicode)]
        private static extern Boolean GetMonitorInfo(IntPtr monitor, ref MonitorInfo monitorInfo);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern Boolean SetWindowPos(IntPtr hwnd, IntPtr insertAfter, Int32 x, Int32 y, Int32 width, Int32 height, UInt32 flags);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MonitorInfo
        {
            public Int32 Size;
            public NativeRect Monitor;
            /// <summary>
            /// Work is the monitor's area minus the taskbar and other docked bars, in device
            /// pixels.
            /// </summary>
            public NativeRect Work;
            public UInt32 Flags;
        }

        private struct NativeRect
        {
            public Int32 Left;
            public Int32 Top;
            public Int32 Right;
            public Int32 Bottom;
        }
    }
}
