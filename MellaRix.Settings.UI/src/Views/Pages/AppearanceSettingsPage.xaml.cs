/*
 * Code-behind for an appearance settings page that handles three things: a theme-mode popup menu,
 * a font-size slider with a custom-drawn active track, and a preview that switches between seven
 * stacked images, one per font level. Assets are loaded from embedded PNG and SVG resources,
 * picked by the current theme and display DPI. On page load the code detects DPI, finds named
 * elements, subscribes to ThemeChanged and loads images. When the slider loads, it hooks its
 * template parts and builds the preview layers. Slider changes redraw the track and swap the
 * visible layer at once, but the bound value is written back only when a mouse gesture ends, a
 * navigation key is released, or the page unloads.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Resources;
using MellaRix.Settings.ViewModels.Appearance;
using MellaRix.Settings.UI.Themes;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

namespace MellaRix.Settings.UI.Views.Pages
{
    public partial class AppearanceSettingsPage : UserControl
    {
        /// <summary>
        /// Resolved by name on the first page load and kept across later loads, so its Loaded
        /// handler is attached only once.
        /// </summary>
        private Slider _fontSizeSlider;
        private Border _trackActive;
        private FrameworkElement _activeTickClipper;
        private ContentControl _previewImage;
        private Image _previewBgImage;
        private Image _statusBgImage;
        private Image _statusFgImage;
        private Grid _previewLayerHost;
        /// <summary>
        /// Indexed by font level minus one, so level 1 uses slot 0 and level 7 uses slot 6; the
        /// same mapping applies to the layers and heights below.
        /// </summary>
        private readonly ImageSource[] _previewDrawings = new ImageSource[7];
        private readonly Image[] _previewLayers = new Image[7];
        private static readonly double[] PreviewHeights = new[] { 63d, 67d, 74d, 79d, 87d, 93d, 101d };
        /// <summary>
        /// A value of -1 means no preview layer has been made visible yet.
        /// </summary>
        private int _visiblePreviewIndex = -1;
        /// <summary>
        /// Reused after a theme change so the preview shows the same level again; it is recorded
        /// even before the preview exists.
        /// </summary>
        private double _lastPreviewValue = 1;
        /// <summary>
        /// Becomes true only once both slider template parts have been found; until then, track
        /// updates are ignored.
        /// </summary>
        private bool _sliderInitialized;
        private string _dpiSuffix;
        private double _dpiScale;
        /// <summary>
        /// Set on every value step and cleared by CommitFontLevel, so the binding source is written
        /// once per gesture instead of once per step.
        /// </summary>
        private bool _fontLevelCommitPending;

        public AppearanceSettingsPage()
        {
            InitializeComponent();
            Loaded += OnPageLoaded;
            Unloaded += OnPageUnloaded;
        }

        private void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            // DPI is read here rather than in the constructor because PresentationSource exists
            // only once the control is in a connected visual tree.
            DetectDpi();
            if (_fontSizeSlider == null)
            {
                _fontSizeSlider = FindName("FontSizeSlider") as Slider;
                if (_fontSizeSlider != null)
                    _fontSizeSlider.Loaded += OnSliderLoaded;
            }
            _previewBgImage = FindName("PreviewBgImage") as Image;
            _statusBgImage = FindName("StatusBgImage") as Image;
            _statusFgImage = FindName("StatusFgImage") as Image;
            // ThemeChanged is static and Loaded can fire again after an unload, so removing before
            // adding keeps the page from being subscribed twice.
            ThemeManager.ThemeChanged -= OnThemeChanged;
            ThemeManager.ThemeChanged += OnThemeChanged;
            RefreshAllImages();
        }

        private void OnPageUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaching lets the static event stop holding a reference to this page while it is
            // off screen.
            ThemeManager.ThemeChanged -= OnThemeChanged;
            // Writes back a slider value that was changed but never committed, for example one set
            // by a click without a release on the slider.
            CommitFontLevel(_fontSizeSlider);
        }

        private void ThemeModeButton_Click(object sender, RoutedEventArgs e)
        {
            PositionPopup(ThemeModePopup, ThemeModeButton);
            // Marking the click handled stops it from bubbling further after the popup opens.
            e.Handled = true;
        }

        private void OnSelectSystemMode(object sender, RoutedEventArgs e)
        {
            SelectMode("system");
        }

        private void OnSelectLightMode(object sender, RoutedEventArgs e)
        {
            SelectMode("light");
        }

        private void OnSelectDarkMode(object sender, RoutedEventArgs e)
        {
            SelectMode("dark");
        }

        private void SelectMode(string mode)
        {
            var viewModel = DataContext as AppearanceSettingsViewModel;
            if (viewModel != null)
                viewModel.ThemeMode = mode;
            // The theme is applied immediately, not only stored on the view model.
            ThemeManager.SetPreference(ThemeManager.ParsePreference(mode));
            if (ThemeModePopup != null)
                ThemeModePopup.IsOpen = false;
        }

        /// <summary>
        /// Opens the popup above the target with its right edge aligned to the target's right edge.
        /// Example: target width 100, child right margin 10, popup 200×80, top margin 8, scale 1
        /// gives x = 110 − 200 − 15 = −105 and y = −80 − 8 − 6 = −94.
        /// </summary>
        private static void PositionPopup(Popup popup, FrameworkElement target)
        {
            if (popup == null || target == null)
                return;

            // Forces a layout pass so the target's size is current before the placement callback
            // reads it.
            target.UpdateLayout();
            var child = popup.Child as FrameworkElement;

            if (child != null)
            {
                popup.PlacementTarget = target;
                popup.Placement = PlacementMode.Custom;
                popup.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
                {
                    const double MenuRightGap = 15.0;
                    const double BubbleAboveGap = 6.0;

                    double scaleX = 1.0;
                    // This is the ratio of the popup size passed to the callback to the child's
                    // own layout width. It stays 1 while the child has not been laid out yet,
                    // which avoids a divide by zero.
                    if (child.RenderSize.Width > 0)
                        scaleX = popupSize.Width / child.RenderSize.Width;

                    double layoutMarginRight = child.Margin.Right;

                    double targetRightEdge = targetSize.Width + layoutMarginRight;
                    double popupX = targetRightEdge - popupSize.Width - MenuRightGap;
                    double popupY = -popupSize.Height
                        - (child.Margin.Top * scaleX)
                        - BubbleAboveGap;

                    return new[]
                    {
                        new CustomPopupPlacement(new Point(popupX, popupY), PopupPrimaryAxis.None)
                    };
                };
            }

            // If the child is not a FrameworkElement, the popup opens using whatever placement it
            // already had.
            popup.IsOpen = true;
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            RefreshAllImages();
        }

        private void RefreshAllImages()
        {
            // The same themed background bitmap is used for both the preview and the status area.
            var previewBg = LoadThemeAwareDpiImage("appearance_show_bg");
            if (_previewBgImage != null)
                _previewBgImage.Source = previewBg;
            if (_statusBgImage != null)
                _statusBgImage.Source = previewBg;

            ApplyStatusForeground();

            // Preview drawings are reloaded only after OnSliderLoaded has found the preview
            // control; before that, UpdatePreviewImage loads them lazily.
            if (_previewImage != null)
            {
                LoadPreviewDrawings();
                UpdatePreviewImage(_lastPreviewValue);
            }
        }

        private void LoadPreviewDrawings()
        {
            for (int i = 0; i < _previewDrawings.Length; i++)
            {
                // Asset names are numbered from 1, so slot i loads "appearance_show_" followed by
                // i + 1.
                var source = LoadThemeAwareSvg("appearance_show_" + (i + 1));
                _previewDrawings[i] = RasterizeForCurrentDpi(source);
                if (_previewLayers[i] != null)
                    _previewLayers[i].Source = _previewDrawings[i];
            }
        }

        /// <summary>
        /// Renders a vector image into a bitmap sized in device pixels, so it maps one to one onto
        /// the screen while keeping its size in device-independent units. Example: a 120×40 drawing
        /// at scale 1.5 becomes 180×60 pixels at 144 dpi. Frozen results can be shared and cached
        /// in the array.
        /// </summary>
        private ImageSource RasterizeForCurrentDpi(ImageSource source)
        {
            // A null source, or one with no size, is returned unchanged, so null stays null.
            if (source == null || source.Width <= 0 || source.Height <= 0)
                return source;

            // Falls back to 1 if DetectDpi has not yet stored a positive scale.
            double dpiScale = _dpiScale > 0 ? _dpiScale : 1.0;
            int pixelWidth = Math.Max(1, (int)Math.Ceiling(source.Width * dpiScale));
            int pixelHeight = Math.Max(1, (int)Math.Ceiling(source.Height * dpiScale));
            var rasterized = new RenderTargetBitmap(
                pixelWidth,
                pixelHeight,
                96.0 * dpiScale,
                96.0 * dpiScale,
                PixelFormats.Pbgra32);
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.DrawImage(source, new Rect(0, 0, source.Width, source.Height));
            }
            rasterized.Render(visual);
            rasterized.Freeze();
            return rasterized;
        }

        private void ApplyStatusForeground()
        {
            if (_statusFgImage == null)
                return;

            // The status icon is left as a vector drawing, not rasterized, and the element is
            // sized to the drawing's natural width and height.
            var status = LoadThemeAwareSvg("appearance_status");
            _statusFgImage.Source = status;
            if (status != null && status.Width > 0 && status.Height > 0)
            {
                _statusFgImage.Width = status.Width;
                _statusFgImage.Height = status.Height;
                _statusFgImage.Stretch = Stretch.Uniform;
            }
        }

        private void DetectDpi()
        {
            _dpiScale = 1.0;
            var source = PresentationSource.FromVisual(this);
            if (source != null && source.CompositionTarget != null)
            {
                // M11 is the horizontal device scale. For example, 150% display scaling gives 1.5.
                _dpiScale = source.CompositionTarget.TransformToDevice.M11;
            }
            // Any scale above 1, including 1.25, selects the "@2x" bitmaps.
            _dpiSuffix = _dpiScale > 1.0 ? "@2x" : "";
        }

        /// <summary>
        /// Builds names such as "appearance_show_bg@2x_dark". Unlike the SVG loader, it has no
        /// fallback to the light variant, so a missing asset yields null.
        /// </summary>
        private BitmapImage LoadThemeAwareDpiImage(string baseName)
        {
            string suffix = ThemeManager.IsDark ? "_dark" : "_light";
            return TryLoadPng(baseName + _dpiSuffix + suffix);
        }

        /// <summary>
        /// Returns null when the resource is missing or any step throws.
        /// </summary>
        private static BitmapImage TryLoadPng(string name)
        {
            try
            {
                var uri = new Uri("/MellaRix.Settings.UI;component/Assets/" + name + ".png", UriKind.Relative);
                var resource = Application.GetResourceStream(uri);
                if (resource == null || resource.Stream == null)
                    return null;
                using (resource.Stream)
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the bitmap stays usable
                    // after the stream is disposed below.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = resource.Stream;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Parses an SVG resource from this assembly's Assets folder into a DrawingImage, and
        /// returns null if the resource is missing, cannot be parsed, or any step throws.
        /// </summary>
        private static ImageSource LoadSvg(string baseName)
        {
            string resourcePath = "/MellaRix.Settings.UI;component/Assets/" + baseName + ".svg";
            try
            {
                var resource = Application.GetResourceStream(
                    new Uri(resourcePath, UriKind.Relative));
                if (resource == null || resource.Stream == null)
                    return null;
                using (resource.Stream)
                {
                    var drawingSettings = new WpfDrawingSettings
                    {
                        IncludeRuntime = false,
                        TextAsGeometry = false,
                        OptimizePath = true
                    };
                    using (var reader = new FileSvgReader(drawingSettings, false))
                    {
                        var drawingGroup = reader.Read(resource.Stream);
                        if (drawingGroup == null)
                            return null;
                        var img = new DrawingImage(drawingGroup);
                        // Freezing is only attempted when allowed, because a drawing that cannot
                        // be frozen would throw.
                        if (img.CanFreeze)
                            img.Freeze();
                        return img;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// In the dark theme the "_dark" variant is tried first and falls back to "_light"; in the
        /// light theme only "_light" is loaded.
        /// </summary>
        private static ImageSource LoadThemeAwareSvg(string baseName)
        {
            if (ThemeManager.IsDark)
            {
                var dark = LoadSvg(baseName + "_dark");
                if (dark != null)
                    return dark;
            }
            return LoadSvg(baseName + "_light");
        }

        #region Font Size Track

        /// <summary>
        /// If either template part is missing, no value or size handlers are attached, so the track
        /// and preview do not follow the slider. Handlers are removed before being added because
        /// Loaded can fire again.
        /// </summary>
        private void OnSliderLoaded(object sender, RoutedEventArgs e)
        {
            var slider = (Slider)sender;
            _trackActive = slider.Template.FindName("TrackActive", slider) as Border;
            _activeTickClipper = slider.Template.FindName("ActiveTickClipper", slider) as Grid;
            _previewImage = FindName("PreviewImage") as ContentControl;
            EnsurePreviewContentImage();

            if (_trackActive != null && _activeTickClipper != null)
            {
                slider.ValueChanged -= OnFontSizeValueChanged;
                slider.ValueChanged += OnFontSizeValueChanged;
                slider.SizeChanged -= OnSliderSizeChanged;
                slider.SizeChanged += OnSliderSizeChanged;
                _sliderInitialized = true;
                // Syncs the track and preview with the slider's initial value, since ValueChanged
                // has not fired yet.
                UpdateActiveTrack(slider);
                UpdatePreviewImage(slider.Value);
            }
        }

        private void OnSliderSizeChanged(object sender, SizeChangedEventArgs e)
        {
            var slider = (Slider)sender;
            // A width change moves the thumb center, so the active track must be recomputed.
            UpdateActiveTrack(slider);
        }

        private void OnFontSizeValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var slider = (Slider)sender;
            UpdateActiveTrack(slider);
            UpdatePreviewImage(e.NewValue);
            _fontLevelCommitPending = true;
        }

        /// <summary>
        /// The thumb center travels from half a thumb width to width minus half a thumb width.
        /// Example: width 222, range 1–7, value 4 gives percent 0.5 and center 11 + 0.5 × 200 =
        /// 111, so the track is 101.5 wide and the clipper 111. At the minimum value the center is
        /// 11.
        /// </summary>
        private void UpdateActiveTrack(Slider slider)
        {
            if (!_sliderInitialized || _trackActive == null || _activeTickClipper == null)
                return;

            double w = slider.ActualWidth;
            const double ThumbW = 22.0;
            const double XMargin = 9.5;
            double range = slider.Maximum - slider.Minimum;
            // A zero range pins the track to the start instead of dividing by zero.
            double percent = range > 0 ? (slider.Value - slider.Minimum) / range : 0;
            double thumbCenter = ThumbW * 0.5 + percent * (w - ThumbW);

            _trackActive.Width = Math.Max(0, thumbCenter - XMargin);
            _activeTickClipper.Width = Math.Max(0, thumbCenter);
        }

        /// <summary>
        /// Makes a click move the thumb straight to the nearest whole level under the pointer.
        /// </summary>
        private void FontSizeSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var slider = (Slider)sender;
            if (slider.ActualWidth <= 0) return;

            var pos = e.GetPosition(slider);
            const double thumbW = 22.0;
            double min = slider.Minimum;
            double max = slider.Maximum;
            double halfThumb = thumbW * 0.5;
            double trackSpan = slider.ActualWidth - thumbW;
            if (trackSpan <= 0) return;

            // The pointer is clamped to the range the thumb center can reach. Example: width 222,
            // range 1–7, x = 60 gives (60 − 11) / 200 = 0.245, so 1 + 1.47 = 2.47, which rounds to
            // 2.
            double ratio = (Math.Max(halfThumb, Math.Min(slider.ActualWidth - halfThumb, pos.X)) - halfThumb) / trackSpan;
            int snappedValue = (int)Math.Round(min + ratio * (max - min), MidpointRounding.AwayFromZero);
            snappedValue = (int)Math.Max(min, Math.Min(max, snappedValue));

            // The event is handled only when the value changes, so a press on the current level
            // still reaches the thumb and can start a drag.
            if (!slider.Value.Equals(snappedValue))
            {
                slider.Value = snappedValue;
                e.Handled = true;
            }
        }

        private void FontSizeSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Commits at both mouse-up and capture loss because a drag can end without a mouse-up
            // reaching the slider. The pending flag makes the second call do nothing.
            CommitFontLevel((Slider)sender);
        }

        private void FontSizeSlider_LostMouseCapture(object sender, MouseEventArgs e)
        {
            CommitFontLevel((Slider)sender);
        }

        /// <summary>
        /// Covers the keys that move a slider. Committing on key-up means holding a key down writes
        /// the value once, on release.
        /// </summary>
        private void FontSizeSlider_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Left:
                case Key.Right:
                case Key.Up:
                case Key.Down:
                case Key.PageUp:
                case Key.PageDown:
                case Key.Home:
                case Key.End:
                    CommitFontLevel((Slider)sender);
                    break;
            }
        }

        private void CommitFontLevel(Slider slider)
        {
            if (!_fontLevelCommitPending || slider == null)
                return;

            _fontLevelCommitPending = false;
            // Pushes the slider's current value to its bound source. It does nothing if Value has
            // no binding.
            slider.GetBindingExpression(RangeBase.ValueProperty)?.UpdateSource();
        }
        #endregion

        #region Preview Image

        /// <summary>
        /// The value is truncated and clamped to the view model's font-level range. For example,
        /// 3.8 becomes level 3 and index 2. Because the arrays hold seven slots, that range must
        /// stay within 1 to 7.
        /// </summary>
        private void UpdatePreviewImage(double value)
        {
            _lastPreviewValue = value;
            if (_previewImage == null) return;

            EnsurePreviewContentImage();

            int level = (int)value;
            level = Math.Max(AppearanceSettingsViewModel.MinFontLevel, Math.Min(AppearanceSettingsViewModel.MaxFontLevel, level));

            ImageSource drawing = _previewDrawings[level - 1];
            // A drawing not loaded yet is rasterized on demand and cached for later switches.
            if (drawing == null)
            {
                drawing = RasterizeForCurrentDpi(LoadThemeAwareSvg("appearance_show_" + level));
                _previewDrawings[level - 1] = drawing;
            }

            if (drawing != null)
            {
                int layerIndex = level - 1;
                if (_previewLayers[layerIndex].Source == null)
                    _previewLayers[layerIndex].Source = drawing;
                // The requested layer is already showing, so no opacity change is needed.
                if (_visiblePreviewIndex == layerIndex)
                    return;

                // Layers are switched by opacity, so the newly visible layer is shown before the
                // previous one is hidden.
                _previewLayers[layerIndex].Opacity = 1;
                if (_visiblePreviewIndex >= 0)
                    _previewLayers[_visiblePreviewIndex].Opacity = 0;
                _visiblePreviewIndex = layerIndex;
            }
        }

        /// <summary>
        /// Builds the layer host only once. All seven images share one grid cell at opacity 0, each
        /// with its own fixed height. Stretch.None shows each bitmap at its own size, and disabling
        /// hit testing keeps them from catching clicks.
        /// </summary>
        private void EnsurePreviewContentImage()
        {
            if (_previewImage == null || _previewLayerHost != null)
                return;

            _previewLayerHost = new Grid
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                SnapsToDevicePixels = true
            };

            for (int i = 0; i < _previewLayers.Length; i++)
            {
                var layer = new Image
                {
                    Height = PreviewHeights[i],
                    Stretch = Stretch.None,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    SnapsToDevicePixels = true,
                    IsHitTestVisible = false,
                    Opacity = 0
                };
                _previewLayers[i] = layer;
                _previewLayerHost.Children.Add(layer);
            }

            _previewImage.Content = _previewLayerHost;
            LoadPreviewDrawings();
        }

        #endregion
    }
}
