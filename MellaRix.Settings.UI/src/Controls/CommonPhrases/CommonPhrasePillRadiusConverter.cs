/*
 * Turns a height into a CornerRadius of half that height, so a 24-high element gets radius 12 with
 * semicircular ends. Non-double, zero, negative or NaN input falls back to 24, giving radius 12.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MellaRix.Settings.UI.Controls.CommonPhrases
{
    public sealed class CommonPhrasePillRadiusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double height = value is double ? (double) value : 24;
            if (!(height > 0)) height = 24;
            return new CornerRadius(height / 2);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
