/*
 * Turns asset file names into frozen image sources from the assembly's SuperTransfer asset folder,
 * either from XAML as a markup extension or from code. File names ending in ".svg" are converted
 * to a DrawingImage through SharpVectors, and every other name is decoded as a bitmap. Results are
 * cached in one static dictionary, so repeated requests return the same instance. LoadFramed
 * builds on Load by placing a drawing on a transparent square canvas and caches that result under
 * a separate key.
 */
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MellaRix.Settings.UI.Controls;

public sealed class SuperTransferAssetExtension : MarkupExtension
{
    /// <summary>
    /// Shared by Load and LoadFramed; entries are never removed, and framed entries use a
    /// "file|size" key.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, ImageSource> Cache = new();

    public string File { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) => Load(File);

    public static ImageSource LoadFramed(string file, double canvasSize)
    {
        var source = Load(file);
        // Bitmaps come back unframed and are not stored under a framed key.
        if (!(source is DrawingImage drawing)) return source;
        // Invariant formatting keeps keys culture-independent, e.g. "icon.svg|24.5" rather than
        // "icon.svg|24,5".
        var cacheKey = file + "|" + canvasSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (Cache.TryGetValue(cacheKey, out var cached)) return cached;
        // A DrawingImage sizes itself to the bounds of its content, so the transparent square at
        // the origin gives the image at least a canvasSize square with the drawing placed in its
        // coordinates.
        var framed = new DrawingImage(new DrawingGroup
        {
            Children =
            {
                new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, canvasSize, canvasSize))),
                drawing.Drawing
            }
        });
        framed.Freeze();
        Cache.Add(cacheKey, framed);
        return framed;
    }

    public static ImageSource Load(string file)
    {
        if (Cache.TryGetValue(file, out var cached)) return cached;
        var uri = new Uri("/MellaRix.Settings.UI;component/Assets/SuperTransfer/" + file, UriKind.Relative);
        ImageSource result;
        // The comparison is ordinal and case-sensitive, so "x.SVG" goes down the bitmap path.
        if (file.EndsWith(".svg", StringComparison.Ordinal))
        {
            // When the resource is missing, an exception is thrown and nothing is cached, so the
            // next call tries again.
            var resource = System.Windows.Application.GetResourceStream(uri) ?? throw new InvalidOperationException("Missing super transfer asset");
            using (resource.Stream)
            using (var reader = new SharpVectors.Converters.FileSvgReader(new SharpVectors.Renderers.Wpf.WpfDrawingSettings
            {
                IncludeRuntime = false,
                TextAsGeometry = false,
                OptimizePath = true
            }, false))
            {
                result = new DrawingImage(reader.Read(resource.Stream));
            }
        }
        else
        {
            var resource = System.Windows.Application.GetResourceStream(uri) ?? throw new InvalidOperationException("Missing super transfer bitmap");
            using (resource.Stream)
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes all pixels during EndInit, which lets the stream be disposed when
                // the using block ends.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = resource.Stream;
                bitmap.EndInit();
                result = bitmap;
            }
        }
        if (result.CanFreeze) result.Freeze();
        Cache.Add(file, result);
        return result;
    }
}
