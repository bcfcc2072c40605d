using System;
using System.Windows;
using System.Windows.Controls;

namespace MellaRix.Settings.UI.Controls
{
    /// <summary>
    /// Closed only from within; the shell ignores backdrop clicks for this dialog.
    /// </summary>
    public partial class DialectSupportDialog : UserControl
    {
        private readonly Action _onClose;

        public DialectSupportDialog(Action onClose)
        {
            InitializeComponent();
            _onClose = onClose;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e) => _onClose?.Invoke();
    }
}
