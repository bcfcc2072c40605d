/*
 * Hosts the settings window and drives its native look. On Windows 10 and later it swaps WPF's own
 * chrome for a DWM-drawn frame, extends the glass over the whole client area and sets a
 * translucent acrylic blur tinted with the sidebar color, while older systems get an opaque
 * sidebar brush instead. The backdrop is applied once the native handle exists and again on every
 * theme change. A window hook watches three kinds of messages: device-tree changes restart a 500
 * ms timer that refreshes the microphone list, and entering or leaving a move or resize swaps the
 * blur for a flat color sampled from the screen and back again. Static fields carry that drag
 * state between the hook and any later backdrop refresh.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using MellaRix.Settings.App.Account;
using MellaRix.Settings.App.Interop;
using MellaRix.Settings.UI.Themes;
using MellaRix.Settings.ViewModels.Account;
using MellaRix.Settings.ViewModels.Shell;

namespace MellaRix.Settings.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only a WM_DEVICECHANGE whose wParam is DBT_DEVNODES_CHANGED, meaning the device tree
        /// changed, triggers a microphone refresh; other device-change notifications pass through
        /// untouched.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVNODES_CHANGED = 0x0007;

        // 拖拽状态：拖拽时临时关掉模糊，避免拖动时的卡顿
        private const int WM_ENTERSIZEMOVE = 0x0231;
        private const int WM_EXITSIZEMOVE = 0x0232;

        /// <summary>
        /// True only between WM_ENTERSIZEMOVE and WM_EXITSIZEMOVE. ApplyWindowBackdrop reads it so
        /// that a theme change during a drag keeps the gradient accent instead of switching the
        /// blur back on. It is static, so every instance of this window shares it.
        /// </summary>
        private static bool _inSizeMove;
        /// <summary>
        /// Opaque ABGR color sampled at the start of a move or resize, reused when the backdrop is
        /// re-applied before the drag ends.
        /// </summary>
        private static int _dragGradientColor;

        /// <summary>
        /// Each qualifying device event restarts this timer, so it fires once, 500 ms after the
        /// last event in a burst.
        /// </summary>
        private readonly DispatcherTimer deviceChangeDebounce;
        private readonly SettingsAccountController accountController;

        internal SettingsAccountController AccountController { get { return accountController; } }

        /// <summary>
        /// EnsureHandle creates the HWND without showing the window, which raises
        /// SourceInitialized; the hook and the backdrop are therefore in place before the
        /// controller's startup is awaited.
        /// </summary>
        internal Task WaitForAccountStartupAsync()
        {
            new WindowInteropHelper(this).EnsureHandle();
            return accountController.WaitForStartupAsync();
        }

        public MainWindow()
            : this(new SettingsNativeRuntimeBridge())
        {
        }

        /// <summary>
        /// When the optional delegates are null, account options are loaded through the native
        /// bridge and account events are reported through the same bridge.
        /// </summary>
        internal MainWindow(SettingsNativeRuntimeBridge nativeRuntime,
            Func<Task<SettingsAccountOptions>> accountOptions = null,
            Action<string, string> accountEvents = null)
        {
            InitializeComponent();
            accountController = new SettingsAccountController(this,
                accountOptions ?? (() => SettingsAccountOptions.LoadAsync(nativeRuntime)),
                accountEvents ?? ((name, fields) => nativeRuntime.ReportEvent(name, fields)));
            new SuperTransferSettingsController(this, accountController);
            if (SupportsAcrylicBackdrop)
            {
                // The window stays a normal DWM-composed window rather than a WPF-layered one, so
                // the extended glass frame and the accent blur act on it.
                AllowsTransparency = false;
                // Keep DWM-rendered chrome so Windows 11 round corners and
                // shadows are native, while WPF ignores the platform title bar.
                WindowChrome.SetWindowChrome(this, new WindowChrome
                {
                    CaptionHeight = 0,
                    CornerRadius = new CornerRadius(10),
                    GlassFrameThickness = new Thickness(-1),
                    ResizeBorderThickness = new Thickness(0),
                    UseAeroCaptionButtons = false,
                });
            }
            deviceChangeDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            deviceChangeDebounce.Tick += OnDeviceChangeDebounceTick;
            // ThemeChanged is a static event, so the window unsubscribes in OnWindowClosed;
            // otherwise it would stay referenced and keep re-applying a backdrop after it closes.
            ThemeManager.ThemeChanged += OnThemeChanged;
            Closed += OnWindowClosed;
        }

        /// <summary>
        /// This is the first point at which the HWND exists, so the message hook is installed and
        /// the backdrop applied here rather than in the constructor.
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
        /// Re-applies the dark-mode flag and the tint for the new theme. Before the handle exists
        /// it does nothing, because OnSourceInitialized applies the current theme later anyway.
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
        /// Returns null until the native window has been created, so callers can skip native work
        /// on a window that has no handle yet.
        /// </summary>
        private HwndSource GetWindowSource()
        {
            var handle = new WindowInteropHelper(this).Handle;
            return handle == IntPtr.Zero ? null : HwndSource.FromHwnd(handle);
        }

        private void OnWindowClosed(object sender, EventArgs e)
        {
            ThemeManager.ThemeChanged -= OnThemeChanged;
        }

        // 侧边栏实色背景层的目标颜色：优先取主题资源，否则
        // 浅色 #EBF3F3F3 / 深色 #D9161616。
        private static Color GetSidebarBackgroundColor()
        {
            // A Color resource from the theme takes precedence; any other value type, or a missing
            // resource, falls back to the built-in light or dark color.
            var value = Application.Current.TryFindResource("SettingsSidebarBackgroundColor");
            return value is Color color
                ? color
                : ThemeManager.IsDark
                    ? Color.FromArgb(0xD9, 0x16, 0x16, 0x16)
                    : Color.FromArgb(0xEB, 0xF3, 0xF3, 0xF3);
        }

        // 真实 NT 版本不能用 Environment.OSVersion：当前项目未声明应用清单，
        // .NET Framework 会把它截断到 Windows 8（6.2）。RtlGetVersion 返回
        // 进程真实内核版本。
        private static Version GetRealWindowsVersion()
        {
            // Size has to be filled in before the call. A zero return means success; any other
            // status falls back to Environment.OSVersion, with the limits noted above.
            var info = new RtlOsVersionInfo { Size = (uint)Marshal.SizeOf(typeof(RtlOsVersionInfo)) };
            return RtlGetVersion(ref info) == 0
                ? new Version((int)info.Major, (int)info.Minor, (int)info.Build)
                : Environment.OSVersion.Version;
        }

        /// <summary>
        /// Static initializers run in textual order, so this field has to stay above the two flags
        /// that read it; otherwise they would see a null version.
        /// </summary>
        private static readonly Version RealWindowsVersion = GetRealWindowsVersion();
        // 亚克力背后模糊依赖 Windows 10 的 DWM 能力。
        private static readonly bool SupportsAcrylicBackdrop = RealWindowsVersion.Major >= 10;
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;
        private const int WCA_ACCENT_POLICY = 19;
        private const int ACCENT_ENABLE_GRADIENT = 1;
        private const int ACCENT_ENABLE_ACRYLICBLURBEHIND = 4;
        // Windows 11（build 22000 起）以 DWM 原生圆角承担窗口边界。
        private static readonly bool SupportsNativeRoundedCorners =
            RealWindowsVersion.Major >= 10 && RealWindowsVersion.Build >= 22000;
        /// <summary>
        /// A margin of -1 on every side asks DWM to extend the frame over the entire client area.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Margins { public int Left, Right, Top, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct AccentPolicy
        {
            /// <summary>
            /// The field order and the int sizes form the native layout that
            /// SetWindowCompositionAttribute reads through the pointer built in SetAccentPolicy.
            /// </summary>
            public int AccentState, AccentFlags, GradientColor, AnimationId;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct WindowCompositionAttributeData
        {
            public int Attribute;
            public IntPtr Data;
            public int SizeOfData;
        }
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int valueSize);
        [DllImport("dwmapi.dll")]
        private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref Margins margins);
        [DllImport("user32.dll")]
        private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

        [StructLayout(LayoutKind.Sequential)]
        private struct WindowRect { public int Left, Top, Right, Bottom; }
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out WindowRect rect);
        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
        [DllImport("gdi32.dll")]
        private static extern int GetPixel(IntPtr hdc, int x, int y);

        /// <summary>
        /// The Unicode charset and the inline 128-character string make the marshaled size match
        /// the native structure, which RtlGetVersion checks through Size.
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
        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        private static extern int RtlGetVersion(ref RtlOsVersionInfo versionInfo);

        // 应用/撤销整窗体亚克力 backdrop。
        private static void ApplyWindowBackdrop(HwndSource source)
        {
            var hwnd = source.Handle;
            // There is nothing to style until the native window exists.
            if (hwnd == IntPtr.Zero) return;
            var color = GetSidebarBackgroundColor();
            // 不支持亚克力时，用背景色的不透明版本作为侧边栏覆盖画刷。
            if (!SupportsAcrylicBackdrop)
            {
                source.CompositionTarget.BackgroundColor = Colors.Transparent;
                // Without acrylic, the alpha is dropped and the sidebar gets a solid brush
                // instead; for example, dark #D9161616 becomes opaque #161616.
                var opaqueColor = Color.FromRgb(color.R, color.G, color.B);
                Application.Current.Resources["SettingsSidebarOverlayBrush"] = new SolidColorBrush(opaqueColor);
                return;
            }

            // In acrylic mode the overlay resource is removed so that the translucent system
            // backdrop shows through the sidebar.
            Application.Current.Resources.Remove("SettingsSidebarOverlayBrush");
            source.CompositionTarget.BackgroundColor = Colors.Transparent;
            var margins = new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            DwmExtendFrameIntoClientArea(hwnd, ref margins);
            // Both attributes are 4-byte ints; dark mode is 1 or 0, and the corner preference asks
            // DWM for rounded corners.
            int dark = ThemeManager.IsDark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);
            int round = DWMWCP_ROUND;
            DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, 4);
            // If the backdrop is re-applied mid-drag, it keeps the gradient and the color captured
            // when the drag began, so the look does not jump.
            SetAccentPolicy(hwnd, CurrentBackdropAccentState,
                _inSizeMove ? _dragGradientColor : TintGradientColor());
        }

        // 停止交互时使用亚克力 accent；移动/缩放使用渐变 accent。
        private static int CurrentBackdropAccentState => _inSizeMove
            ? ACCENT_ENABLE_GRADIENT
            : ACCENT_ENABLE_ACRYLICBLURBEHIND;

        // 把侧边栏背景色转换成 AccentPolicy 使用的 ABGR 颜色值。
        private static int TintGradientColor()
        {
            var tint = GetSidebarBackgroundColor();
            // Packs alpha, blue, green and red from high byte to low. For example, A=0x80, R=0x10,
            // G=0x20, B=0x30 gives 0x80302010; an alpha of 0x80 or more makes the int negative,
            // which is expected.
            return (tint.A << 24) | (tint.B << 16) | (tint.G << 8) | tint.R;
        }

        // 在窗口内取一个采样点（水平 15%、纵向 85%），把该处屏幕像素转成不透明色，
        // 作为移动/缩放期间渐变 accent 的颜色；取色失败时退回不透明的侧边栏色。
        private static int CaptureSidebarColor(IntPtr hwnd)
        {
            // Fallback: the sidebar tint's RGB with the alpha forced to 0xFF, because the drag
            // color has to be opaque.
            var fallback = unchecked((int)0xFF000000) | (TintGradientColor() & 0xFFFFFF);
            if (!GetWindowRect(hwnd, out var rect))
            {
                return fallback;
            }

            // For example, a window rect from (100,50) to (1100,750) samples x = 100 + 1000*3/20 =
            // 250 and y = 50 + 700*17/20 = 645.
            int x = rect.Left + (rect.Right - rect.Left) * 3 / 20;
            int y = rect.Top + (rect.Bottom - rect.Top) * 17 / 20;
            // A null hwnd gives the device context of the whole screen. It has to be released with
            // the same null hwnd, which the finally block always does.
            var screenDC = GetDC(IntPtr.Zero);
            if (screenDC == IntPtr.Zero)
            {
                return fallback;
            }
            try
            {
                int pixel = GetPixel(screenDC, x, y);
                // GetPixel signals failure with CLR_INVALID, which reads as negative here. A valid
                // COLORREF is 0x00BBGGRR, already in AccentPolicy's byte order, so setting the top
                // byte gives an opaque ABGR value.
                return pixel < 0 ? fallback : unchecked((int)0xFF000000 | pixel);
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, screenDC);
            }
        }

        // 把 Win32 AccentPolicy（枚举模式 + 32-bit ABGR）写到窗口合成层；unmanaged
        // ABI 布局靠显式 Marshal.SizeOf/StructureToPtr 保证。
        private static void SetAccentPolicy(IntPtr hwnd, int accentState, int gradientColor)
        {
            var accent = new AccentPolicy
            {
                AccentState = accentState, AccentFlags = 2,
                GradientColor = gradientColor, AnimationId = 0,
            };
            var size = Marshal.SizeOf(typeof(AccentPolicy));
            // The structure is copied into unmanaged memory because the composition data carries
            // only a pointer. The buffer is freed as soon as the call returns, whether or not it
            // succeeds.
            var accentPtr = Marshal.AllocHGlobal(size);
            try
            {
                // false: the buffer has just been allocated and holds no earlier structure to
                // clean up.
                Marshal.StructureToPtr(accent, accentPtr, false);
                var data = new WindowCompositionAttributeData
                {
                    Attribute = WCA_ACCENT_POLICY, Data = accentPtr, SizeOfData = size,
                };
                SetWindowCompositionAttribute(hwnd, ref data);
            }
            finally
            {
                Marshal.FreeHGlobal(accentPtr);
            }
        }

        /// <summary>
        /// Each activation lets the shell view model refresh its state, if a SettingsShellViewModel
        /// is the DataContext.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            (DataContext as SettingsShellViewModel)?.RefreshAfterWindowActivated();
        }

        /// <summary>
        /// Never sets handled and always returns zero, so every message, including the ones acted
        /// on here, still reaches WPF's default handling.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE && wParam.ToInt32() == DBT_DEVNODES_CHANGED)
            {
                // Coalesce bursts of device topology events.
                deviceChangeDebounce.Stop();
                // Stop followed by Start restarts the full 500 ms interval.
                deviceChangeDebounce.Start();
            }
            else if (SupportsAcrylicBackdrop && msg == WM_ENTERSIZEMOVE)
            {
                _inSizeMove = true;
                // The color is sampled at the start of the drag so the flat gradient matches what
                // the blurred sidebar was showing at that moment.
                _dragGradientColor = CaptureSidebarColor(hwnd);
                SetAccentPolicy(hwnd, ACCENT_ENABLE_GRADIENT, _dragGradientColor);
            }
            else if (SupportsAcrylicBackdrop && msg == WM_EXITSIZEMOVE)
            {
                // Cleared first, so a later ApplyWindowBackdrop picks the acrylic state and the
                // live tint again.
                _inSizeMove = false;
                // 恢复真正整窗亚克力。
                SetAccentPolicy(hwnd, ACCENT_ENABLE_ACRYLICBLURBEHIND, TintGradientColor());
            }
            return IntPtr.Zero;
        }

        private void OnDeviceChangeDebounceTick(object sender, EventArgs e)
        {
            // Stopping here makes the timer one-shot until the next device event restarts it. A
            // missing view model or Voice section makes this a no-op.
            deviceChangeDebounce.Stop();
            (DataContext as SettingsShellViewModel)?.Voice?.RefreshMicrophones();
        }

        private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button still down, so it is called only while the button is
            // pressed.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

        private void OnMinimizeClick(object sender, RoutedEventArgs e) =>
            WindowState = WindowState.Minimized;

        private void OnContentClipSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Win11 exposes DWM's native corner shape, so an additional WPF clip
            // would create a second, inconsistently anti-aliased radius.
            if (SupportsNativeRoundedCorners)
            {
                ContentClip.Clip = null;
                return;
            }

            // The clip geometry has a fixed size, so a new rounded rectangle is built on every
            // size change to follow the new bounds.
            ContentClip.Clip = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 9, 9);
        }
    }
}
