using System;
using System.Globalization;
using System.Windows.Data;

namespace MellaRix.Settings.UI.Controls.CommonPhrases
{
    public sealed class CommonPhraseCountOverLimitConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The limit defaults to MaxContentLength (5000) and is otherwise parsed with the
            // invariant culture; the result is true only for an int strictly above the limit.
            var limit = parameter == null ? MellaRix.Settings.ViewModels.CommonPhrases.CommonPhraseTextRules.MaxContentLength : System.Convert.ToInt32(parameter, CultureInfo.InvariantCulture);
            return value is int && ((int) value) > limit;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
