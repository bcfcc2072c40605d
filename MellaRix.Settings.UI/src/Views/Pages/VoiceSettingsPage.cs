/*
 * Code-behind for the voice settings page. It gives four picker popups one placement routine,
 * which right-aligns each popup to its button and flips it above the button when it would pass the
 * bottom of the work area, swapping its shadow and margins to match. When the DataContext changes,
 * the page moves its subscriptions to the new view model's events. Those events open modal dialogs
 * through ModalOverlayService or start one-shot colour highlights, which wait for Loaded when the
 * page is not yet loaded. Preview mouse handlers close a picker that is already open when its
 * button is pressed again, and Unloaded closes all four pickers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using MellaRix.Settings.UI.Controls;
using MellaRix.Settings.ViewModels.Voice;

namespace MellaRix.Settings.UI.Views.Pages
{
    public partial class VoiceSettingsPage : UserControl
    {
        /// <summary>
        /// True while a Loaded handler is attached for the smart-text highlight, so repeated
        /// requests before load attach that handler only once; the next field does the same for the
        /// global-voice highlight.
        /// </summary>
        private bool smartTextHighlightAwaitingLoad;
        private bool globalVoiceHighlightAwaitingLoad;

        /// <summary>
        /// A highlight holds its full colour for HighlightHold, 3 s, then fades over
        /// HighlightTransition, 0.3 s, so it ends after 3.3 s.
        /// </summary>
        private static readonly TimeSpan HighlightTransition = TimeSpan.FromSeconds(0.3);
        private static readonly TimeSpan HighlightHold = TimeSpan.FromSeconds(3.0);
        /// <summary>
        /// Direction 270 casts the shadow downward for a popup placed below its button, and 90
        /// casts it upward for one placed above; both instances are shared by all popups.
        /// </summary>
        private static readonly DropShadowEffect PickerPopupShadowDown =
            CreatePickerPopupShadow(270.0);
        private static readonly DropShadowEffect PickerPopupShadowUp =
            CreatePickerPopupShadow(90.0);

        public VoiceSettingsPage()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            // Each lambda captures its own popup, so the shared placement routine can read that
            // popup's child and placement target.
            PunctuationPickerPopup.CustomPopupPlacementCallback =
                (popupSize, targetSize, offset) =>
                    PlacePickerPopup(PunctuationPickerPopup, popupSize, targetSize);
            SpaceAtNewlinePickerPopup.CustomPopupPlacementCallback =
                (popupSize, targetSize, offset) =>
                    PlacePickerPopup(SpaceAtNewlinePickerPopup, popupSize, targetSize);
            SpacePickerPopup.CustomPopupPlacementCallback =
                (popupSize, targetSize, offset) =>
                    PlacePickerPopup(SpacePickerPopup, popupSize, targetSize);
            GlobalVoicePickerPopup.CustomPopupPlacementCallback =
                (popupSize, targetSize, offset) =>
                    PlacePickerPopup(GlobalVoicePickerPopup, popupSize, targetSize);
            GuideCarousel.DialectLinkRequested += OnGuideDialectLinkRequested;
        }
 
        private static CustomPopupPlacement[] PlacePickerPopup(
            Popup popup,
            Size popupSize,
            Size targetSize)
        {
            // scale converts DIP constants into the device pixels that popupSize and targetSize
            // use. At 150% DPI, a child 200 DIP wide inside a 300-pixel popup gives 300 / 200 =
            // 1.5. When the child has not been measured, the target's TransformToDevice is used
            // instead; without either, scale stays 1.0.
            double scale = 1.0;
            if (popup.Child is FrameworkElement child && child.RenderSize.Width > 0)
            {
                // RenderSize は layout dip。CustomPopupPlacementCallback の popupSize / targetSize
                // は device pixel なので scale を合わせないと、DPI スケール時に右寄せ位置が
                // 伸長した popup 幅分右へズレて左スロット右端が画面外へ落ちる。
                scale = popupSize.Width / child.RenderSize.Width;
            }
            else if (popup.PlacementTarget != null &&
                PresentationSource.FromVisual(popup.PlacementTarget) is PresentationSource source &&
                source.CompositionTarget != null)
            {
                scale = source.CompositionTarget.TransformToDevice.M11;
            }

            // Puts the popup's right edge 24 DIP inside the target's right edge. For example, with
            // a target 400 px wide, a popup 300 px wide and scale 1.5, left = 400 − 300 − 36 = 64.
            double left = targetSize.Width - popupSize.Width - 24 * scale;
            bool placeAbove = false;
            // PointToScreen throws when the visual has no PresentationSource, so the flip test
            // runs only when one exists; otherwise the popup opens below.
            if (popup.PlacementTarget != null &&
                PresentationSource.FromVisual(popup.PlacementTarget) != null)
            {
                var anchorBottomDevice = popup.PlacementTarget.PointToScreen(
                    new Point(0, popup.PlacementTarget.RenderSize.Height));
                // WorkArea is in DIPs, so it is scaled into device pixels before it is compared
                // with the screen point. With a 6-DIP gap, the popup flips when the anchor's
                // bottom plus 6 × scale plus the popup height passes that bottom edge.
                var workAreaBottomDevice = SystemParameters.WorkArea.Bottom * scale;
                placeAbove = anchorBottomDevice.Y + 6 * scale + popupSize.Height >
                    workAreaBottomDevice;
            }

            // Margin and Effect are set on the popup's Border at every placement. The 32-DIP side
            // faces the shadow, which leaves room for its blur.
            if (popup.Child is Border popupBorder)
            {
                // 投影の方向に色のにじみが無い側へ回り込ませて、カードとの境界を
                // 段差ではなくグラデーションに見せる。
                popupBorder.Margin = placeAbove
                    ? new Thickness(24, 32, 24, 4)
                    : new Thickness(24, 4, 24, 32);
                popupBorder.Effect = placeAbove
                    ? PickerPopupShadowUp
                    : PickerPopupShadowDown;
            }
            // The offset is relative to the target's top-left corner, with a 2-DIP gap on either
            // side. PopupPrimaryAxis.None is used because the above-or-below choice has already
            // been made here.
            double popupTop = placeAbove
                ? -popupSize.Height - 2 * scale
                : targetSize.Height + 2 * scale;
            return new[]
            {
                new CustomPopupPlacement(new Point(left, popupTop), PopupPrimaryAxis.None)
            };
        }

        private static DropShadowEffect CreatePickerPopupShadow(double direction)
        {
            var effect = new DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 8,
                Direction = direction,
                Color = Colors.Black,
                Opacity = 0.03,
                RenderingBias = RenderingBias.Quality
            };
            // Frozen so that a single static instance can be shared by several elements.
            effect.Freeze();
            return effect;
        }

        private void OnGuideDialectLinkRequested(object sender, EventArgs e)
        {
            // The dialog receives Hide as its close callback, so closing it removes the overlay.
            ModalOverlayService.Show(new DialectSupportDialog(ModalOverlayService.Hide));
        }

        /// <summary>
        /// The old view model's handlers are removed before the new one's are attached, so a
        /// replaced view model no longer reaches this page and events are not delivered twice.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is VoiceSettingsViewModel oldViewModel)
            {
                oldViewModel.SmartTextHighlightRequested -= OnSmartTextHighlightRequested;
                oldViewModel.SmartTextRestartTipRequested -= OnSmartTextRestartTipRequested;
                oldViewModel.GlobalVoiceHighlightRequested -= OnGlobalVoiceHighlightRequested;
                oldViewModel.GlobalVoiceModeConfirmRequested -= OnGlobalVoiceModeConfirmRequested;
            }

            if (e.NewValue is VoiceSettingsViewModel newViewModel)
            {
                newViewModel.SmartTextHighlightRequested += OnSmartTextHighlightRequested;
                newViewModel.SmartTextRestartTipRequested += OnSmartTextRestartTipRequested;
                newViewModel.GlobalVoiceHighlightRequested += OnGlobalVoiceHighlightRequested;
                newViewModel.GlobalVoiceModeConfirmRequested += OnGlobalVoiceModeConfirmRequested;
                // Checks at once for highlights the new view model may have requested before it
                // was bound.
                TryPlaySmartTextHighlight(newViewModel);
                TryPlayGlobalVoiceHighlight(newViewModel);
            }
        }

        private void OnGlobalVoiceModeConfirmRequested(object sender, EventArgs e)
        {
            if (!(sender is VoiceSettingsViewModel viewModel))
            {
                return;
            }

            // The prompt wording depends on whether the selection before the switch was Off.
            bool promptMentionsTemporarySelection = viewModel.GlobalVoiceModeConfirmPrevious ==
                GlobalVoiceSelection.Off;

            // Each of the three callbacks applies its view-model action and then hides the
            // overlay. The three text arguments switch between two sets of wording according to
            // the previous selection.
            ModalOverlayService.Show(new GlobalVoiceModeSwitchDialog(
                () =>
                {
                    viewModel.ApplyGlobalVoiceTemporarySelection();
                    ModalOverlayService.Hide();
                },
                () =>
                {
                    viewModel.StayInGlobalVoiceContinuousMode();
                    ModalOverlayService.Hide();
                },
                () =>
                {
                    viewModel.RevertGlobalVoiceTemporarySelection();
                    ModalOverlayService.Hide();
                },
                viewModel.ReportGlobalVoiceModeConfirmShown,
                promptMentionsTemporarySelection ? "使用持续模式，输入越用越准" : "留在持续模式，输入越用越准",
                promptMentionsTemporarySelection ? "仍选临时模式" : "仍要切换",
                promptMentionsTemporarySelection ? "使用持续模式" : "留在持续模式"));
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

        /// <summary>
        /// The highlight is consumed before the load check, so a deferred play still counts as
        /// consumed. A page that is not loaded plays it on its first Loaded.
        /// </summary>
        private void TryPlaySmartTextHighlight(VoiceSettingsViewModel viewModel)
        {
            if (!viewModel.ConsumeSmartTextHighlight())
            {
                return;
            }

            if (IsLoaded)
            {
                PlaySmartTextHighlight();
                return;
            }

            if (smartTextHighlightAwaitingLoad)
            {
                return;
            }

            smartTextHighlightAwaitingLoad = true;
            Loaded += OnLoadedPlaySmartTextHighlight;
        }

        private void OnLoadedPlaySmartTextHighlight(object sender, RoutedEventArgs e)
        {
            // Detached first so the handler runs only once per request. The play is posted to the
            // dispatcher rather than run inside Loaded.
            Loaded -= OnLoadedPlaySmartTextHighlight;
            smartTextHighlightAwaitingLoad = false;
            Dispatcher.BeginInvoke(
                new Action(PlaySmartTextHighlight),
                System.Windows.Threading.DispatcherPriority.Render);
        }

        private void PlaySmartTextHighlight()
        {
            // Falls back to built-in colours when the theme does not define these resources.
            var highlightColor = TryFindResource("SettingsSmartTextHighlightColor") is Color highlight
                ? highlight
                : Color.FromArgb(0x80, 0xCA, 0xE4, 0xFF);
            var accentColor = TryFindResource("SettingsAccentColor") is Color accent
                ? accent
                : Color.FromRgb(79, 132, 255);
            PlayHighlightAnimation(
                SmartTextHighlightWash,
                SmartTextHighlightRim,
                highlightColor,
                accentColor);
        }

        private void PlayHighlightAnimation(
            Border wash,
            Border rim,
            Color washColor,
            Color borderColor)
        {
            // New brushes are made for every play, so each run animates its own brush.
            var backgroundBrush = new SolidColorBrush(washColor);
            var borderBrush = new SolidColorBrush(borderColor);
            wash.Background = backgroundBrush;
            rim.BorderBrush = borderBrush;

            var backgroundAnimation = CreateHighlightAnimation(washColor);
            var borderAnimation = CreateHighlightAnimation(borderColor);

            // When the wash holds a different brush, a newer play has started, so this older run
            // must not clear that newer highlight.
            backgroundAnimation.Completed += (s, e) =>
            {
                if (!ReferenceEquals(wash.Background, backgroundBrush))
                {
                    return;
                }

                // After the fade ends, both borders get a plain transparent brush in place of the
                // animated one.
                wash.Background = Brushes.Transparent;
                rim.BorderBrush = Brushes.Transparent;
            };

            backgroundBrush.BeginAnimation(SolidColorBrush.ColorProperty, backgroundAnimation);
            borderBrush.BeginAnimation(SolidColorBrush.ColorProperty, borderAnimation);
        }

        private void OnGlobalVoiceHighlightRequested(object sender, EventArgs e)
        {
            if (sender is VoiceSettingsViewModel viewModel)
            {
                TryPlayGlobalVoiceHighlight(viewModel);
            }
        }

        private void TryPlayGlobalVoiceHighlight(VoiceSettingsViewModel viewModel)
        {
            if (!viewModel.ConsumeGlobalVoiceHighlight())
            {
                return;
            }

            if (IsLoaded)
            {
                // Even when loaded, the play is posted at Loaded priority and runs only if the
                // page is still loaded and visible at that point; otherwise the already-consumed
                // highlight does not play.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (IsLoaded && IsVisible)
                    {
                        PlayGlobalVoiceHighlight();
                    }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
                return;
            }

            if (globalVoiceHighlightAwaitingLoad)
            {
                return;
            }

            globalVoiceHighlightAwaitingLoad = true;
            Loaded += OnLoadedPlayGlobalVoiceHighlight;
        }

        private void OnLoadedPlayGlobalVoiceHighlight(object sender, RoutedEventArgs e)
        {
            Loaded -= OnLoadedPlayGlobalVoiceHighlight;
            globalVoiceHighlightAwaitingLoad = false;
            Dispatcher.BeginInvoke(
                new Action(PlayGlobalVoiceHighlight),
                System.Windows.Threading.DispatcherPriority.Render);
        }

        private void PlayGlobalVoiceHighlight()
        {
            // Scrolls the content to the bottom before the highlight starts.
            ContentScrollViewer.ScrollToBottom();

            // The wash reuses the smart-text highlight resource; the border falls back to a
            // translucent blue where the smart-text highlight uses the opaque accent colour.
            var backgroundColor = TryFindResource("SettingsSmartTextHighlightColor") is Color background
                ? background
                : Color.FromArgb(0x80, 0xCA, 0xE4, 0xFF);
            var borderColor = TryFindResource("SettingsGlobalVoiceHighlightBorderColor") is Color border
                ? border
                : Color.FromArgb(0x40, 0x4F, 0x84, 0xFF);
            PlayHighlightAnimation(
                GlobalVoiceHighlightWash,
                GlobalVoiceHighlightRim,
                backgroundColor,
                borderColor);
        }

        /// <summary>
        /// Three keyframes: the full colour at 0 s, the same colour at 3 s, and Transparent at 3.3
        /// s. Transparent is ARGB 0,255,255,255, so the linear fade moves the RGB toward white
        /// while the alpha drops to zero.
        /// </summary>
        private static ColorAnimationUsingKeyFrames CreateHighlightAnimation(Color color)
        {
            return new ColorAnimationUsingKeyFrames
            {
                KeyFrames =
                {
                    new LinearColorKeyFrame(
                        color,
                        KeyTime.FromTimeSpan(TimeSpan.Zero)),
                    new LinearColorKeyFrame(
                        color,
                        KeyTime.FromTimeSpan(HighlightHold)),
                    new LinearColorKeyFrame(
                        Colors.Transparent,
                        KeyTime.FromTimeSpan(HighlightHold + HighlightTransition))
                }
            };
        }

        /// <summary>
        /// Passes the new modifier flags and key code straight to the view model, and does nothing
        /// when no view model is bound; the hands-free handler below works the same way.
        /// </summary>
        private void LongPressShortcutBox_ShortcutChanged(object sender, ShortcutChangedEventArgs e)
        {
            if (!(DataContext is VoiceSettingsViewModel viewModel))
            {
                return;
            }

            viewModel.UpdateLongPressShortcut(e.ModifierFlags, e.KeyCode);
        }

        private void HandsFreeShortcutBox_ShortcutChanged(object sender, ShortcutChangedEventArgs e)
        {
            if (!(DataContext is VoiceSettingsViewModel viewModel))
            {
                return;
            }

            viewModel.UpdateHandsFreeShortcut(e.ModifierFlags, e.KeyCode);
        }

        private void MicrophoneButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is VoiceSettingsViewModel viewModel))
            {
                return;
            }

            // Runs the view model's command directly; the picker's open state lives in the view
            // model.
            viewModel.OpenMicrophonePickerCommand.Execute(null);
        }

        /// <summary>
        /// Pressing the button while its picker is open closes the picker and marks the preview
        /// event handled, so the press does not go on to the button. When the picker is closed, the
        /// press passes through unchanged.
        /// </summary>
        private void PunctuationPickerButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(
                DataContext is VoiceSettingsViewModel viewModel) ||
                !viewModel.IsPunctuationPickerOpen)
            {
                return;
            }
 
            viewModel.IsPunctuationPickerOpen = false;
            e.Handled = true;
        }

        /// <summary>
        /// Same close-on-second-press rule as the punctuation picker, applied to the
        /// space-at-newline picker.
        /// </summary>
        private void SpaceAtNewlinePickerButton_PreviewMouseLeftButtonDown(
            object sender,
            MouseButtonEventArgs e)
        {
            if (!(
                DataContext is VoiceSettingsViewModel viewModel) ||
                !viewModel.IsSpaceAtNewlinePickerOpen)
            {
                return;
            }

            viewModel.IsSpaceAtNewlinePickerOpen = false;
            e.Handled = true;
        }

        /// <summary>
        /// Same close-on-second-press rule, applied to the space picker.
        /// </summary>
        private void SpacePickerButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(
                DataContext is VoiceSettingsViewModel viewModel) ||
                !viewModel.IsSpacePickerOpen)
            {
                return;
            }

            viewModel.IsSpacePickerOpen = false;
            e.Handled = true;
        }

        /// <summary>
        /// Same close-on-second-press rule, applied to the global-voice picker.
        /// </summary>
        private void GlobalVoicePickerButton_PreviewMouseLeftButtonDown(
            object sender,
            MouseButtonEventArgs e)
        {
            if (!(
                DataContext is VoiceSettingsViewModel viewModel) ||
                !viewModel.IsGlobalVoicePickerOpen)
            {
                return;
            }

            viewModel.IsGlobalVoicePickerOpen = false;
            e.Handled = true;
        }

        /// <summary>
        /// Clears all four picker flags so that none of them is still open when the page is shown
        /// again.
        /// </summary>
        private void VoiceSettingsPage_Unloaded(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is VoiceSettingsViewModel viewModel))
            {
                return;
            }

            viewModel.IsPunctuationPickerOpen = false;
            viewModel.IsSpaceAtNewlinePickerOpen = false;
            viewModel.IsSpacePickerOpen = false;
            viewModel.IsGlobalVoicePickerOpen = false;
        }
    }
}
