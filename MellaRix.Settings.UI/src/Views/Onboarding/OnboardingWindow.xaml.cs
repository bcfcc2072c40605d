/*
 * Hosts the onboarding view model in a window that handles its own title-bar dragging, minimize,
 * close and rounded content clip. A native message hook feeds two paths. Device-node changes
 * restart a 500 ms debounce, and its single tick asks the voice tryout to refresh microphones.
 * Input-language changes reassert the voice tryout directly. A one-second heartbeat runs only
 * while the view model reports the voice tryout page and the window is active.
 * SyncVoiceTryoutHeartbeat re-evaluates this on activation and on page changes, and deactivation
 * or closing stops it. Both the close button and OnClosing report Complete("close").
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using MellaRix.Settings.ViewModels.Base;
using MellaRix.Settings.ViewModels.Onboarding;
using WpfInputMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseButtonState = System.Windows.Input.MouseButtonState;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfSizeChangedEventArgs = System.Windows.SizeChangedEventArgs;
using WpfRectangleGeometry = System.Windows.Media.RectangleGeometry;

namespace MellaRix.Settings.UI.Views.Onboarding
{
    public partial class OnboardingWindow : Window
    {
        /// <summary>
        /// Win32 message and device-broadcast event codes matched in WndProc.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVNODES_CHANGED = 0x0007;
        private const int WM_INPUTLANGCHANGE = 0x0051;
        private static readonly TimeSpan VoiceTryoutHeartbeatInterval = TimeSpan.FromSeconds(1);
        // Coalesces the burst of WM_DEVICECHANGE messages a plug/unplug
        // fires into a single device re-enumeration.
        private readonly DispatcherTimer deviceChangeDebounce;
        /// <summary>
        /// Each tick calls ReassertVoiceTryoutActiveAsync; it runs only while
        /// SyncVoiceTryoutHeartbeat's conditions hold.
        /// </summary>
        private readonly DispatcherTimer voiceTryoutHeartbeat;
        /// <summary>
        /// Drag state: the press point in screen pixels and the window's Left/Top at that moment;
        /// each move is applied as an offset from these, not from the previous move.
        /// </summary>
        private bool titleBarDragging;
        private System.Windows.Point titleBarDragAnchor;
        private double titleBarDragStartLeft;
        private double titleBarDragStartTop;

        public OnboardingWindow(OnboardingViewModel viewModel)
        {
            InitializeComponent();
            // Throws before any timer is created or any event is hooked, so a null view model
            // leaves nothing subscribed.
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            deviceChangeDebounce = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500),
            };
            deviceChangeDebounce.Tick += OnDeviceChangeDebounceTick;
            voiceTryoutHeartbeat = new DispatcherTimer
            {
                Interval = VoiceTryoutHeartbeatInterval,
            };
            voiceTryoutHeartbeat.Tick += OnVoiceTryoutHeartbeatTick;
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(OnboardingViewModel.IsVoiceTryoutPage))
            {
                SyncVoiceTryoutHeartbeat();
            }
        }

        /// <summary>
        /// All three conditions must hold: view model present, voice tryout page shown and window
        /// active. It reasserts once immediately so the first reassert does not wait a full
        /// interval for the first tick.
        /// </summary>
        private void SyncVoiceTryoutHeartbeat()
        {
            if (DataContext is OnboardingViewModel viewModel && viewModel.IsVoiceTryoutPage && IsActive)
            {
                viewModel.ReassertVoiceTryoutActive();
                voiceTryoutHeartbeat.Start();
            }
            else
            {
                voiceTryoutHeartbeat.Stop();
            }
        }

        private void OnVoiceTryoutHeartbeatTick(object? sender, EventArgs e)
        {
            (DataContext as OnboardingViewModel)?.ReassertVoiceTryoutActiveAsync();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Hook the native message pump so a hot-pluggable audio device
            // (USB mic, BT headset) surfaces in the Voice step's mic
            // dropdown without the user having to close and reopen the
            // window.
            (PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource)?.AddHook(WndProc);
        }

        /// <summary>
        /// Capturing the mouse on the pressed element keeps move and up events arriving even when
        /// the pointer leaves it during a fast drag.
        /// </summary>
        private void OnTitleBarMouseDown(object? sender, WpfMouseButtonEventArgs e)
        {
            if (e.ButtonState != WpfMouseButtonState.Pressed)
            {
                return;
            }

            if (sender is UIElement sourceElement)
            {
                sourceElement.CaptureMouse();
            }

            titleBarDragging = true;
            titleBarDragAnchor = PointToScreen(e.GetPosition(this));
            titleBarDragStartLeft = Left;
            titleBarDragStartTop = Top;
            e.Handled = true;
        }

        private void OnTitleBarMouseMove(object? sender, WpfInputMouseEventArgs e)
        {
            if (!titleBarDragging)
            {
                return;
            }

            // PointToScreen gives device pixels, while Left/Top are device-independent units, so
            // the delta is converted. At 150% scaling a 30-pixel move becomes 20 units. Without a
            // presentation source it falls back to identity.
            var currentScreenPoint = PointToScreen(e.GetPosition(this));
            var transformFromDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity;
            var delta = transformFromDevice.Transform(currentScreenPoint - titleBarDragAnchor);
            Left = titleBarDragStartLeft + delta.X;
            Top = titleBarDragStartTop + delta.Y;
        }

        private void OnTitleBarMouseUp(object? sender, WpfMouseButtonEventArgs e)
        {
            // Releases capture from the element that received the press.
            EndTitleBarDrag(sender as UIElement);
        }

        private void OnTitleBarLostMouseCapture(object? sender, WpfInputMouseEventArgs e)
        {
            // Capture is already gone here, so only the flag needs clearing.
            EndTitleBarDrag(null);
        }

        /// <summary>
        /// The flag is cleared before the release, so the LostMouseCapture that releasing raises
        /// hits the early return.
        /// </summary>
        private void EndTitleBarDrag(UIElement? captureHolder)
        {
            if (!titleBarDragging)
            {
                return;
            }

            titleBarDragging = false;
            captureHolder?.ReleaseMouseCapture();
        }

        private void OnMinimizeClick(object sender, WpfRoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Close() then runs OnClosing, which calls Complete("close") again, so the view model sees
        /// it twice on this path.
        /// </summary>
        private void OnCloseClick(object sender, WpfRoutedEventArgs e)
        {
            (DataContext as OnboardingViewModel)?.Complete("close");
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            voiceTryoutHeartbeat.Stop();
            (DataContext as OnboardingViewModel)?.Complete("close");
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            SyncVoiceTryoutHeartbeat();
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            voiceTryoutHeartbeat.Stop();
        }

        /// <summary>
        /// handled is never set and zero is returned, so every message still reaches default
        /// processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                // For WM_DEVICECHANGE, wParam carries the event type.
                int eventType = wParam.ToInt32();
                if (eventType == DBT_DEVNODES_CHANGED)
                {
                    // Restart the debounce on each notification so a burst
                    // (plug-in fires WM_DEVICECHANGE × N as Windows
                    // configures children) collapses to one refresh.
                    deviceChangeDebounce.Stop();
                    deviceChangeDebounce.Start();
                }
            }
            else if (msg == WM_INPUTLANGCHANGE)
            {
                (DataContext as OnboardingViewModel)?.ReassertVoiceTryoutActive();
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Stopping the timer makes it fire once per burst; nothing is refreshed when there is no
        /// view model or no VoiceTryout.
        /// </summary>
        private void OnDeviceChangeDebounceTick(object? sender, EventArgs e)
        {
            deviceChangeDebounce.Stop();
            (DataContext as OnboardingViewModel)?.VoiceTryout?.RefreshMicrophones();
        }

        // Keep the clipped page layer perfectly aligned with the rounded
        // window frame.
        private void OnContentClipSizeChanged(object sender, WpfSizeChangedEventArgs e)
        {
            // The geometry has a fixed size, so it is rebuilt on every resize with 8-unit corner
            // radii.
            ContentClip.Clip = new WpfRectangleGeometry(
                new Rect(0, 0, e.NewSize.Width, e.NewSize.Height),
                8,
                8);
        }
    }
}
