using System;
using System.Windows;
using System.Windows.Controls;

namespace MellaRix.Settings.UI.Controls
{
    /// <summary>
    /// Emoji and kaomoji recommendation switches of the KeyboardSettingsViewModel it is given as
    /// DataContext; each switch saves as it changes.
    /// </summary>
    public partial class ExpressionRecommendationSettingsDialog : UserControl
    {
        private readonly Action _onClose;

        public ExpressionRecommendationSettingsDialog(Action onClose)
        {
            InitializeComponent();
            _onClose = onClose;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e) => _onClose?.Invoke();
    }
}
