/*
 * Sets up the settings window's native frame and backdrop and watches a few window messages. On
 * Windows 10 and later the constructor installs a glass WindowChrome, and once the HWND exists
 * ApplyWindowBackdrop extends the DWM frame, sets dark mode and the corner preference, and applies
 * an accent policy through SetWindowCompositionAttribute; older systems instead get an opaque
 * sidebar brush resource. The WndProc hook swaps the acrylic for an opaque gradient sampled from
 * the screen while a move/resize loop runs, then restores it. The static _inSizeMove and
 * _dragGradientColor are shared with ApplyWindowBackdrop, so a theme change during a drag keeps
 * the sampled colour. Device-change messages are debounced by a 500 ms timer before microphones
 * are refreshed.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MellaRix.Settings.App.Account;
using MellaRix.Settings.App.Interop;
using MellaRix.Settings.UI.Themes;
using MellaRix.Settings.ViewModels.Shell;

namespace MellaRix.Settings.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static initializers run top to bottom, so this must stay above the two flags that read
        /// it.
        /// </summary>
        private static readonly Version RealWindowsVersion = GetRealWindowsVersion();
        private static readonly bool SupportsAcrylicBackdrop = RealWindowsVersion.Major >= 10;
        /// <summary>
        /// Build 22000 is the first Windows 11 build; on it OnContentClipSizeChanged drops its own
        /// clip because DWM already rounds the corners.
        /// </summary>
        private static readonly bool SupportsNativeRoundedCorners = RealWindowsVersion.Major >= 10 && RealWindowsVersion.Build >= 22000;

        /// <summary>
        /// Field order Left, Right, Top, Bottom matches the native MARGINS layout that
        /// DwmExtendFrameIntoClientArea reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Margins
        {
            public int Left;
            public int Right;
            public int Top;
            public int Bottom;
        }

        /// <summary>
        /// Mirror of the structure RtlGetVersion fills; Size must hold the marshalled size before
        /// the call, and ServicePack is an inline 128-character buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RtlOsVersionInfo
        {
            public uint Size;
            public uint Major;
            public uint Minor;
            public uint Build;
            public uint PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string ServicePack;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int valueSize);

        [DllImport("dwmapi.dll")]
        private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref Margins margins);

        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        private static extern int RtlGetVersion(ref RtlOsVersionInfo versionInfo);

        /// <summary>
        /// DBT_DEVNODES_CHANGED is the WM_DEVICECHANGE wParam that restarts the debounce timer;
        /// other device-change codes are ignored.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVNODES_CHANGED = 7;
        private const int WM_ENTERSIZEMOVE = 0x0231;
        private const int WM_EXITSIZEMOVE = 0x0232;
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;

        // SetWindowCompositionAttribute：正常使用时用原 tint + 原 alpha 的 ACRYLIC；
        // 拖动会话内用 GRADIENT，并把 GradientColor 改成靠左区域的真实背景色。
        private const int WCA_ACCENT_POLICY = 19;
        private const int ACCENT_ENABLE_GRADIENT = 1;
        private const int ACCENT_ENABLE_ACRYLICBLURBEHIND = 4;

        [StructLayout(LayoutKind.Sequential)]
        private struct WindowCompositionAttributeData
        {
            public int Attribute;
            public IntPtr Data;
            public int SizeOfData;
        }

        /// <summary>
        /// Copied into unmanaged memory by SetAccentPolicy; GradientColor puts alpha in the top
        /// byte and red in the lowest, the reverse of WPF's ARGB channel order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct AccentPolicy
        {
            public int AccentState;
            public int AccentFlags;
            public int GradientColor; // AABBGGRR
            public int AnimationId;
        }

        [DllImport("user32.dll")]
        private static extern int SetWindowCompositionAttribute(
            IntPtr hwnd, ref WindowCompositionAttributeData data);

        // 读取左侧导航栏背景色（会话开始时缓存一次）。
        [StructLayout(LayoutKind.Sequential)]
        private struct WindowRect
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out WindowRect rect);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern int GetPixel(IntPtr hdc, int x, int y);

        /// <summary>
        /// Restarted on every device-node change, so a burst of messages produces one microphone
        /// refresh 500 ms after the last message.
        /// </summary>
        private readonly DispatcherTimer deviceChangeDebounce;
        private readonly SettingsAccountController accountWindows;
        /// <summary>
        /// Static so the static ApplyWindowBackdrop and the hook share it; _dragGradientColor is
        /// only meaningful while this is true.
        /// </summary>
        private static bool _inSizeMove;
        private static int _dragGradientColor;

        internal SettingsAccountController AccountController => accountWindows;

        internal Task WaitForAccountStartupAsync()
        {
            // EnsureHandle creates the HWND without showing the window, which also raises
            // SourceInitialized and so installs the hook and backdrop before the account startup
            // is awaited.
            new WindowInteropHelper(this).EnsureHandle();
            return accountWindows.WaitForStartupAsync();
        }

        public MainWindow()
            : this(new SettingsNativeRuntimeBridge(), null)
        {
        }

        /// <summary>
        /// A null accountOptions or accountEvents keeps the default, which loads options and
        /// reports events through nativeRuntime.
        /// </summary>
        internal MainWindow(
            SettingsNativeRuntimeBridge nativeRuntime,
            Func<Task<SettingsAccountOptions>> accountOptions = null,
            Action<string, string> accountEvents = null)
        {
            InitializeComponent();
            accountWindows = new SettingsAccountController(
                this,
                accountOptions ?? (() => SettingsAccountOptions.LoadAsync(nativeRuntime)),
                accountEvents ?? ((name, fields) => nativeRuntime.ReportEvent(name, fields)));
            new SuperTransferSettingsController(this, accountWindows);

            if (SupportsAcrylicBackdrop)
            {
                // Kept false so the window is not layered and DWM can draw its frame behind the
                // client area.
                AllowsTransparency = false;
                // Glass thickness -1 covers the whole window, caption height 0 leaves dragging to
                // OnTitleBarMouseDown, and a zero resize border gives the chrome no resize edge.
                var chrome = new System.Windows.Shell.WindowChrome
                {
                    CaptionHeight = 0,
                    CornerRadius = new CornerRadius(10),
                    GlassFrameThickness = new Thickness(-1),
                    ResizeBorderThickness = new Thickness(0),
                    UseAeroCaptionButtons = false,
                };
                System.Windows.Shell.WindowChrome.SetWindowChrome(this, chrome);
            }

            deviceChangeDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            deviceChangeDebounce.Tick += OnDeviceChangeDebounceTick;
            // ThemeManager's event is static, so OnWindowClosed removes this handler to stop it
            // from holding the window.
            ThemeManager.ThemeChanged += OnThemeChanged;
            Closed += OnWindowClosed;
        }

        /// <summary>
        /// Runs once the HWND exists; the constructor has no handle yet, so the hook and backdrop
        /// are applied here.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var source = GetWindowSource();
            if (source != null)
            {
                source.AddHook(WndProc);
                ApplyWindowBackdrop(source);
            }
        }

        /// <summary>
        /// Re-applies the full backdrop so dark mode and the sidebar tint follow the new theme.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e)
        {
            var source = GetWindowSource();
            if (source != null)
            {
                ApplyWindowBackdrop(source);
            }
        }

        /// <summary>
        /// Returns null until the native window has been created.
        /// </summary>
        private HwndSource GetWindowSource()
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            return hwnd == IntPtr.Zero ? null : HwndSource.FromHwnd(hwnd);
        }

        private void OnWindowClosed(object sender, EventArgs e)
        {
            ThemeManager.ThemeChanged -= OnThemeChanged;
        }

        /// <summary>
        /// A Color resource named SettingsSidebarBackgroundColor takes priority. The default
        /// alphas, 0xD9 (about 85%) for dark and 0xEB (about 92%) for light, become the acrylic
        /// tint opacity; the opaque paths discard them.
        /// </summary>
        private static Color GetSidebarBackgroundColor()
        {
            var overrideBackground = Application.Current.TryFindResource("SettingsSidebarBackgroundColor");
            if (overrideBackground is Color colorBackground)
            {
                return colorBackground;
            }

            return ThemeManager.IsDark
                ? Color.FromArgb(0xD9, 0x10, 0x10, 0x10)
                : Color.FromArgb(0xEB, 0xF3, 0xF3, 0xF3);
        }

        private static Version GetRealWindowsVersion()
        {
            // WPF's AppContext targets can re-map Environment.OSVersion under Windows 11.
            var info = new RtlOsVersionInfo { Size = (uint)Marshal.SizeOf(typeof(RtlOsVersionInfo)) };
            // Zero is STATUS_SUCCESS; any other status falls back to Environment.OSVersion.
            return RtlGetVersion(ref info) == 0
                ? new Version((int)info.Major, (int)info.Minor, (int)info.Build)
                : Environment.OSVersion.Version;
        }

        // 正常使用的背板：Windows 10 及以上由 DWM 渲染亚克力背板；
        // 更早的系统改用不透明的导航栏底色画刷。
        private static void ApplyWindowBackdrop(HwndSource source)
        {
            var hwnd = source.Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            var tint = GetSidebarBackgroundColor();
            // Before Windows 10 the sidebar gets an opaque brush built from the tint's RGB only,
            // for example #101010 in the dark theme.
            if (!SupportsAcrylicBackdrop)
            {
                source.CompositionTarget.BackgroundColor = Colors.Transparent;
                Application.Current.Resources["SettingsSidebarOverlayBrush"] =
                    new SolidColorBrush(Color.FromRgb(tint.R, tint.G, tint.B));
                return;
            }

            Application.Current.Resources.Remove("SettingsSidebarOverlayBrush");
            // A transparent composition background lets DWM's rendering show through the client
            // area.
            source.CompositionTarget.BackgroundColor = Colors.Transparent;

            // All four margins at -1 extend the frame across the entire client area.
            var margins = new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            DwmExtendFrameIntoClientArea(hwnd, ref margins);

            // 启用暗色标题栏
            int dark = ThemeManager.IsDark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));

            // 窗口圆角
            int cornerPref = DWMWCP_ROUND;
            DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref cornerPref, sizeof(int));

            // 拖动会话内沿用采样到的背景色，否则使用导航栏 tint。
            SetAccentPolicy(hwnd, CurrentBackdropAccentState,
                _inSizeMove ? _dragGradientColor : TintGradientColor());
        }

        /// <summary>
        /// Gradient during a move/resize loop and acrylic otherwise, matching the state WndProc
        /// last set.
        /// </summary>
        private static int CurrentBackdropAccentState
            => _inSizeMove ? ACCENT_ENABLE_GRADIENT : ACCENT_ENABLE_ACRYLICBLURBEHIND;

        private static int TintGradientColor()
        {
            var tint = GetSidebarBackgroundColor();
            // Repacks WPF ARGB as AABBGGRR: A=0x80, R=0x11, G=0x22, B=0x33 becomes 0x80332211. An
            // alpha of 0x80 or more makes the int negative, which is only its sign bit.
            return (tint.A << 24) | (tint.B << 16) | (tint.G << 8) | tint.R;
        }

        // 读取窗口靠左侧 15% / 高度 85% 处的屏幕真实颜色。
        private static int CaptureSidebarColor(IntPtr hwnd)
        {
            // Keeps the tint's colour channels but forces alpha to 0xFF, so the drag backdrop
            // stays opaque even when sampling fails.
            int fallback = unchecked((int)0xFF000000) | (TintGradientColor() & 0x00FFFFFF);
            if (!GetWindowRect(hwnd, out var rect))
            {
                return fallback;
            }

            // Screen coordinates in integer math: a window spanning x 100 to 900 and y 50 to 650
            // samples (100 + 800*3/20, 50 + 600*17/20) = (220, 560).
            int x = rect.Left + (rect.Right - rect.Left) * 3 / 20;  // 15%
            int y = rect.Top + (rect.Bottom - rect.Top) * 17 / 20; // 85%

            // The screen DC is used because the rect is in screen coordinates; the finally block
            // releases it on every path after this point.
            IntPtr hdc = GetDC(IntPtr.Zero); // 屏幕 DC
            if (hdc == IntPtr.Zero)
            {
                return fallback;
            }

            try
            {
                // GetPixel reports failure as CLR_INVALID, which reads as -1 here. A valid
                // COLORREF is already in the byte order the accent expects, so only alpha is
                // added.
                int pixel = GetPixel(hdc, x, y); // 返回 COLORREF：0x00BBGGRR
                return pixel < 0
                    ? fallback
                    : unchecked((int)0xFF000000) | (pixel & 0x00FFFFFF);
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, hdc);
            }
        }

        private static void SetAccentPolicy(IntPtr hwnd, int accentState, int gradientColor)
        {
            var policy = new AccentPolicy
            {
                AccentState = accentState,
                AccentFlags = 2,
                GradientColor = gradientColor,
                AnimationId = 0,
            };

            // The policy lives in unmanaged memory only for this synchronous call and is freed in
            // finally even if the call throws. StructureToPtr gets false because the fresh block
            // holds no prior structure.
            int size = Marshal.SizeOf(typeof(AccentPolicy));
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(policy, ptr, false);
                var data = new WindowCompositionAttributeData
                {
                    Attribute = WCA_ACCENT_POLICY,
                    Data = ptr,
                    SizeOfData = size,
                };
                SetWindowCompositionAttribute(hwnd, ref data);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Does nothing when DataContext is not a SettingsShellViewModel.
            var vm = DataContext as SettingsShellViewModel;
            vm?.RefreshAfterWindowActivated();
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE && wParam.ToInt32() == DBT_DEVNODES_CHANGED)
            {
                // Stop before Start restarts the full 500 ms interval.
                deviceChangeDebounce.Stop();
                deviceChangeDebounce.Start();
            }
            else if (SupportsAcrylicBackdrop && msg == WM_ENTERSIZEMOVE)
            {
                // 开始移动/调整大小：采样窗口靠左区域的屏幕颜色，
                // 把整块背板换成该颜色的渐变背板。
                _inSizeMove = true;
                // Sampled before the accent changes, while the screen still shows the acrylic at
                // that spot.
                _dragGradientColor = CaptureSidebarColor(hwnd);
                SetAccentPolicy(hwnd, ACCENT_ENABLE_GRADIENT, _dragGradientColor);
            }
            else if (SupportsAcrylicBackdrop && msg == WM_EXITSIZEMOVE)
            {
                // 松开：恢复亚克力背板 + 原 tint。
                _inSizeMove = false;
                SetAccentPolicy(hwnd, ACCENT_ENABLE_ACRYLICBLURBEHIND, TintGradientColor());
            }
            // Returns zero and never sets handled, so WPF still processes every message.
            return IntPtr.Zero;
        }

        private void OnDeviceChangeDebounceTick(object sender, EventArgs e)
        {
            // Stopped first so that each burst fires once; Voice may be null, in which case
            // nothing is refreshed.
            deviceChangeDebounce.Stop();
            var vm = DataContext as SettingsShellViewModel;
            vm?.Voice?.RefreshMicrophones();
        }

        private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down. It enters the system move loop, which
            // is what sends WM_ENTERSIZEMOVE and WM_EXITSIZEMOVE to the hook.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnMinimizeClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnContentClipSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Windows 11 已有 DWM 原生圆角，不再额外裁剪。
            if (SupportsNativeRoundedCorners)
            {
                ContentClip.Clip = null;
                return;
            }
            // Before Windows 11 the content is clipped to its current size with 9-pixel corner
            // radii, and the clip is rebuilt on every size change.
            ContentClip.Clip = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 9, 9);
        }
    }
}
