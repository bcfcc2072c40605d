/*
 * A one-way multi-binding converter that produces an opaque text brush. It takes values in the
 * order selected foreground, page background, selected background. The selected foreground is
 * blended over the selected background, which is first blended over the page background colour.
 * Each channel is blended by effective alpha (colour alpha / 255 × brush opacity) and rounded away
 * from zero. For example, 255 over 0 at alpha 0.6 gives 153. The result is always fully opaque and
 * frozen.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace MellaRix.Settings.UI.Controls.CommonPhrases
{
    public sealed class CommonPhraseTextBrushConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            SolidColorBrush selectedForeground;
            SolidColorBrush pageBackground;
            SolidColorBrush selectedBackground;
            // UnsetValue is returned unless there are exactly three SolidColorBrush values and the
            // selected background is fully opaque in both colour alpha and brush opacity, in which
            // case blending it over the page colour leaves it unchanged.
            if (values == null || values.Length != 3 ||
                (selectedForeground = values[0] as SolidColorBrush) == null ||
                (pageBackground = values[1] as SolidColorBrush) == null ||
                (selectedBackground = values[2] as SolidColorBrush) == null ||
                selectedBackground.Color.A != 255 ||
                selectedBackground.Opacity != 1)
            {
                return DependencyProperty.UnsetValue;
            }

            return Compose(selectedForeground, Over(selectedBackground, pageBackground.Color));
        }

        internal static SolidColorBrush Compose(SolidColorBrush foreground, Color background)
        {
            SolidColorBrush brush = new SolidColorBrush(Over(foreground, background));
            brush.Freeze();
            return brush;
        }

        private static Color Over(SolidColorBrush foreground, Color background)
        {
            double alpha = foreground.Color.A / 255.0 * foreground.Opacity;
            return Color.FromRgb(
                Blend(foreground.Color.R, background.R, alpha),
                Blend(foreground.Color.G, background.G, alpha),
                Blend(foreground.Color.B, background.B, alpha));
        }

        private static byte Blend(byte foreground, byte background, double alpha)
        {
            return (byte)Math.Round(
                foreground * alpha + background * (1 - alpha),
                MidpointRounding.AwayFromZero);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Only the one-way direction is supported.
            throw new NotSupportedException();
        }
    }
}
