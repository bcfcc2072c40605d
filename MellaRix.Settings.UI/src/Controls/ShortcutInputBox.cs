/*
 * Captures a keyboard shortcut in a focusable box. Gaining focus resets the capture session and
 * asks the settings client to hold back its hotkeys for the window handle. Preview key events are
 * turned into virtual-key codes and passed to the session, and a committed combo is validated
 * before it becomes Value. Validation failures and the session's own errors are shown as text in
 * the box and raised as two separate events; ShortcutValidationFailedEventArgs carries the
 * validator's reason. Refresh alone decides what the box shows, and each input handler and each
 * display-related property change ends by calling it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.Shortcut;

namespace MellaRix.Settings.UI.Controls
{
    /// <summary>
    /// Carries the Reason of a failed ShortcutValidationResult, not its Message; the box keeps the
    /// Message for its own display.
    /// </summary>
    public sealed class ShortcutValidationFailedEventArgs : EventArgs
    {
        public ShortcutValidationFailedEventArgs(string reason)
        {
            Reason = reason;
        }

        public string Reason { get; }
    }

    /// <summary>
    /// Records a shortcut. While focused it feeds key presses to a ShortcutCaptureSession, checks
    /// each committed combo with Validator (the local rules when none is set), keeps it in Value and
    /// raises ShortcutChanged. While recording, the settings center behind Client is asked to hold
    /// back its own hotkeys for this window. Value and HasError are set as current values, so a
    /// page's one-way bindings (a saved shortcut and its conflict flag) stay in place.
    /// </summary>
    public sealed class ShortcutInputBox : Border
    {
        /// <summary>
        /// Two-way by default, so a binding can take the accepted combo back; any change redraws
        /// the box through OnDisplayChanged.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(ShortcutComboModel), typeof(ShortcutInputBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnDisplayChanged));

        public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
            nameof(PlaceholderText), typeof(string), typeof(ShortcutInputBox),
            new PropertyMetadata(string.Empty, OnDisplayChanged));

        /// <summary>
        /// Has no metadata and no default; when it is null, OnCommitted falls back to
        /// LocalShortcutValidator.ValidateRules.
        /// </summary>
        public static readonly DependencyProperty ValidatorProperty = DependencyProperty.Register(
            nameof(Validator), typeof(Func<ShortcutComboModel, ShortcutValidationResult>), typeof(ShortcutInputBox));

        public static readonly DependencyProperty ClientProperty = DependencyProperty.Register(
            nameof(Client), typeof(ISettingsClient), typeof(ShortcutInputBox));

        public static readonly DependencyProperty HasErrorProperty = DependencyProperty.Register(
            nameof(HasError), typeof(bool), typeof(ShortcutInputBox),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnDisplayChanged));

        /// <summary>
        /// Holds the keys pressed so far; its Committed and ImmediateError events drive validation
        /// and the error display here.
        /// </summary>
        private readonly ShortcutCaptureSession session = new ShortcutCaptureSession();
        private readonly TextBlock display = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// While set, this text takes priority over everything else Refresh could show.
        /// </summary>
        private string errorMessage;
        /// <summary>
        /// Non-null only between a started recording and the next StopRecording; it blocks a second
        /// start and names the recording to stop.
        /// </summary>
        private string recordingCookie;
        /// <summary>
        /// Tail of the chain of background pipe calls; each start or stop continues from it, so the
        /// calls run in the order they were made.
        /// </summary>
        private Task recordingCalls = Task.CompletedTask;

        public ShortcutInputBox()
        {
            // Focusable plus a transparent, not null, background lets the Border receive clicks
            // and keyboard focus over its empty areas too.
            Focusable = true;
            Background = Brushes.Transparent;
            Cursor = Cursors.Hand;
            Child = display;
            session.Committed += OnCommitted;
            session.ImmediateError += OnImmediateError;
            // Draws the placeholder at once, because no property change has fired yet.
            Refresh();
        }

        public event EventHandler<ShortcutChangedEventArgs> ShortcutChanged;

        public event EventHandler EditingStarted;

        public event EventHandler<ShortcutSessionErrorEventArgs> SessionError;

        public event EventHandler<ShortcutValidationFailedEventArgs> ValidationFailed;

        public ShortcutComboModel Value
        {
            get => (ShortcutComboModel)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public string PlaceholderText
        {
            get => (string)GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }

        public Func<ShortcutComboModel, ShortcutValidationResult> Validator
        {
            get => (Func<ShortcutComboModel, ShortcutValidationResult>)GetValue(ValidatorProperty);
            set => SetValue(ValidatorProperty, value);
        }

        public ISettingsClient Client
        {
            get => (ISettingsClient)GetValue(ClientProperty);
            set => SetValue(ClientProperty, value);
        }

        public bool HasError
        {
            get => (bool)GetValue(HasErrorProperty);
            set => SetValue(HasErrorProperty, value);
        }

        private static void OnDisplayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ShortcutInputBox)d).Refresh();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // A click only moves focus; recording begins in OnGotKeyboardFocus.
            Focus();
            e.Handled = true;
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            session.Reset();
            StartRecording();
            EditingStarted?.Invoke(this, EventArgs.Empty);
            Refresh();
        }

        /// <summary>
        /// Leaving the box drops an unfinished combo and its error; the last accepted Value stays.
        /// </summary>
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            session.Reset();
            // Pairs with the start made on focus; StopRecording returns early when no start went
            // through.
            StopRecording();
            ClearError();
            Refresh();
        }

        /// <summary>
        /// Every key is taken while recording, so Alt, Tab and the like do not act on the window.
        /// Backspace starts the combo over.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            // 0x08 is the Backspace virtual-key code; 0 means the key has no virtual-key mapping,
            // so nothing reaches the session, yet the press is still swallowed.
            int vk = VirtualKey(e);
            if (vk == 0x08)
            {
                session.Backspace();
            }
            else if (vk != 0)
            {
                session.KeyDown(vk);
            }
            e.Handled = true;
            Refresh();
        }

        protected override void OnPreviewKeyUp(KeyEventArgs e)
        {
            base.OnPreviewKeyUp(e);
            int vk = VirtualKey(e);
            // Backspace's key-up is skipped because its key-down never reached the session as a
            // key.
            if (vk != 0 && vk != 0x08)
            {
                session.KeyUp(vk);
            }
            e.Handled = true;
            Refresh();
        }

        private static int VirtualKey(KeyEventArgs e)
        {
            // Alt combos arrive as Key.System and IME-handled keys as Key.ImeProcessed, with the
            // real key in SystemKey or ImeProcessedKey; without this, Alt+S would record the
            // System key instead of S.
            Key key = e.Key == Key.System ? e.SystemKey
                : e.Key == Key.ImeProcessed ? e.ImeProcessedKey
                : e.Key;
            return KeyInterop.VirtualKeyFromKey(key);
        }

        /// <summary>
        /// The session is reset after each combo, so keys still held from it cannot add to the
        /// next one.
        /// </summary>
        private void OnCommitted(object sender, ShortcutComboModel combo)
        {
            session.Reset();
            Func<ShortcutComboModel, ShortcutValidationResult> validator = Validator;
            // A null result counts as success, the same as Ok.
            ShortcutValidationResult result = validator != null ? validator(combo) : LocalShortcutValidator.ValidateRules(combo);
            if (result != null && !result.Ok)
            {
                errorMessage = result.Message;
                // Value is left as it was on failure, so the last accepted shortcut shows again
                // once focus leaves.
                SetCurrentValue(HasErrorProperty, true);
                ValidationFailed?.Invoke(this, new ShortcutValidationFailedEventArgs(result.Reason));
                return;
            }
            // Clearing also re-reads a bound HasError, so a conflict flag the page sets for the
            // new combo can take effect.
            ClearError();
            SetCurrentValue(ValueProperty, combo);
            // The event carries the saved-binding form (modifier flags and key code), the same
            // pair ShortcutBindingConverter turns back into a combo.
            ShortcutChanged?.Invoke(this, new ShortcutChangedEventArgs(combo.ToBindingModifierFlags(), combo.ToBindingKeyCode()));
        }

        private void OnImmediateError(object sender, string reason)
        {
            errorMessage = LocalShortcutValidator.MessageFor(reason);
            SetCurrentValue(HasErrorProperty, true);
            // ImmediateErrorCombo is read while the event is being handled, before anything resets
            // the session.
            SessionError?.Invoke(this, new ShortcutSessionErrorEventArgs(reason, session.ImmediateErrorCombo));
        }

        /// <summary>
        /// Drops this box's own error; a HasError bound one way reads its source again.
        /// </summary>
        private void ClearError()
        {
            errorMessage = null;
            SetCurrentValue(HasErrorProperty, false);
            // Without a binding this call is skipped and HasError simply stays false.
            BindingOperations.GetBindingExpressionBase(this, HasErrorProperty)?.UpdateTarget();
        }

        private void Refresh()
        {
            if (HasError)
            {
                // A resource reference, so a theme switch recolours the error text; ClearValue
                // lets the inherited foreground apply again.
                display.SetResourceReference(TextBlock.ForegroundProperty, "SettingsDangerBrush");
            }
            else
            {
                display.ClearValue(TextBlock.ForegroundProperty);
            }
            string text;
            // Order of choice: error text, then the combo in progress while focused, then the
            // saved Value while unfocused, otherwise the placeholder; for example, focused with no
            // key pressed shows the placeholder, not the saved Value.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                text = errorMessage;
            }
            else if (IsKeyboardFocused && !session.IsEmpty)
            {
                text = session.BuildCurrentCombo().ToDisplayText();
            }
            else if (!IsKeyboardFocused && Value != null && !Value.IsEmpty)
            {
                text = Value.ToDisplayText();
            }
            else
            {
                text = PlaceholderText;
            }
            ShortcutTextHelper.SetShortcutText(display, text);
        }

        /// <summary>
        /// The pipe calls block, so they run off the UI thread, one after another so a stop never
        /// overtakes its start; a failure only means the settings center keeps its hotkeys during
        /// this recording.
        /// </summary>
        private void StartRecording()
        {
            ISettingsClient client = Client;
            // A handle exists only once the box is inside a shown HwndSource; without one nothing
            // starts and recordingCookie stays null, so the matching stop is skipped too.
            var source = PresentationSource.FromVisual(this) as HwndSource;
            if (client == null || source == null || recordingCookie != null)
            {
                return;
            }
            // A fresh cookie for each recording lets the stop call name exactly the recording it
            // ends.
            string cookie = recordingCookie = Guid.NewGuid().ToString("N");
            // Client, the handle and the cookie are copied to locals because the continuation runs
            // on a pool thread, where dependency properties cannot be read.
            long hwnd = source.Handle.ToInt64();
            recordingCalls = recordingCalls.ContinueWith(_ =>
            {
                try { client.StartShortcutRecording(hwnd, cookie); }
                catch (Exception) { }
            }, TaskScheduler.Default);
        }

        private void StopRecording()
        {
            ISettingsClient client = Client;
            string cookie = recordingCookie;
            // Cleared before the call is queued, so refocusing can start a new recording
            // immediately.
            recordingCookie = null;
            if (client == null || cookie == null)
            {
                return;
            }
            recordingCalls = recordingCalls.ContinueWith(_ =>
            {
                try { client.StopShortcutRecording(cookie); }
                catch (Exception) { }
            }, TaskScheduler.Default);
        }
    }
}
