/*
 * Draws a fixed, non-interactive illustration of an input method at work: a composition string
 * with a caret above a candidate bar. It is laid out on a 462×120 canvas that the Viewbox scales
 * uniformly. Layers are added in order: a blurred gradient pattern shaped by an SVG opacity mask,
 * a tint, the underlined input text with a caret, then the candidate panel. Colours, opacities and
 * image styles are taken through resource references, so they follow runtime theme dictionary
 * changes. Place, Candidate, ThemedAsset, FixedAsset and AddGradientShape are the building
 * helpers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace MellaRix.Settings.UI.Controls.CommonPhrases
{
    public sealed class CommonPhraseHeader : Viewbox
    {
        public CommonPhraseHeader()
        {
            // Uniform stretch keeps the 462×120 proportions. With hit testing and focus off, the
            // header never takes input.
            Stretch = Stretch.Uniform;
            IsHitTestVisible = false;
            Focusable = false;
            Child = CreateCanvas();
        }

        private static Canvas CreateCanvas()
        {
            // The rounded clip cuts off anything past the canvas edges, including the lower part
            // of the 180-tall pattern and tint.
            Canvas canvas = new Canvas
            {
                Width = 462,
                Height = 120,
                Clip = new RectangleGeometry(new Rect(0, 0, 462, 120), 10, 10)
            };
            // SetResourceReference behaves like a DynamicResource, so the brush is looked up again
            // when theme resources change.
            canvas.SetResourceReference(Panel.BackgroundProperty, "CommonPhraseHeaderPageBrush");

            // The 50-radius blur softens the gradient shapes; the SVG mask, stretched to fill
            // 462×180, then shapes where the pattern shows.
            Canvas pattern = new Canvas
            {
                Width = 462,
                Height = 180,
                Effect = new BlurEffect { Radius = 50 },
                OpacityMask = new ImageBrush(CommonPhraseAssetExtension.Load("header-mask.svg"))
                {
                    Stretch = Stretch.Fill
                }
            };
            canvas.Children.Add(pattern);
            // Each shape is centred in its bounds square. For the first, (284.83764 − 208.516) / 2
            // = 38.16082, so it is placed at about (−33.0, 56.0).
            AddGradientShape(pattern, -71.16114, 17.83886, 284.83764, 208.516, 104.258, 30, "CommonPhraseHeaderGradientBrushA");
            AddGradientShape(pattern, 206.76959, -169.23041, 367.46085, 269, 127, 150, "CommonPhraseHeaderGradientBrushB");

            Border tint = new Border { Width = 462, Height = 180, CornerRadius = new CornerRadius(10) };
            tint.SetResourceReference(Border.BackgroundProperty, "CommonPhraseHeaderTintBrush");
            canvas.Children.Add(tint);

            // TextDecorations.Underline is a frozen shared collection, so it is cloned before its
            // pen is replaced with a semi-transparent 1-wide pen.
            TextDecorationCollection underline = TextDecorations.Underline.Clone();
            underline[0].Pen = new Pen(new SolidColorBrush(Color.FromArgb(0x99, 0x4F, 0x84, 0xFF)), 1);
            TextBlock input = new TextBlock
            {
                Text = "s'j'h",
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                FontWeight = FontWeights.Normal,
                FontSize = 16,
                Height = 20,
                LineHeight = 20,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                TextDecorations = underline
            };
            input.SetResourceReference(TextBlock.ForegroundProperty, "text-0-brush");
            Place(canvas, input, 24, 27);
            // The caret sits just to the right of the input text, at x 54 on the same baseline
            // row.
            Place(canvas, ThemedAsset("CommonPhraseHeaderCaretImageStyle", 2, 19), 54, 27.5);

            // Only the second candidate is selected and so uses the wide stride. The last two get
            // the 0.5 upward text shift.
            StackPanel candidates = new StackPanel { Orientation = Orientation.Horizontal };
            candidates.Children.Add(Candidate("1", "手机号", false));
            candidates.Children.Add(Candidate("2", "手机号：13800138000", true));
            candidates.Children.Add(Candidate("3", "手机盒", false, true));
            candidates.Children.Add(Candidate("4", "说句话", false, true));
            Canvas candidateContainer = new Canvas();
            Place(candidateContainer, candidates, 0, 0);
            Place(candidateContainer, ThemedAsset("CommonPhraseHeaderArrowImageStyle", 20, 20), 511, 5.5);
            // The panel spans 24 to 572 across, wider than the 462 canvas, so its right end,
            // including the arrow at 511 inside it, falls outside the canvas clip.
            Border panel = new Border
            {
                Width = 548,
                Height = 41,
                Padding = new Thickness(4.5),
                CornerRadius = new CornerRadius(11),
                BorderThickness = new Thickness(0.5),
                Child = candidateContainer
            };
            panel.SetResourceReference(Border.BackgroundProperty, "CommonPhraseHeaderPanelBrush");
            panel.SetResourceReference(Border.BorderBrushProperty, "border-0-brush");
            Place(canvas, panel, 24, 52);
            return canvas;
        }

        /// <summary>
        /// A selected candidate is 232 wide with a 199-wide text area and a flash icon at x 221;
        /// others are 84 wide with 57 for text. With bottomPadding the number and text move up 0.5,
        /// so the number sits at y 7 instead of 7.5. The 5 right margin separates neighbours in the
        /// horizontal row.
        /// </summary>
        private static Border Candidate(string number, string text, bool selected, bool bottomPadding = false)
        {
            const double wideStride = 232;
            const double narrowStride = 84;
            double itemStride = selected ? wideStride : narrowStride;
            double verticalShift = bottomPadding ? 0.5 : 0;
            Canvas canvas = new Canvas { Width = itemStride, Height = 31 };
            TextBlock numberText = new TextBlock
            {
                Text = number,
                Width = 9,
                Height = 16,
                FontSize = 15,
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                FontWeight = FontWeights.Normal,
                LineHeight = 16,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                TextAlignment = TextAlignment.Center
            };
            numberText.SetResourceReference(TextBlock.ForegroundProperty,
                selected ? "SettingsSelectedTextBrush" : "CommonPhraseHeaderCandidateNumberBrush");
            Place(canvas, numberText, 7, 7.5 - verticalShift);

            TextBlock word = new TextBlock
            {
                Text = text,
                Width = selected ? 199 : 57,
                Height = 24,
                FontSize = 19,
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                FontWeight = FontWeights.Normal,
                LineHeight = 24,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight
            };
            word.SetResourceReference(TextBlock.ForegroundProperty,
                selected ? "SettingsSelectedTextBrush" : "CommonPhraseHeaderCandidateTextBrush");
            Place(canvas, word, 19, 3 - verticalShift);
            if (selected)
            {
                Place(canvas, FixedAsset("header-chat-flash.svg", 8, 8), 221, 3);
            }

            Border root = new Border
            {
                Width = itemStride,
                Height = 31,
                MinWidth = 48,
                Margin = new Thickness(0, 0, 5, 0),
                CornerRadius = new CornerRadius(7),
                Child = canvas
            };
            if (selected)
            {
                root.SetResourceReference(Border.BackgroundProperty, "SettingsAccentBrush");
            }
            else
            {
                // A transparent background keeps unselected items visually flat.
                root.Background = Brushes.Transparent;
            }
            return root;
        }

        /// <summary>
        /// For the caret style the image is given swapped sizes and turned 90°. A 2×19 request
        /// becomes a 19×2 image that occupies 2×19 after the layout transform, wrapped in a Grid of
        /// that size. Other keys return the plain image. In both cases the style from the resource
        /// key supplies the source.
        /// </summary>
        private static FrameworkElement ThemedAsset(string styleKey, double width, double height)
        {
            bool rotated = styleKey == "CommonPhraseHeaderCaretImageStyle";
            Image image = new Image
            {
                Width = rotated ? height : width,
                Height = rotated ? width : height,
                Stretch = Stretch.Fill
            };
            image.SetResourceReference(FrameworkElement.StyleProperty, styleKey);
            if (!rotated)
            {
                return image;
            }
            image.LayoutTransform = new RotateTransform(90);
            return new Grid { Width = width, Height = height, Children = { image } };
        }

        /// <summary>
        /// Unlike ThemedAsset, the source is loaded once from the named file and does not follow
        /// theme changes.
        /// </summary>
        private static FrameworkElement FixedAsset(string file, double width, double height)
        {
            return new Image
            {
                Source = CommonPhraseAssetExtension.Load(file),
                Width = width,
                Height = height,
                Stretch = Stretch.Fill
            };
        }

        /// <summary>
        /// Sets the canvas coordinates and then adds the element, so every element placed here is
        /// positioned before it joins the canvas.
        /// </summary>
        private static void Place(Canvas canvas, UIElement element, double x, double y)
        {
            Canvas.SetLeft(element, x);
            Canvas.SetTop(element, y);
            canvas.Children.Add(element);
        }

        /// <summary>
        /// Builds a square of side size with the given corner radius. It is flipped vertically and
        /// then rotated about its centre. It is centred in a bounds-sized square whose top-left is
        /// (x, y), and its opacity comes from a shared resource.
        /// </summary>
        private static void AddGradientShape(Canvas canvas, double x, double y, double bounds, double size, double radius, double rotation, string brushKey)
        {
            TransformGroup transforms = new TransformGroup();
            transforms.Children.Add(new ScaleTransform(1, -1));
            transforms.Children.Add(new RotateTransform(rotation));
            Border shape = new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(radius),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = transforms
            };
            shape.SetResourceReference(Border.BackgroundProperty, brushKey);
            shape.SetResourceReference(UIElement.OpacityProperty, "CommonPhraseHeaderGradientOpacity");
            Place(canvas, shape, x + (bounds - size) / 2, y + (bounds - size) / 2);
        }
    }
}
