/*
 * A TextBox that mirrors its Text into a two-way bindable Value and publishes a read-only
 * VisibleCharacterCount computed by CommonPhraseTextRules.CountContent. User edits go from
 * OnTextChanged to CommitText, which writes Value and pushes the binding source. Values coming
 * from the binding go from OnValueChanged to ApplyValue, which writes Text. The synchronizing flag
 * stops each direction from re-triggering the other. While an IME composition is open, commits are
 * held back; compositionVersion cancels deferred commits when a newer composition, an applied
 * value or an unload comes first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MellaRix.Settings.ViewModels.CommonPhrases;

namespace MellaRix.Settings.UI.Controls.CommonPhrases
{
    public sealed class CommonPhraseContentBox : TextBox
    {
        /// <summary>
        /// Changes that arrive from outside, such as the bound source, reach Text through
        /// OnValueChanged; changes made by CommitText are ignored there.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                nameof(Value),
                typeof(string),
                typeof(CommonPhraseContentBox),
                new FrameworkPropertyMetadata(
                    string.Empty,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnValueChanged));

        /// <summary>
        /// The key stays private so only UpdateCount can set the count, while
        /// VisibleCharacterCountProperty exposes it read-only.
        /// </summary>
        private static readonly DependencyPropertyKey VisibleCharacterCountPropertyKey =
            DependencyProperty.RegisterReadOnly(
                nameof(VisibleCharacterCount),
                typeof(int),
                typeof(CommonPhraseContentBox),
                new PropertyMetadata(0));

        public static readonly DependencyProperty VisibleCharacterCountProperty =
            VisibleCharacterCountPropertyKey.DependencyProperty;

        /// <summary>
        /// True while CommitText or ApplyValue runs. Setting Value inside CommitText raises
        /// OnValueChanged, and setting Text inside ApplyValue raises OnTextChanged; this flag makes
        /// both return early.
        /// </summary>
        private bool synchronizing;
        private bool composing;
        /// <summary>
        /// Bumped at composition start, in ApplyValue and on unload. Deferred callbacks capture it
        /// and do nothing if it has moved on.
        /// </summary>
        private int compositionVersion;

        public string Value
        {
            get { return (string)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public int VisibleCharacterCount
        {
            get { return (int)GetValue(VisibleCharacterCountProperty); }
        }

        public bool IsComposing
        {
            get { return composing; }
        }

        public CommonPhraseContentBox()
        {
            // The true argument registers handledEventsToo, so these run even after the TextBox
            // marks the input events handled.
            AddHandler(TextCompositionManager.PreviewTextInputStartEvent, new TextCompositionEventHandler(OnCompositionStart), true);
            AddHandler(TextCompositionManager.PreviewTextInputUpdateEvent, new TextCompositionEventHandler(OnCompositionUpdate), true);
            AddHandler(TextCompositionManager.TextInputEvent, new TextCompositionEventHandler(OnCompositionComplete), true);
            LostKeyboardFocus += OnFocusLost;
            // Bumping the version on unload makes any commit queued before the unload do nothing.
            Unloaded += delegate
            {
                composing = false;
                compositionVersion++;
            };
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            // The count is refreshed on every change, including text still inside a composition.
            UpdateCount();
            // Text written by ApplyValue and uncommitted composition text are not pushed to Value.
            if (!synchronizing && !composing)
            {
                CommitText();
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            // With a scrollbar available the base handling applies; when it is hidden the box
            // scrolls itself by the wheel delta (a delta of 120 moves the offset up by 120).
            // Either way the event is marked handled, so ancestors do not also scroll.
            if (VerticalScrollBarVisibility != ScrollBarVisibility.Hidden)
            {
                base.OnMouseWheel(e);
                e.Handled = true;
                return;
            }

            ScrollToVerticalOffset(VerticalOffset - e.Delta);
            e.Handled = true;
        }

        /// <summary>
        /// Returns false and writes nothing while a composition is open, so callers can tell the
        /// commit did not happen.
        /// </summary>
        public bool TryCommit()
        {
            if (composing)
            {
                return false;
            }

            CommitText();
            return true;
        }

        private void OnCompositionStart(object sender, TextCompositionEventArgs e)
        {
            composing = true;
            compositionVersion++;
        }

        private void OnCompositionUpdate(object sender, TextCompositionEventArgs e)
        {
            composing = true;
        }

        /// <summary>
        /// Completion commits at DataBind priority, after the current input has been processed. The
        /// commit is dropped if the version changed in the meantime, for example because a new
        /// composition started or a value was applied.
        /// </summary>
        private void OnCompositionComplete(object sender, TextCompositionEventArgs e)
        {
            int version = compositionVersion;
            Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(delegate
            {
                if (version != compositionVersion)
                {
                    return;
                }

                composing = false;
                CommitText();
            }));
        }

        /// <summary>
        /// Deferred to Background priority. It is skipped if focus came back inside the box, the
        /// version changed, or the box is no longer loaded. Otherwise it clears composing even when
        /// no completion event arrived.
        /// </summary>
        private void OnFocusLost(object sender, KeyboardFocusChangedEventArgs e)
        {
            int version = compositionVersion;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
            {
                if (IsKeyboardFocusWithin || version != compositionVersion || !IsLoaded)
                {
                    return;
                }

                composing = false;
                CommitText();
            }));
        }

        /// <summary>
        /// SetCurrentValue keeps any binding on Value in place. UpdateSource then pushes the text
        /// at once, whatever the binding's update trigger is. The synchronizing flag makes the
        /// resulting OnValueChanged return early.
        /// </summary>
        private void CommitText()
        {
            if (synchronizing)
            {
                return;
            }

            synchronizing = true;
            try
            {
                SetCurrentValue(ValueProperty, Text);
                GetBindingExpression(ValueProperty)?.UpdateSource();
                UpdateCount();
            }
            finally
            {
                synchronizing = false;
            }
        }

        /// <summary>
        /// If the DataContext is a CommonPhrasesViewModel with no Draft, the incoming value is not
        /// applied. Instead, at Background priority, the Draft's content is read again, or empty if
        /// there is still none, and applied only if Text or Value differs from it. Otherwise the
        /// new value is applied, with null treated as empty.
        /// </summary>
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CommonPhraseContentBox box = (CommonPhraseContentBox)d;
            if (box.synchronizing)
            {
                return;
            }

            CommonPhrasesViewModel model = box.DataContext as CommonPhrasesViewModel;
            if (model != null && model.Draft == null)
            {
                box.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
                {
                    CommonPhrasesViewModel current = box.DataContext as CommonPhrasesViewModel;
                    if (current == null)
                    {
                        return;
                    }

                    string value = current.Draft?.Content ?? string.Empty;
                    if (box.Text != value || box.Value != value)
                    {
                        box.ApplyValue(value);
                    }
                }));
                return;
            }

            box.ApplyValue((string)e.NewValue ?? string.Empty);
        }

        /// <summary>
        /// Applying a value abandons any composition and bumps the version, so pending deferred
        /// commits are dropped. Value and Text are written only when they differ.
        /// </summary>
        private void ApplyValue(string value)
        {
            if (synchronizing)
            {
                return;
            }

            synchronizing = true;
            try
            {
                composing = false;
                compositionVersion++;
                if (Value != value)
                {
                    SetCurrentValue(ValueProperty, value);
                }
                if (Text != value)
                {
                    Text = value;
                }
                // Turning IsUndoEnabled off clears the TextBox undo stack, and restoring the old
                // setting re-enables undo. Undo therefore cannot bring back text from before the
                // applied value.
                bool undoEnabled = IsUndoEnabled;
                SetCurrentValue(IsUndoEnabledProperty, false);
                SetCurrentValue(IsUndoEnabledProperty, undoEnabled);
                UpdateCount();
            }
            finally
            {
                synchronizing = false;
            }
        }

        private void UpdateCount()
        {
            // The private key is required here because the property is read-only.
            SetValue(VisibleCharacterCountPropertyKey, CommonPhraseTextRules.CountContent(Text));
        }
    }
}
