/*
 * Turns a bare SVG filename into a frozen, cached WPF ImageSource, either from XAML through the
 * markup extension or from code through the static Load. ProvideValue only forwards File to Load,
 * so both paths share one process-wide cache keyed by the exact filename. Load reads the SVG from
 * the assembly's Assets/CommonPhrases pack resource and converts it to a DrawingGroup with
 * SharpVectors. For the names in ViewportCanvasAssets, it also lays the drawing over a transparent
 * 14×14 rectangle. The first successful load of a name is what every later call with that name
 * returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

namespace MellaRix.Settings.UI.Controls.CommonPhrases
{
    public sealed class CommonPhraseAssetExtension : MarkupExtension
    {
        /// <summary>
        /// Uses the default ordinal string comparison on the name exactly as passed. Entries are
        /// never removed, and a load that throws adds nothing, so the next call tries again.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> Cache = new Dictionary<string, ImageSource>();

        public string File { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return Load(File);
        }

        public static ImageSource Load(string file)
        {
            // Rejecting any slash or backslash keeps the name inside the CommonPhrases folder, so
            // a value like 'icons/trash.svg' throws instead of resolving elsewhere.
            if (string.IsNullOrEmpty(file) || file.IndexOfAny(new[] { '/', '\\' }) >= 0)
                throw new ArgumentException("A packaged common phrase asset filename is required.", "file");

            ImageSource cached;
            if (Cache.TryGetValue(file, out cached)) return cached;

            var resource = Application.GetResourceStream(new Uri(
                "/MellaRix.Settings.UI;component/Assets/CommonPhrases/" + file,
                UriKind.Relative));
            if (resource == null)
                throw new InvalidOperationException("Missing common phrase asset: " + file);

            using (resource.Stream)
            {
                var settings = new WpfDrawingSettings
                {
                    IncludeRuntime = false,
                    TextAsGeometry = false,
                    OptimizePath = true
                };

                using (var reader = new FileSvgReader(settings, false))
                {
                    DrawingGroup drawing = reader.Read(resource.Stream);
                    if (drawing == null)
                        throw new InvalidOperationException("Invalid common phrase SVG: " + file);

                    // 指定图标下方叠加一个透明 14×14 底板，使图标按完整画布区域等比显示。
                    if (ViewportCanvasAssets.Contains(file))
                    {
                        drawing = new DrawingGroup
                        {
                            Children =
                            {
                                new GeometryDrawing(
                                    Brushes.Transparent,
                                    null,
                                    new RectangleGeometry(new Rect(0, 0, 14, 14))),
                                drawing
                            }
                        };
                    }

                    var image = new DrawingImage(drawing);
                    // A frozen image can be shared by every element that gets it from the cache,
                    // including across threads.
                    if (image.CanFreeze) image.Freeze();
                    Cache.Add(file, image);
                    return image;
                }
            }
        }
        /// <summary>
        /// Matching is ordinal and case-sensitive, so 'Trash.svg' would not get the 14×14 backing
        /// canvas.
        /// </summary>
        private static readonly HashSet<string> ViewportCanvasAssets =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "trash.svg",
                "phrase.svg",
                "phrase-dark.svg",
                "trash-confirm.svg"
            };
    }
}
