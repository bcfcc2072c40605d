// Stand-in for SharpVectors' FileSvgReader (the SVG renderer is not served here). It renders
// nothing: Read returns a blank drawing the size the SVG's root declares, so images keep their
// layout size and pages run without the renderer.
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using SharpVectors.Renderers.Wpf;

namespace SharpVectors.Converters
{
    public sealed class FileSvgReader : IDisposable
    {
        public FileSvgReader(WpfDrawingSettings settings, bool isEmbedded)
        {
        }

        /// <summary>
        /// Size comes from width and height, else from the last two viewBox numbers, else 0. A
        /// transparent rectangle of that size gives the drawing its bounds; an empty group would
        /// have none.
        /// </summary>
        public DrawingGroup Read(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            double width = 0, height = 0;
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
            {
                reader.MoveToContent();
                if (reader.LocalName != "svg") return null;
                string[] viewBox = (reader.GetAttribute("viewBox") ?? string.Empty)
                    .Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                width = Length(reader.GetAttribute("width"), viewBox, 2);
                height = Length(reader.GetAttribute("height"), viewBox, 3);
            }
            var group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, width, height))));
            return group;
        }

        private static double Length(string value, string[] viewBox, int index)
        {
            double result;
            if (value != null && double.TryParse(value.Replace("px", string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                return Math.Max(0, result);
            if (viewBox.Length == 4 && double.TryParse(viewBox[index], NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                return Math.Max(0, result);
            return 0;
        }

        public void Dispose()
        {
        }
    }
}
