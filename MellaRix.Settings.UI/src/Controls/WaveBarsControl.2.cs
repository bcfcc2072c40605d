/*
 * Draws nine accent-coloured pill bars on a Canvas. Every 20 ms while the control is visible,
 * their heights are set from MicWaveformGenerator.Tick(Level). LayoutBars fixes widths and
 * horizontal positions from the width, and OnTimerTick sets heights and vertical centring from the
 * height. Hiding or unloading stops the timer and replaces the generator, so the next showing
 * starts with a fresh one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace MellaRix.Settings.UI.Controls
{
    /// <summary>
    /// 语音输入页声浪动画：9 条圆角条，条宽为控件宽度的 1/17，条间空隙与条宽相等；
    /// 各条高度由 <see cref="MicWaveformGenerator"/> 按麦克风电平生成。
    ///
    /// 生命周期：控件未显示时不创建 DispatcherTimer，显示后才启动。
    /// </summary>
    public sealed class WaveBarsControl : ContentControl
    {
        /// <summary><see cref="Level"/> 的依赖属性。</summary>
        public static readonly DependencyProperty LevelProperty =
            DependencyProperty.Register(
                nameof(Level),
                typeof(double),
                typeof(WaveBarsControl),
                new FrameworkPropertyMetadata(0.0));

        /// <summary>当前麦克风归一化输入电平（0.0–1.0）。</summary>
        public double Level
        {
            get => (double)GetValue(LevelProperty);
            set => SetValue(LevelProperty, value);
        }

        private const int MeterCount = 9;
        /// <summary>
        /// 视觉幅度下限 0.05（始终保留一点生命感）。
        /// </summary>
        private const double MinNormalizedValue = 0.05;
        private const string BarBrushResourceKey = "SettingsAccentBrush";

        private DispatcherTimer timer;
        private readonly Rectangle[] bars = new Rectangle[MeterCount];
        /// <summary>
        /// Replaced in StopTimer, so each showing starts with a new generator.
        /// </summary>
        private MicWaveformGenerator generator = new MicWaveformGenerator();

        public WaveBarsControl()
        {
            var canvas = new Canvas();
            for (var i = 0; i < MeterCount; i++)
            {
                var bar = new Rectangle();
                // 保持控件级资源绑定：主题切换时声浪图形同步变色。
                bar.SetResourceReference(Shape.FillProperty, BarBrushResourceKey);
                bars[i] = bar;
                canvas.Children.Add(bars[i]);
            }
            Content = canvas;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Stretch;
            IsVisibleChanged += OnIsVisibleChanged;
            Unloaded += OnUnloaded;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            LayoutBars();
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // StartTimer ignores a second start, so repeated visibility changes keep a single
            // timer.
            if (IsVisible) { StartTimer(); LayoutBars(); }
            else StopTimer();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            StopTimer();
        }

        private void StartTimer()
        {
            // Only one timer exists at a time.
            if (timer != null) return;
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
            timer.Tick += OnTimerTick;
            timer.Start();
        }

        private void StopTimer()
        {
            if (timer == null) return;
            timer.Stop();
            timer.Tick -= OnTimerTick;
            timer = null;
            generator = new MicWaveformGenerator();
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            var maxHeight = ActualHeight;
            var baseBarWidth = BarWidth;
            // Before the first layout, ActualHeight and ActualWidth are zero, so ticks do nothing.
            if (maxHeight <= 0 || baseBarWidth <= 0) return;

            var heights = generator.Tick(Level);
            for (var i = 0; i < MeterCount; i++)
            {
                // For example, with height 40 and width 34 the bar width is 2. A generator value
                // of 0.5 gives a 20 px bar at top 10, while 0.01 clamps to 0.05, giving 2 px,
                // which the bar-width floor also keeps at 2.
                var height = Math.Max(Clamp(heights[i]) * maxHeight, baseBarWidth);
                bars[i].Height = height;
                Canvas.SetTop(bars[i], (maxHeight - height) / 2);
            }
        }

        private static double Clamp(double value)
        {
            if (value < MinNormalizedValue) return MinNormalizedValue;
            // Values above 1 would make a bar taller than the control.
            if (value > 1) return 1;
            return value;
        }

        /// <summary>
        /// Nine bars plus eight equal gaps make 17 bar widths. For example, width 170 gives 10 px
        /// bars at left 0, 20, … 160.
        /// </summary>
        private double BarWidth => ActualWidth / 17;

        private void LayoutBars()
        {
            double width = BarWidth;
            if (width <= 0) return;
            for (var i = 0; i < MeterCount; i++)
            {
                bars[i].Width = width;
                // A corner radius of half the width makes each bar's ends semicircles.
                bars[i].RadiusX = width / 2;
                bars[i].RadiusY = width / 2;
                // 条宽 + 等宽空隙 = 两倍条宽的中心点间距
                Canvas.SetLeft(bars[i], i * 2 * width);
            }
        }
    }
}
