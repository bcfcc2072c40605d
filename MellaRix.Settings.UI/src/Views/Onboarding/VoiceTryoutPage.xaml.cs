/*
 * Ties the voice tryout text box to VoiceTryoutViewModel and draws a custom blinking caret over
 * it. Load subscribes to the view model once, marks the page active, hooks focus, adds a caret
 * adorner and focuses the box. Unload reverses each step and drops the view model reference. When
 * the microphone picker closes, focus returns to the box at input priority. The nested adorner
 * positions an accent-brushed bar at the caret index and blinks it while the box has keyboard
 * focus.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MellaRix.Settings.ViewModels.Onboarding;
using WpfCornerRadius = System.Windows.CornerRadius;
using WpfDispatcherPriority = System.Windows.Threading.DispatcherPriority;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;

namespace MellaRix.Settings.UI.Views.Onboarding
{
    /// <summary>
    /// Code-behind for the onboarding voice-tryout step.
    /// </summary>
    public partial class VoiceTryoutPage : UserControl
    {
        /// <summary>
        /// Compared by reference on load, so a repeat Loaded with the same DataContext does not
        /// subscribe twice.
        /// </summary>
        private VoiceTryoutViewModel? _viewModel;
        private VoiceCaretAdorner? _caretAdorner;

        public VoiceTryoutPage()
        {
            InitializeComponent();
            Loaded += OnPageLoaded;
            Unloaded += OnPageUnloaded;
        }

        private void OnPageLoaded(object sender, WpfRoutedEventArgs e)
        {
            // If DataContext is not a VoiceTryoutViewModel, the earlier reference is kept; after
            // an unload it is null, and the page stays inert.
            if (DataContext is VoiceTryoutViewModel vm && !ReferenceEquals(_viewModel, vm))
            {
                _viewModel = vm;
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            }

            _viewModel?.SetPageActive(true);

            TryoutTextBox.GotKeyboardFocus += OnTryoutGotKeyboardFocus;

            if (_caretAdorner is null)
            {
                // The layer is null when nothing above the box provides one; the page then shows
                // no custom caret, and the next load tries again.
                var adornerLayer = AdornerLayer.GetAdornerLayer(TryoutTextBox);
                if (adornerLayer is not null)
                {
                    _caretAdorner = new VoiceCaretAdorner(TryoutTextBox);
                    adornerLayer.Add(_caretAdorner);
                }
            }

            FocusTryoutTextBox();
        }

        private void OnPageUnloaded(object sender, WpfRoutedEventArgs e)
        {
            if (_viewModel is not null)
            {
                _viewModel.SetPageActive(false);
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _viewModel = null;
            }

            TryoutTextBox.GotKeyboardFocus -= OnTryoutGotKeyboardFocus;

            if (_caretAdorner is not null)
            {
                var adornerLayer = AdornerLayer.GetAdornerLayer(TryoutTextBox);
                adornerLayer?.Remove(_caretAdorner);
                _caretAdorner.Dispose();
                _caretAdorner = null;
            }
        }

        /// <summary>
        /// Re-marks the page active whenever the box regains focus.
        /// </summary>
        private void OnTryoutGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            _viewModel?.SetPageActive(true);
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Acts only on the transition to closed. The deferral at Input priority lets focus
            // move after the current notification finishes.
            if (e.PropertyName == nameof(VoiceTryoutViewModel.IsMicrophonePickerOpen) &&
                _viewModel is not null && !_viewModel.IsMicrophonePickerOpen)
            {
                Dispatcher.BeginInvoke(
                    new Action(FocusTryoutTextBox),
                    WpfDispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Focus() sets logical focus, and Keyboard.Focus asks explicitly for keyboard focus on the
        /// same box.
        /// </summary>
        private void FocusTryoutTextBox()
        {
            TryoutTextBox.Focus();
            Keyboard.Focus(TryoutTextBox);
        }

        private void OnTryoutTextChanged(object? sender, TextChangedEventArgs e)
        {
            PlaceholderBlock.Visibility = string.IsNullOrEmpty(TryoutTextBox.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// The adorner sits above the text box and hosts a single Border as its caret. It follows
        /// text, selection, size and focus changes and blinks only while the box is
        /// keyboard-focused.
        /// </summary>
        private sealed class VoiceCaretAdorner : Adorner, IDisposable
        {
            /// <summary>
            /// Sizes are in device-independent units. The empty-state offset pulls the caret left
            /// of the text origin, and the gap pushes it right of the character edge.
            /// </summary>
            private const double CaretWidth = 1.5;
            private const double CaretHeight = 17;
            private const double EmptyStateCaretLeftOffset = 3.75;
            private const double TextCaretGap = 1;

            private readonly TextBox _textBox;
            private readonly Border _caret;
            private bool _blinking;

            public VoiceCaretAdorner(TextBox textBox) : base(textBox)
            {
                _textBox = textBox;
                // Mouse input passes through the adorner and the caret to the text box beneath.
                IsHitTestVisible = false;
                _caret = new Border
                {
                    Width = CaretWidth,
                    Height = CaretHeight,
                    CornerRadius = new WpfCornerRadius(0.75),
                    IsHitTestVisible = false,
                    Visibility = Visibility.Collapsed
                };
                // A resource reference, not a fixed brush, so the caret follows later changes to
                // that resource.
                _caret.SetResourceReference(Border.BackgroundProperty, "SettingsAccentBrush");
                // The border is this adorner's only child, which VisualChildrenCount and
                // GetVisualChild must report.
                AddVisualChild(_caret);
                AddLogicalChild(_caret);

                _textBox.TextChanged += OnCaretAffectingChanged;
                _textBox.SelectionChanged += OnCaretAffectingChanged;
                _textBox.SizeChanged += OnCaretAffectingChanged;
                _textBox.GotKeyboardFocus += OnCaretAffectingChanged;
                _textBox.LostKeyboardFocus += OnCaretAffectingChanged;
                // Sets the initial visibility from the box's current focus.
                UpdateCaret();
            }

            public void Dispose()
            {
                StopBlink();
                _textBox.TextChanged -= OnCaretAffectingChanged;
                _textBox.SelectionChanged -= OnCaretAffectingChanged;
                _textBox.SizeChanged -= OnCaretAffectingChanged;
                _textBox.GotKeyboardFocus -= OnCaretAffectingChanged;
                _textBox.LostKeyboardFocus -= OnCaretAffectingChanged;
                RemoveVisualChild(_caret);
                RemoveLogicalChild(_caret);
            }

            /// <summary>
            /// Matches the single child added in the constructor.
            /// </summary>
            protected override int VisualChildrenCount => 1;

            protected override Visual GetVisualChild(int index)
            {
                if (index != 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }

                return _caret;
            }

            /// <summary>
            /// Returns zero because the caret is positioned explicitly in ArrangeOverride rather
            /// than by desired size.
            /// </summary>
            protected override Size MeasureOverride(Size constraint)
            {
                _caret.Measure(new Size(CaretWidth, CaretHeight));
                return new Size(0, 0);
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                if (_caret.Visibility == Visibility.Visible)
                {
                    // The rectangle can be empty before the text has layout. The fallback is X 0,
                    // centered in an estimated line: at font size 14 the line is 18.62, so Y is
                    // (18.62 − 17) / 2 = 0.81.
                    var rect = _textBox.GetRectFromCharacterIndex(_textBox.CaretIndex);
                    Point point;
                    if (rect.IsEmpty)
                    {
                        point = new Point(0, Math.Max(0, (EstimateLineHeight() - CaretHeight) / 2));
                    }
                    else
                    {
                        point = rect.Location;
                        // Centers the caret in the line rect: with a 20-unit-high rect Y moves
                        // down 1.5. Lines shorter than the caret clamp to 0 and stay top-aligned.
                        point.Y += Math.Max(0, (rect.Height - CaretHeight) / 2);
                    }

                    // Empty text always puts the caret at −3.75, whatever the rect said; otherwise
                    // it sits 1 unit past the character edge.
                    if (string.IsNullOrEmpty(_textBox.Text))
                    {
                        point.X = -EmptyStateCaretLeftOffset;
                    }
                    else
                    {
                        point.X += TextCaretGap;
                    }

                    _caret.Arrange(new Rect(
                        point,
                        new Size(CaretWidth, CaretHeight)));
                }

                return finalSize;
            }

            private double EstimateLineHeight()
            {
                return _textBox.FontSize * 1.33;
            }

            private void OnCaretAffectingChanged(object? sender, EventArgs e)
            {
                UpdateCaret();
            }

            /// <summary>
            /// The visibility checks ensure repeated events neither restart nor double-stop the
            /// blink. Arrange is invalidated on every call, even when visibility does not change.
            /// </summary>
            private void UpdateCaret()
            {
                var focused = _textBox.IsKeyboardFocused;
                if (focused && _caret.Visibility != Visibility.Visible)
                {
                    _caret.Visibility = Visibility.Visible;
                    StartBlink();
                }
                else if (!focused && _caret.Visibility == Visibility.Visible)
                {
                    _caret.Visibility = Visibility.Collapsed;
                    StopBlink();
                }

                InvalidateArrange();
                // Text/selection changes can update layout geometry after the
                // property notification, so arrange once more at render priority.
                Dispatcher.BeginInvoke(
                    new Action(InvalidateArrange),
                    WpfDispatcherPriority.Render);
            }

            /// <summary>
            /// One cycle lasts 1.06 s. Opacity stays 1 for the first half, and two keyframes at 50%
            /// switch it sharply to 0 at 0.53 s, where it holds until the cycle repeats.
            /// </summary>
            private void StartBlink()
            {
                if (_blinking)
                {
                    return;
                }

                _blinking = true;
                var animation = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames
                {
                    Duration = TimeSpan.FromSeconds(1.06),
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
                };
                animation.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(
                    1,
                    System.Windows.Media.Animation.KeyTime.FromPercent(0)));
                animation.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(
                    1,
                    System.Windows.Media.Animation.KeyTime.FromPercent(0.5)));
                animation.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(
                    0,
                    System.Windows.Media.Animation.KeyTime.FromPercent(0.5)));
                animation.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(
                    0,
                    System.Windows.Media.Animation.KeyTime.FromPercent(1)));
                _caret.BeginAnimation(OpacityProperty, animation);
            }

            /// <summary>
            /// Clearing the animation and forcing opacity to 1 keeps the caret from reappearing
            /// half-faded the next time it is shown.
            /// </summary>
            private void StopBlink()
            {
                _blinking = false;
                _caret.BeginAnimation(OpacityProperty, null);
                _caret.Opacity = 1;
            }
        }
    }
}
