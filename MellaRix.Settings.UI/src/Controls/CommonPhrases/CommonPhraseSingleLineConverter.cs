/*
 * Flattens text to one line for display. Every run of CR, LF, line-separator or
 * paragraph-separator characters becomes a single space, so "a\r\n\nb" becomes "a b"; tabs and
 * existing spaces are kept. Null or non-string input yields an empty string.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows.Data;

namespace MellaRix.Settings.UI.Controls.CommonPhrases
{
    public sealed class CommonPhraseSingleLineConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string ?? string.Empty;
            if (text.Length == 0) return text;

            var builder = new StringBuilder(text.Length);
            // Only line breaks set this flag, so an ordinary space followed by a newline still
            // yields two spaces.
            var previousWasSpace = false;
            foreach (var character in text)
            {
                if (character == '\r' || character == '\n' || character == '\u2028' || character == '\u2029')
                {
                    if (!previousWasSpace) builder.Append(' ');
                    previousWasSpace = true;
                }
                else
                {
                    builder.Append(character);
                    previousWasSpace = false;
                }
            }
            return builder.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
