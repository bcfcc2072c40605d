/*
 * Draws a pill-shaped progress bar: a rounded track across the full width and a fill whose width
 * follows DisplayedProgress, clamped to 0–100. Progress is the input. Its change callback drives
 * DisplayedProgress, which jumps straight to the value on the first update, before the control is
 * loaded, and on any decrease, and animates increases over 150 ms. The fill is rounded only at its
 * left end, and clipping to the track shape rounds its right end as it nears full. A separate
 * converter turns a progress value and an optional width parameter into a pixel width.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MellaRix.Settings.UI.Controls;

/// <summary>
/// 更新按钮底部的胶囊形进度条。
/// 仅渲染动态进度填充，不绘制按钮内部文字。
/// </summary>
public sealed class UpdateProgressCapsule : Decorator
{
    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
        nameof(Progress), typeof(double), typeof(UpdateProgressCapsule),
        new PropertyMetadata(0.0, OnProgressChanged));

    public static readonly DependencyProperty TrackBrushProperty = DependencyProperty.Register(
        nameof(TrackBrush), typeof(Brush), typeof(UpdateProgressCapsule),
        new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillBrushProperty = DependencyProperty.Register(
        nameof(FillBrush), typeof(Brush), typeof(UpdateProgressCapsule),
        new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty DisplayedProgressProperty = DependencyProperty.Register(
        nameof(DisplayedProgress), typeof(double), typeof(UpdateProgressCapsule),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// False until the first Progress change after construction and never reset, so only that first
    /// value skips animation while the control is loaded.
    /// </summary>
    private bool hasRenderedProgress;

    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public Brush TrackBrush
    {
        get => (Brush)GetValue(TrackBrushProperty);
        set => SetValue(TrackBrushProperty, value);
    }

    public Brush FillBrush
    {
        get => (Brush)GetValue(FillBrushProperty);
        set => SetValue(FillBrushProperty, value);
    }

    /// <summary>
    /// The animated value actually drawn. AffectsRender makes each animation step trigger a redraw.
    /// </summary>
    public double DisplayedProgress
    {
        get => (double)GetValue(DisplayedProgressProperty);
        private set => SetValue(DisplayedProgressProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Nothing is drawn before layout gives the control a size.
        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        var rect = new Rect(0, 0, ActualWidth, ActualHeight);
        var radius = ActualHeight / 2;
        drawingContext.DrawRoundedRectangle(TrackBrush, null, rect, radius, radius);

        var boundedProgress = Math.Max(0, Math.Min(DisplayedProgress, 100));
        // Example: width 68 and displayed progress 40 give a fill width of 27.2.
        var fillWidth = ActualWidth * boundedProgress / 100;
        if (fillWidth <= 0)
        {
            return;
        }

        // Clipping to the capsule keeps the fill's square right edge inside the track's rounded
        // outline near 100%.
        drawingContext.PushClip(new RectangleGeometry(rect, radius, radius));
        drawingContext.DrawGeometry(FillBrush, null, BuildLeadingRoundedGeometry(fillWidth, ActualHeight));
        drawingContext.Pop();
    }

    private static Geometry BuildLeadingRoundedGeometry(double width, double height)
    {
        // The radius is capped at half the width, so a fill 4 wide and 10 high gets radius 2
        // instead of 5 and its arcs never cross.
        var radius = Math.Min(height / 2, width / 2);
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // The path runs along the top from the arc's end to the right edge, down the square
            // right side, back along the bottom, then arcs up the left side and back to the start.
            context.BeginFigure(new Point(radius, 0), isFilled: true, isClosed: true);
            context.LineTo(new Point(width, 0), isStroked: true, isSmoothJoin: false);
            context.LineTo(new Point(width, height), isStroked: true, isSmoothJoin: false);
            context.LineTo(new Point(radius, height), isStroked: true, isSmoothJoin: false);
            context.ArcTo(new Point(0, height - radius), new Size(radius, radius), 0,
                isLargeArc: false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
            context.LineTo(new Point(0, radius), isStroked: true, isSmoothJoin: false);
            context.ArcTo(new Point(radius, 0), new Size(radius, radius), 0,
                isLargeArc: false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }

        // Frozen because the geometry never changes after it is built, and it is rebuilt on each
        // render.
        geometry.Freeze();
        return geometry;
    }

    private static void OnProgressChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        var capsule = (UpdateProgressCapsule)dependencyObject;
        var target = Math.Max(0, Math.Min((double)args.NewValue, 100));
        // Jumps straight to the target so the first value shown does not animate up from 0.
        if (!capsule.IsLoaded || !capsule.hasRenderedProgress)
        {
            // Clearing the animation first lets the directly set value take effect.
            capsule.BeginAnimation(DisplayedProgressProperty, null);
            capsule.DisplayedProgress = target;
            capsule.hasRenderedProgress = true;
            return;
        }

        // Decreases, such as a restarted download, snap down at once instead of animating
        // backwards.
        if (target < capsule.DisplayedProgress)
        {
            capsule.BeginAnimation(DisplayedProgressProperty, null);
            capsule.DisplayedProgress = target;
            return;
        }

        var animation = new DoubleAnimation
        {
            From = capsule.DisplayedProgress,
            To = target,
            Duration = TimeSpan.FromMilliseconds(150),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
        };
        // From reads the current animated value, so an update during an animation continues
        // smoothly from where the bar is.
        capsule.BeginAnimation(DisplayedProgressProperty, animation, HandoffBehavior.SnapshotAndReplace);
    }
}

/// <summary>
/// Maps progress to a width for bindings, as a fraction of a button width.
/// </summary>
public sealed class UpdateProgressWidthConverter : IValueConverter
{
    private const double DefaultButtonWidth = 68;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        double progress;
        try
        {
            // Values that cannot be converted to a number count as 0.
            progress = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            progress = 0;
        }

        progress = Math.Max(0, Math.Min(progress, 100));
        // The parameter is parsed with the invariant culture. Progress 25 with "80" gives 20. A
        // missing or unparsable parameter uses 68, which gives 17.
        if (parameter == null ||
            !double.TryParse(parameter.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var buttonWidth))
        {
            buttonWidth = DefaultButtonWidth;
        }

        return buttonWidth * progress / 100;
    }

    /// <summary>
    /// Only one-way binding is supported.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
