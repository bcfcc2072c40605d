/*
 * Maps a 0..100 progress value to a pixel width as a share of a button width. The width comes from
 * the converter parameter, or is 68 when the parameter is missing or not a number.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace MellaRix.Settings.UI.Controls
{
    public sealed class UpdateProgressWidthConverter : IValueConverter
    {
        private const double DefaultButtonWidth = 68d;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double progress;
            try
            {
                progress = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                // Any value that cannot be converted counts as 0, so the width collapses instead
                // of the binding failing.
                progress = 0;
            }

            progress = Math.Max(0, Math.Min(progress, 100));

            if (parameter is null
                || !double.TryParse(
                    parameter.ToString(),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var buttonWidth))
            {
                buttonWidth = DefaultButtonWidth;
            }

            // Example: progress 25 with parameter "120" gives 30; with no parameter it gives 17.
            return buttonWidth * progress / 100d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings are supported.
            throw new NotSupportedException();
        }
    }
}
