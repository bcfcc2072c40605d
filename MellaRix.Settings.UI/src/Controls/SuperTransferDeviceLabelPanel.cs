/*
 * Lays out exactly two children on one row: the first child (text) at the left and the second
 * (pill) right after it. The pill is measured at the full width and keeps its desired width, and
 * the text gets what remains. With 200 available and a 60-wide pill, the text is measured at 140;
 * if it wants 100, the pill is placed at x=100. With any other child count, measure returns an
 * empty size and no child is arranged.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MellaRix.Settings.UI.Controls;

public sealed class SuperTransferDeviceLabelPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        if (InternalChildren.Count != 2) return default;
        var text = InternalChildren[0];
        var pill = InternalChildren[1];
        pill.Measure(availableSize);
        var textWidth = Math.Max(0, availableSize.Width - pill.DesiredSize.Width);
        text.Measure(new Size(textWidth, availableSize.Height));
        return new Size(
            Math.Min(availableSize.Width, text.DesiredSize.Width + pill.DesiredSize.Width),
            Math.Max(text.DesiredSize.Height, pill.DesiredSize.Height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (InternalChildren.Count != 2) return finalSize;
        var text = InternalChildren[0];
        var pill = InternalChildren[1];
        // The pill is capped at the final width, and the text is capped to the remaining space,
        // never below zero.
        var pillWidth = Math.Min(pill.DesiredSize.Width, finalSize.Width);
        var textWidth = Math.Min(text.DesiredSize.Width, Math.Max(0, finalSize.Width - pillWidth));
        text.Arrange(new Rect(0, 0, textWidth, finalSize.Height));
        pill.Arrange(new Rect(textWidth, 0, pillWidth, finalSize.Height));
        return finalSize;
    }
}
