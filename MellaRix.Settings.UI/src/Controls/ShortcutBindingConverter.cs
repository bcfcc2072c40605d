using System;
using System.Globalization;
using System.Windows.Data;
using MellaRix.Settings.ViewModels.Shortcut;

namespace MellaRix.Settings.UI.Controls
{
    public sealed class ShortcutBindingConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // A saved binding's modifier flags and key code, in that order, give the combo that a
            // ShortcutInputBox shows.
            return values.Length == 2 && values[0] is int modifierFlags && values[1] is int keyCode
                ? ShortcutComboModel.FromBinding(modifierFlags, keyCode)
                : null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
