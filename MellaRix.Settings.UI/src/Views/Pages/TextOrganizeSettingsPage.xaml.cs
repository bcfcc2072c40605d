/*
 * Backs a settings page for text tidying: it reacts to its VoiceSettingsViewModel's highlight and
 * restart-tip requests, forwards shortcut edits and validation failures, and places the
 * space-at-newline picker popup. On every DataContext change, handlers move from the old view
 * model to the new one. A highlight is taken from the view model once, then played at once if the
 * page is loaded or deferred to the next Loaded otherwise. It animates a wash and a rim from their
 * colours to transparent. A custom callback places the picker popup. It opens the popup upward
 * when it would pass the bottom of the work area, and swaps margins and shadow to match.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MellaRix.Settings.UI.Controls;
using MellaRix.Settings.ViewModels.Voice;

namespace MellaRix.Settings.UI.Views.Pages
{
    public partial class TextOrganizeSettingsPage : UserControl
    {
        /// <summary>
        /// Fade length after the hold; one highlight lasts HighlightHold + HighlightTransition =
        /// 3.3 s.
        /// </summary>
        private static readonly TimeSpan HighlightTransition = TimeSpan.FromSeconds(0.3);
        private static readonly TimeSpan HighlightHold = TimeSpan.FromSeconds(3);
        /// <summary>
        /// WPF measures shadow direction counterclockwise from the right, so 270 casts downward and
        /// 90 upward; both are built once and shared by every placement.
        /// </summary>
        private static readonly DropShadowEffect PickerPopupShadowDown = CreateShadow(270);
        private static readonly DropShadowEffect PickerPopupShadowUp = CreateShadow(90);
        /// <summary>
        /// Keeps the Loaded handler from being attached twice when several requests arrive before
        /// the page loads.
        /// </summary>
        private bool highlightAwaitingLoad;

        public TextOrganizeSettingsPage()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            // The callback ignores WPF's offset argument and recomputes the position from the two
            // sizes.
            SpaceAtNewlinePickerPopup.CustomPopupPlacementCallback = (popupSize, targetSize, _) => PlacePickerPopup(popupSize, targetSize);
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching keeps the old view model from triggering highlights or dialogs on a page
            // now showing another model.
            if (e.OldValue is VoiceSettingsViewModel oldViewModel)
            {
                oldViewModel.SmartTextHighlightRequested -= OnSmartTextHighlightRequested;
                oldViewModel.SmartTextRestartTipRequested -= OnSmartTextRestartTipRequested;
            }

            if (e.NewValue is VoiceSettingsViewModel newViewModel)
            {
                newViewModel.SmartTextHighlightRequested += OnSmartTextHighlightRequested;
                newViewModel.SmartTextRestartTipRequested += OnSmartTextRestartTipRequested;
                // A highlight requested before this page was bound still plays, if the view model
                // has one pending.
                TryPlaySmartTextHighlight(newViewModel);
            }
        }

        private void OnSmartTextRestartTipRequested(object sender, EventArgs e)
        {
            ModalOverlayService.Show(new SmartTextRestartTipDialog(ModalOverlayService.Hide));
        }

        private void OnSmartTextHighlightRequested(object sender, EventArgs e)
        {
            if (sender is VoiceSettingsViewModel viewModel)
            {
                TryPlaySmartTextHighlight(viewModel);
            }
        }

        private void TryPlaySmartTextHighlight(VoiceSettingsViewModel viewModel)
        {
            // The request is consumed even when playback is deferred; a later request arriving
            // before load is then dropped by the flag below, so only one highlight plays.
            if (!viewModel.ConsumeSmartTextHighlight())
            {
                return;
            }

            if (IsLoaded)
            {
                PlaySmartTextHighlight();
                return;
            }

            if (highlightAwaitingLoad)
            {
                return;
            }

            highlightAwaitingLoad = true;
            Loaded += OnLoadedPlaySmartTextHighlight;
        }

        private void OnLoadedPlaySmartTextHighlight(object sender, RoutedEventArgs e)
        {
            Loaded -= OnLoadedPlaySmartTextHighlight;
            highlightAwaitingLoad = false;
            // Posted at Render priority so the animation starts after the loaded page's layout
            // rather than inside the Loaded dispatch.
            Dispatcher.BeginInvoke(new Action(PlaySmartTextHighlight), DispatcherPriority.Render);
        }

        private void PlaySmartTextHighlight()
        {
            // Theme resources take precedence; the constants are used only when a key is missing
            // or is not a Color.
            var highlight = TryFindResource("SettingsSmartTextHighlightColor") is Color color
                ? color
                : Color.FromArgb(0x80, 0xCA, 0xE4, 0xFF);
            var accent = TryFindResource("SettingsAccentColor") is Color accentColor
                ? accentColor
                : Color.FromRgb(79, 132, 255);
            // Fresh brushes each time give this play its own animatable brushes and an identity
            // the Completed handler can check.
            var backgroundBrush = new SolidColorBrush(highlight);
            var borderBrush = new SolidColorBrush(accent);
            SmartTextHighlightWash.Background = backgroundBrush;
            SmartTextHighlightRim.BorderBrush = borderBrush;

            var backgroundAnimation = CreateHighlightAnimation(highlight);
            var borderAnimation = CreateHighlightAnimation(accent);
            // Only the background animation cleans up, and only if its brush is still current; a
            // newer play has replaced the brush, so an older completion leaves the newer highlight
            // alone.
            backgroundAnimation.Completed += (_, __) =>
            {
                if (!ReferenceEquals(SmartTextHighlightWash.Background, backgroundBrush))
                {
                    return;
                }

                SmartTextHighlightWash.Background = Brushes.Transparent;
                SmartTextHighlightRim.BorderBrush = Brushes.Transparent;
            };
            backgroundBrush.BeginAnimation(SolidColorBrush.ColorProperty, backgroundAnimation);
            borderBrush.BeginAnimation(SolidColorBrush.ColorProperty, borderAnimation);
        }

        /// <summary>
        /// Holds the colour from 0 to 3 s, then fades linearly to transparent at 3.3 s.
        /// </summary>
        private static ColorAnimationUsingKeyFrames CreateHighlightAnimation(Color color)
        {
            return new ColorAnimationUsingKeyFrames
            {
                KeyFrames =
                {
                    new LinearColorKeyFrame(color, KeyTime.FromTimeSpan(TimeSpan.Zero)),
                    new LinearColorKeyFrame(color, KeyTime.FromTimeSpan(HighlightHold)),
                    new LinearColorKeyFrame(Colors.Transparent, KeyTime.FromTimeSpan(HighlightHold + HighlightTransition))
                }
            };
        }

        private void OnManualShortcutChanged(object sender, ShortcutChangedEventArgs e)
        {
            if (DataContext is VoiceSettingsViewModel vm)
            {
                vm.UpdateManualShortcut(e.ModifierFlags, e.KeyCode, e.ActionType);
            }
        }

        private void OnManualShortcutValidationFailed(object sender, ShortcutValidationFailedEventArgs e)
        {
            if (DataContext is VoiceSettingsViewModel vm)
            {
                vm.ReportManualShortcutValidationFailed(e.Reason);
            }
        }

        private void OnSpaceAtNewlinePickerPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A press routed through here while the picker is open only closes it; marking it
            // handled stops that click from also reaching the control beneath.
            if (!(DataContext is VoiceSettingsViewModel vm) || !vm.IsSpaceAtNewlinePickerOpen)
            {
                return;
            }

            vm.IsSpaceAtNewlinePickerOpen = false;
            e.Handled = true;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is VoiceSettingsViewModel vm)
            {
                // Leaves the flag false so an open picker is not still marked open when the page
                // is shown again.
                vm.IsSpaceAtNewlinePickerOpen = false;
            }
        }

        private CustomPopupPlacement[] PlacePickerPopup(Size popupSize, Size targetSize)
        {
            var popupContent = SpaceAtNewlinePickerPopup.Child as FrameworkElement;

            // Device pixels per DIP: popupSize is in device pixels, so a child rendered 200 DIP
            // wide in a 300 px popup gives 1.5; before the child has rendered, the button's DPI
            // transform or 1 is used.
            var scale = popupContent != null && popupContent.RenderSize.Width > 0
                ? popupSize.Width / popupContent.RenderSize.Width
                : PresentationSource.FromVisual(SpaceAtNewlinePickerButton)?.CompositionTarget?.TransformToDevice.M11
                  ?? 1;
            var targetWidth = targetSize.Width;
            // Offset from the target's left edge, e.g. target 300, popup 200, scale 1 gives 300 −
            // 200 − 24 = 76.
            var horizontalOffset = targetWidth - popupSize.Width - 24 * scale;

            var openUpward = false;
            // PointToScreen throws without a presentation source, so in that case the check is
            // skipped and the popup opens downward.
            if (PresentationSource.FromVisual(SpaceAtNewlinePickerButton) != null)
            {
                var buttonScreenBottom = SpaceAtNewlinePickerButton.PointToScreen(
                    new Point(0, SpaceAtNewlinePickerButton.RenderSize.Height)).Y;
                var workAreaBottom = SystemParameters.WorkArea.Bottom * scale;
                // WorkArea is in DIPs while the screen point and popupSize are device pixels,
                // hence the scaling. At scale 1, a button bottom of 900 with a 250 popup gives 900
                // + 6 + 250 = 1156, which exceeds a 1040 work area, so the popup opens upward.
                openUpward = buttonScreenBottom + 6 * scale + popupSize.Height > workAreaBottom;
            }

            if (SpaceAtNewlinePickerPopup.Child is Border popupBorder)
            {
                // The 32 side faces where the shadow falls, since blur 24 plus depth 8 need that
                // room inside the transparent popup.
                popupBorder.Margin = openUpward
                    ? new Thickness(24, 32, 24, 4)
                    : new Thickness(24, 4, 24, 32);
                // CustomPopupPlacementCallback has no direction parameter, so the popup content
                // toggles the matching shadow instead of letting AllowsTransparency cast upward.
                popupBorder.Effect = openUpward ? PickerPopupShadowUp : PickerPopupShadowDown;
            }

            // Upward at scale 1 with a 250 popup gives −252, above the target; downward starts 2
            // scaled pixels below its bottom. With the 4-unit margin on the button side, the card
            // is 6 units from the button either way.
            var verticalOffset = openUpward
                ? -popupSize.Height - 2 * scale
                : targetSize.Height + 2 * scale;

            // PopupPrimaryAxis.None gives WPF no preferred axis along which to shift the popup if
            // it still does not fit on screen.
            return new[] { new CustomPopupPlacement(new Point(horizontalOffset, verticalOffset), PopupPrimaryAxis.None) };
        }

        private static DropShadowEffect CreateShadow(double direction)
        {
            var shadow = new DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 8,
                Direction = direction,
                Color = Colors.Black,
                Opacity = 0.03,
                RenderingBias = RenderingBias.Quality
            };
            // Frozen so the shared static effects cannot change and can be used from any thread.
            shadow.Freeze();
            return shadow;
        }
    }
}
