/*
 * A tooltip that places itself centred horizontally above its target, with a 4-unit gap scaled by
 * the target's measured size ratio or by the device transform.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MellaRix.Settings.UI.Controls.CommonPhrases
{
    public sealed class CommonPhraseToolTip : ToolTip
    {
        public CommonPhraseToolTip()
        {
            CustomPopupPlacementCallback = delegate(Size popupSize, Size targetSize, Point offset)
            {
                double scale = 1.0;
                if (PlacementTarget != null)
                {
                    if (PlacementTarget.RenderSize.Height > 0)
                    {
                        // The scale is the ratio of the size the callback receives to the target's
                        // layout height. A 30-high target reported as 45 gives 1.5 and a 6 gap.
                        scale = targetSize.Height / PlacementTarget.RenderSize.Height;
                    }
                    else
                    {
                        PresentationSource source = PresentationSource.FromVisual(PlacementTarget);
                        if (source != null && source.CompositionTarget != null)
                        {
                            // With a zero layout height, the horizontal device transform factor is
                            // used instead.
                            scale = source.CompositionTarget.TransformToDevice.M11;
                        }
                    }
                }

                // A negative y puts the whole popup above the target; the x value centres it on
                // the target's width.
                return new[]
                {
                    new CustomPopupPlacement(
                        new Point(
                            (targetSize.Width - popupSize.Width) / 2.0 + offset.X,
                            -popupSize.Height - 4.0 * scale + offset.Y),
                        PopupPrimaryAxis.None)
                };
            };
        }
    }
}
