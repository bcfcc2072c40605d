/*
 * Renders one of two embedded SVG icons, chosen by ThemeManager.IsDark, as the Image source. It
 * redraws whenever the theme changes while the control is in the visual tree. It subscribes on
 * load and unsubscribes on unload. If the asset cannot be found or parsed, the current source is
 * left unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MellaRix.Settings.UI.Themes;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

namespace MellaRix.Settings.UI.Controls
{
    /// <summary>
    /// 文本整理侧边栏图标，按深浅主题切换 assets/icon_text_organize_*.svg
    /// </summary>
    public sealed class TextOrganizeSidebarIcon : Image
    {
        public TextOrganizeSidebarIcon()
        {
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // Drawn at construction so the icon has a source before it is first loaded.
            Refresh();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing the handler before adding it keeps a single handler even when Loaded fires
            // more than once.
            ThemeManager.ThemeChanged -= OnThemeChanged;
            ThemeManager.ThemeChanged += OnThemeChanged;
            Refresh();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaching lets the static event release the control once it leaves the tree.
            ThemeManager.ThemeChanged -= OnThemeChanged;
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            Refresh();
        }

        private void Refresh()
        {
            try
            {
                var iconName = ThemeManager.IsDark
                    ? "icon_text_organize_dark.svg"
                    : "icon_text_organize_light.svg";
                var resourceInfo = Application.GetResourceStream(
                    new Uri($"/MellaRix.Settings.UI;component/Assets/{iconName}", UriKind.Relative));
                // A missing resource returns early and keeps whatever icon was drawn before.
                if (resourceInfo == null)
                    return;
                using (var stream = resourceInfo.Stream)
                {
                    var drawingSettings = new WpfDrawingSettings
                    {
                        IncludeRuntime = false,
                        TextAsGeometry = false,
                        OptimizePath = true
                    };
                    using (var reader = new FileSvgReader(drawingSettings, false))
                    {
                        var svgDrawing = reader.Read(stream);
                        if (svgDrawing == null)
                            return;
                        // 透明底 + 与图标像素尺寸一致
                        var canvas = new DrawingGroup { Children = { new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 20, 20))), svgDrawing } };
                        // The transparent 20×20 rectangle in the canvas makes the drawing's bounds
                        // cover the whole box. The Image then scales that box rather than only the
                        // area the SVG actually paints, so the icon keeps its offset.
                        var drawingImage = new DrawingImage(canvas);
                        // Frozen so the drawing is read-only and can be rendered without change
                        // tracking.
                        drawingImage.Freeze();
                        Source = drawingImage;
                    }
                }
            }
            catch (Exception)
            {
                // 资源缺失时保持空白
            }
        }
    }
}
