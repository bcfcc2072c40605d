using System;
using System.Windows;
using System.Windows.Controls;
using MellaRix.Settings.ViewModels.Keyboard;

namespace MellaRix.Settings.UI.Controls
{
    /// <summary>
    /// Edits the fuzzy-pinyin switch and pairs of the KeyboardSettingsViewModel it is given as
    /// DataContext. The flags send nothing as they change; confirm saves them in one patch.
    /// </summary>
    public partial class FuzzySettingsDialog : UserControl
    {
        private readonly Action _onClose;

        public FuzzySettingsDialog(Action onClose)
        {
            InitializeComponent();
            _onClose = onClose;
        }

        private void OnConfirmClick(object sender, RoutedEventArgs e)
        {
            (DataContext as KeyboardSettingsViewModel)?.CommitFuzzySettings();
            _onClose?.Invoke();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e) => _onClose?.Invoke();
    }
}
