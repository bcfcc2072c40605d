/*
 * Code-behind for a dialog whose confirm and close buttons both invoke the callback passed to the
 * constructor; a null callback makes both clicks do nothing.
 */
namespace MellaRix.Settings.UI.Controls;

using System;
using System.Windows.Controls;

public partial class SmartTextRestartTipDialog : UserControl
{
    private readonly Action _onClose;

    public SmartTextRestartTipDialog(Action onClose)
    {
        InitializeComponent();
        _onClose = onClose;
    }

    private void OnConfirmClick(object sender, System.Windows.RoutedEventArgs e) => _onClose?.Invoke();
    private void OnCloseClick(object sender, System.Windows.RoutedEventArgs e) => _onClose?.Invoke();
}
