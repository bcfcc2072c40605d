using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MellaRix.Settings.ViewModels.Keyboard;

namespace MellaRix.Settings.UI.Controls
{
    /// <summary>
    /// Edits the fuzzy-pinyin switch and pairs of the KeyboardSettingsViewModel it is given as
    /// DataContext. The boxes hold their edits (UpdateSourceTrigger=Explicit): confirm writes them
    /// to the view model and saves them in one patch, and ✕ leaves the view model as it opened.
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
            foreach (var box in PairsGrid.Children.OfType<CheckBox>().Prepend(EnableFuzzyBox))
            {
                box.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateSource();
            }
            (DataContext as KeyboardSettingsViewModel)?.CommitFuzzySettings();
            _onClose?.Invoke();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e) => _onClose?.Invoke();
    }
}
