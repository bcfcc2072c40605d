using System.Windows;
using System.Windows.Input;
using MellaRix.Settings.UI.Controls;
using MellaRix.Settings.ViewModels.Shell;
namespace MellaRix.Settings.UI.Views.Shell;

public partial class SettingsShellView
{
    public SettingsShellView()
    {
        this.InitializeComponent();
        // Hands the overlay host to ModalOverlayService, which pages use to show dialogs.
        ModalOverlayService.Register(this.ModalOverlayHost, this.ModalOverlayContent);
    }

    private void OnOverlayBackdropMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only clicks on the backdrop itself close the dialog; clicks inside the dialog have a
        // different source.
        if (e.OriginalSource != this.ModalOverlayHost)
        {
            return;
        }

        // These dialogs ignore backdrop clicks and must be closed from within.
        if (this.ModalOverlayContent.Content is FuzzySettingsDialog ||
            this.ModalOverlayContent.Content is DialectSupportDialog)
        {
            return;
        }

        ModalOverlayService.Hide();
    }

    /// <summary>
    /// Keyboard focus on a sidebar item selects it, the same as a click. Focus that a mouse press
    /// gives is left to the click's command, so one click selects once.
    /// </summary>
    private void OnSidebarButtonGotFocus(object sender, RoutedEventArgs e)
    {
        if (Mouse.LeftButton != MouseButtonState.Pressed &&
            e.OriginalSource is FrameworkElement fe &&
            fe.DataContext is SidebarItemViewModel item &&
            item.SelectCommand != null && item.SelectCommand.CanExecute(null))
        {
            item.SelectCommand.Execute(null);
        }
    }
}
