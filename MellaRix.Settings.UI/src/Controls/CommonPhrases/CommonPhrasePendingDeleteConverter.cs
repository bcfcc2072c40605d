/*
 * Returns true only when exactly two values are bound, the first is a Guid, and it equals the
 * second. A null or unset first value gives false.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace MellaRix.Settings.UI.Controls.CommonPhrases
{
    public sealed class CommonPhrasePendingDeleteConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values.Length == 2 && values[0] is Guid && values[0].Equals(values[1]);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
