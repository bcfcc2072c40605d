/*
 * Draws a pill-shaped progress bar: a track rounded by half its height, and a fill whose width is
 * DisplayedProgress as a percentage of the width. Callers set Progress, and its change callback
 * clamps it to 0..100. The callback then either assigns DisplayedProgress directly or animates it
 * there over 150 ms. Because only DisplayedProgress affects rendering, every animation frame
 * re-runs OnRender. The first value and any value set while unloaded jump straight there;
 * decreases also jump, while increases ease in and out.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MellaRix.Settings.UI.Controls
{
    public sealed class UpdateProgressCapsule : Decorator
    {
        /// <summary>
        /// Rendering reads only this value; its setter is private, so it changes only through
        /// OnProgressChanged or its animation.
        /// </summary>
        public static readonly DependencyProperty DisplayedProgressProperty =
            DependencyProperty.Register(
                nameof(DisplayedProgress),
                typeof(double),
                typeof(UpdateProgressCapsule),
                new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Has no AffectsRender flag, because a change reaches the screen only through
        /// DisplayedProgress.
        /// </summary>
        public static readonly DependencyProperty ProgressProperty =
            DependencyProperty.Register(
                nameof(Progress),
                typeof(double),
                typeof(UpdateProgressCapsule),
                new PropertyMetadata(0d, OnProgressChanged));

        public static readonly DependencyProperty TrackBrushProperty =
            DependencyProperty.Register(
                nameof(TrackBrush),
                typeof(Brush),
                typeof(UpdateProgressCapsule),
                new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty FillBrushProperty =
            DependencyProperty.Register(
                nameof(FillBrush),
                typeof(Brush),
                typeof(UpdateProgressCapsule),
                new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Becomes true after the first Progress change and is never reset, so only that first
        /// change skips the animation.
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

        public double DisplayedProgress
        {
            get => (double)GetValue(DisplayedProgressProperty);
            private set => SetValue(DisplayedProgressProperty, value);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Nothing is drawn before layout gives a size, which also keeps the radius and fill
            // width from going negative.
            if (ActualWidth <= 0 || ActualHeight <= 0)
                return;

            var bounds = new Rect(0, 0, ActualWidth, ActualHeight);
            var radius = ActualHeight / 2d;
            drawingContext.DrawRoundedRectangle(TrackBrush, null, bounds, radius, radius);

            // Example: with width 200, height 20 and DisplayedProgress 40, the radius is 10 and
            // the fill width is 80. Values at or below 0 draw no fill, and values above 100 fill
            // the full width.
            var clampedProgress = Math.Max(0, Math.Min(DisplayedProgress, 100));
            var fillWidth = ActualWidth * clampedProgress / 100d;
            if (fillWidth <= 0)
                return;

            // The fill's right edge is square; clipping to the track pill rounds it where it
            // reaches the right end and keeps the fill inside the track.
            drawingContext.PushClip(new RectangleGeometry(bounds, radius, radius));
            drawingContext.DrawGeometry(FillBrush, null, BuildLeadingRoundedGeometry(fillWidth, ActualHeight));
            drawingContext.Pop();
        }

        private static Geometry BuildLeadingRoundedGeometry(double width, double height)
        {
            // Capping the radius at half the width keeps both left arcs inside a very narrow fill:
            // width 6 and height 20 give radius 3.
            var radius = Math.Min(height / 2d, width / 2d);
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                // Path order: along the top to the right edge, down it, back along the bottom, a
                // bottom-left arc, up the left side, then a top-left arc closing at the start
                // point.
                context.BeginFigure(new Point(radius, 0), isFilled: true, isClosed: true);
                context.LineTo(new Point(width, 0), isStroked: true, isSmoothJoin: false);
                context.LineTo(new Point(width, height), isStroked: true, isSmoothJoin: false);
                context.LineTo(new Point(radius, height), isStroked: true, isSmoothJoin: false);
                context.ArcTo(
                    new Point(0, height - radius),
                    new Size(radius, radius),
                    rotationAngle: 0,
                    isLargeArc: false,
                    sweepDirection: SweepDirection.Clockwise,
                    isStroked: true,
                    isSmoothJoin: false);
                context.LineTo(new Point(0, radius), isStroked: true, isSmoothJoin: false);
                context.ArcTo(
                    new Point(radius, 0),
                    new Size(radius, radius),
                    rotationAngle: 0,
                    isLargeArc: false,
                    sweepDirection: SweepDirection.Clockwise,
                    isStroked: true,
                    isSmoothJoin: false);
            }
            geometry.Freeze();
            return geometry;
        }

        private static void OnProgressChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            var capsule = (UpdateProgressCapsule)dependencyObject;
            var target = Math.Max(0, Math.Min((double)args.NewValue, 100));

            // Before the first change, or while unloaded, the value is applied at once. Clearing
            // the animation with null is needed first, because an active animation would override
            // the assigned local value.
            if (!capsule.IsLoaded || !capsule.hasRenderedProgress)
            {
                capsule.BeginAnimation(DisplayedProgressProperty, null);
                capsule.DisplayedProgress = target;
                capsule.hasRenderedProgress = true;
                return;
            }

            // Decreases jump instantly: with 60 displayed, a new Progress of 20 shows 20 at once.
            if (target < capsule.DisplayedProgress)
            {
                capsule.BeginAnimation(DisplayedProgressProperty, null);
                capsule.DisplayedProgress = target;
                return;
            }

            // From reads the current effective value, which is the animated one mid-run, so an
            // update during an animation continues from where the bar is. For example, with 30
            // displayed and a target of 50, it animates 30 to 50 over 150 ms.
            var animation = new DoubleAnimation
            {
                From = capsule.DisplayedProgress,
                To = target,
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };

            // SnapshotAndReplace discards any running animation from the current snapshot rather
            // than queuing the new one after it.
            capsule.BeginAnimation(
                DisplayedProgressProperty,
                animation,
                HandoffBehavior.SnapshotAndReplace);
        }
    }
}
