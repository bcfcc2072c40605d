/*
 * Provides display pieces for a saved-phrases list. A markup extension loads packaged SVG icons
 * into cached, frozen images. Value converters handle pill corners, matching an item pending
 * delete, single-line previews and over-limit counts. The checkboxes raise Click when toggled by
 * anything other than a click. The icon cache is static, so each file is parsed once and shared by
 * every binding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using MellaRix.Settings.UI.Themes;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

namespace MellaRix.Settings.UI.Controls.CommonPhrases
{
    public sealed class CommonPhraseAssetExtension : System.Windows.Markup.MarkupExtension
    {
        private static readonly Dictionary<string, ImageSource> Cache = new Dictionary<string, ImageSource>();
        /// <summary>
        /// These icons are placed on a fixed 14×14 canvas instead of being sized to their drawn
        /// shapes.
        /// </summary>
        private static readonly HashSet<string> ViewportCanvasAssets = new HashSet<string>(StringComparer.Ordinal)
        {
            "trash.svg", "phrase.svg", "phrase-dark.svg", "trash-confirm.svg"
        };
        public string File { get; set; }
        public override object ProvideValue(IServiceProvider serviceProvider) => Load(File);

        public static ImageSource Load(string file)
        {
            // Only bare file names are accepted; an empty name or any path separator throws.
            if (string.IsNullOrEmpty(file) || file.IndexOfAny(new[] { '/', '\\' }) >= 0)
                throw new ArgumentException(@"A packaged common phrase asset filename is required.", nameof(file));
            if (Cache.TryGetValue(file, out var cached)) return cached;
            var stream = Application.GetResourceStream(new Uri("/MellaRix.Settings.UI;component/Assets/CommonPhrases/" + file, UriKind.Relative));
            if (stream == null) throw new InvalidOperationException("Missing common phrase asset: " + file);
            using (stream.Stream)
            {
                var settings = new WpfDrawingSettings { IncludeRuntime = false, TextAsGeometry = false, OptimizePath = true };
                using (var reader = new FileSvgReader(settings, false))
                {
                    var group = reader.Read(stream.Stream);
                    if (group == null) throw new InvalidOperationException("Invalid common phrase SVG: " + file);
                    if (ViewportCanvasAssets.Contains(file))
                    {
                        // A transparent 14×14 rectangle drawn first makes the image bounds cover
                        // the whole canvas. The icon then keeps its offset instead of being
                        // cropped to its path extents.
                        group = new DrawingGroup
                        {
                            Children =
                            {
                                new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 14, 14))),
                                group
                            }
                        };
                    }
                    var source = new DrawingImage(group);
                    if (source.CanFreeze) source.Freeze();
                    // An entry is added only after a successful load; a throw leaves nothing
                    // cached, so the next call tries again.
                    Cache.Add(file, source);
                    return source;
                }
            }
        }
    }

    public sealed class CommonPhrasePillRadiusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The corner radius is half the height, which makes a pill. Example: 30 gives 15; a
            // value that is not a double, or is not above zero, uses 24 and gives 12.
            double height = value is double d && d > 0 ? d : 24;
            return new CornerRadius(height / 2);
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public sealed class CommonPhrasePendingDeleteConverter : IMultiValueConverter
    {
        /// <summary>
        /// True only when there are exactly two values and the first is a Guid equal to the second;
        /// unset or null values give false.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
            values.Length == 2 && values[0] is Guid && values[0].Equals(values[1]);
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public sealed class CommonPhraseSingleLineConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var source = value as string ?? string.Empty;
            if (source.Length == 0) return source;
            var result = new StringBuilder(source.Length);
            var previousBreak = false;
            foreach (var character in source)
            {
                // CR, LF and the Unicode line and paragraph separators all count as breaks. A run
                // of them becomes one space: "a\r\n\nb" becomes "a b", and a leading break leaves
                // a leading space.
                var lineBreak = character == '\r' || character == '\n' || character == '\u2028' || character == '\u2029';
                if (lineBreak)
                {
                    if (!previousBreak) result.Append(' ');
                    previousBreak = true;
                }
                else
                {
                    result.Append(character);
                    previousBreak = false;
                }
            }
            return result.ToString();
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public sealed class CommonPhraseCountOverLimitConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // With no parameter the limit is 5000; a parameter is converted with the invariant
            // culture. Example: 5001 gives true, 5000 gives false, and a value that is not an int
            // gives false.
            int limit = parameter == null ? 5000 : System.Convert.ToInt32(parameter, CultureInfo.InvariantCulture);
            return value is int count && count > limit;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// This override never calls base.OnToggle, so the box does not flip its own IsChecked. Its
    /// state must come from a binding or code, and a click only raises Click.
    /// </summary>
    public class CommonPhraseSelectionCheckBox : CheckBox
    {
        private bool processingClick;

        protected override void OnClick()
        {
            if (!IsEnabled)
                return;

            // Marks a toggle that comes from a real click, so OnToggle does not raise a second
            // Click.
            processingClick = true;
            try
            {
                base.OnClick();
            }
            finally
            {
                processingClick = false;
            }
        }

        protected override void OnToggle()
        {
            // Toggles from outside a click, such as UI Automation, raise Click so they follow the
            // same path. During a click, base.OnClick raises Click itself.
            if (IsEnabled && !processingClick)
                RaiseEvent(new RoutedEventArgs(ClickEvent, this));
        }
    }

    /// <summary>
    /// Inherits all behaviour unchanged from CommonPhraseSelectionCheckBox.
    /// </summary>
    public sealed class CommonPhraseSelectAllCheckBox : CommonPhraseSelectionCheckBox
    {
    }
}
