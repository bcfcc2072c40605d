using System;
using System.Windows;
using System.Windows.Controls;

namespace MellaRix.Settings.UI.Controls
{
    /// <summary>
    /// Confirms a switch to the temporary global voice mode: apply keeps it, stay keeps the
    /// continuous mode, and the close button reverts the pending choice, as does leaving the dialog
    /// any other way (a backdrop click) before a choice. onShown runs once, on the first Loaded.
    /// </summary>
    public partial class GlobalVoiceModeSwitchDialog : UserControl
    {
        private readonly Action _applyTemporary;
        private readonly Action _stayContinuous;
        private readonly Action _revert;
        private Action _onShown;
        private bool _resolved;

        public GlobalVoiceModeSwitchDialog(Action applyTemporary, Action stayContinuous, Action revert, Action onShown, string message, string applyText, string stayText)
        {
            InitializeComponent();
            _applyTemporary = applyTemporary;
            _stayContinuous = stayContinuous;
            _revert = revert;
            _onShown = onShown;
            MessageText.Text = message;
            ApplyButton.Content = applyText;
            StayButton.Content = stayText;
            Loaded += (s, e) =>
            {
                Action shown = _onShown;
                _onShown = null;
                shown?.Invoke();
            };
            Unloaded += (s, e) => Resolve(_revert);
        }

        private void OnApplyClick(object sender, RoutedEventArgs e) => Resolve(_applyTemporary);

        private void OnStayClick(object sender, RoutedEventArgs e) => Resolve(_stayContinuous);

        private void OnCloseClick(object sender, RoutedEventArgs e) => Resolve(_revert);

        private void Resolve(Action choice)
        {
            if (_resolved) return;
            _resolved = true;
            choice?.Invoke();
        }
    }
}
