/*
 * Draws a nine-bar animated level meter. A 20 ms DispatcherTimer passes the bound Level to
 * MicWaveformGenerator and sizes each rounded bar from the values it returns, centred vertically.
 * The timer runs only while the control is visible; hiding or unloading stops it and replaces the
 * generator, so the next run starts with a new one. Bar widths and positions follow the control's
 * width and are recomputed on resize and when shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace MellaRix.Settings.UI.Controls
{
    public sealed class WaveBarsControl : ContentControl
    {
        public static readonly DependencyProperty LevelProperty =
            DependencyProperty.Register(nameof(Level), typeof(double), typeof(WaveBarsControl),
                new FrameworkPropertyMetadata(0.0));

        public double Level
        {
            get => (double)GetValue(LevelProperty);
            set => SetValue(LevelProperty, value);
        }

        private const int MeterCount = 9;
        private const double MinNormalizedValue = 0.05;
        private const string BarBrushResourceKey = "SettingsAccentBrush";

        private readonly Rectangle[] bars = new Rectangle[MeterCount];
        private DispatcherTimer timer;
        private MicWaveformGenerator generator = new MicWaveformGenerator();

        public WaveBarsControl()
        {
            var canvas = new Canvas();
            for (int i = 0; i < MeterCount; i++)
            {
                var r = new Rectangle();
                // A resource reference rather than a fixed brush, so the bars repaint when the
                // resource changes.
                r.SetResourceReference(Shape.FillProperty, BarBrushResourceKey);
                bars[i] = r;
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
            if (IsVisible)
            {
                StartTimer();
                LayoutBars();
            }
            else
            {
                StopTimer();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e) => StopTimer();

        private void StartTimer()
        {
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
            double h = ActualHeight;
            double barWidth = BarWidth;
            // Nothing is drawn before the control has a size.
            if (h <= 0 || barWidth <= 0)
                return;

            double[] values = generator.Tick(Level);
            for (int i = 0; i < MeterCount; i++)
            {
                // Values are clamped to the range 0.05 to 1.0: for example, 0.01 becomes 0.05 and
                // 1.4 becomes 1.0.
                double normalized = values[i] < MinNormalizedValue ? MinNormalizedValue
                    : values[i] > 1.0 ? 1.0
                    : values[i];
                // A bar is never shorter than its width. Example: height 40, width 6 and value
                // 0.05 give 2, raised to 6, which draws a circle.
                double height = Math.Max(normalized * h, barWidth);
                bars[i].Height = height;
                // Each bar is centred vertically by splitting the leftover height equally above
                // and below.
                Canvas.SetTop(bars[i], (h - height) / 2.0);
            }
        }

        /// <summary>
        /// Nine bars plus eight equal gaps make 17 widths. Example: ActualWidth 170 gives width 10,
        /// and bar i starts at 20·i, so the last bar ends at 170.
        /// </summary>
        private double BarWidth => ActualWidth / 17.0;

        private void LayoutBars()
        {
            double barWidth = BarWidth;
            if (barWidth <= 0) return;
            for (int i = 0; i < MeterCount; i++)
            {
                bars[i].Width = barWidth;
                bars[i].RadiusX = barWidth / 2.0;
                bars[i].RadiusY = barWidth / 2.0;
                Canvas.SetLeft(bars[i], i * 2 * barWidth);
            }
        }
    }
}
