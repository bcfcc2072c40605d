using System.Windows;
using System.Windows.Controls;

namespace MellaRix.Settings.UI.Views.Account;

/// <summary>
/// Sign-in entry of the sidebar. It shows the AccountEntryState inherited from its window and
/// turns clicks into bubbling requests with itself as the source; the account controller handles
/// them on the window. Retrying a pending cleanup is a login request too.
/// </summary>
public partial class AccountEntryView : UserControl
{
    /// <summary>
    /// Inherited, so setting it once on the window reaches every entry view inside.
    /// </summary>
    public static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached(
        "State", typeof(AccountEntryState), typeof(AccountEntryView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly RoutedEvent LoginRequestedEvent = EventManager.RegisterRoutedEvent(
        "LoginRequested", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AccountEntryView));

    public static readonly RoutedEvent ManageRequestedEvent = EventManager.RegisterRoutedEvent(
        "ManageRequested", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AccountEntryView));

    public static readonly RoutedEvent SyncRequestedEvent = EventManager.RegisterRoutedEvent(
        "SyncRequested", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AccountEntryView));

    public static readonly RoutedEvent LogoutRequestedEvent = EventManager.RegisterRoutedEvent(
        "LogoutRequested", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AccountEntryView));

    public static readonly RoutedEvent MenuOpenedEvent = EventManager.RegisterRoutedEvent(
        "MenuOpened", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AccountEntryView));

    public AccountEntryView()
    {
        InitializeComponent();
    }

    public static void SetState(DependencyObject element, AccountEntryState value)
    {
        element.SetValue(StateProperty, value);
    }

    public static AccountEntryState GetState(DependencyObject element)
    {
        return (AccountEntryState)element.GetValue(StateProperty);
    }

    /// <summary>
    /// Puts keyboard focus back on whichever entry button is showing, after an account operation.
    /// </summary>
    public void FocusEntry()
    {
        (AccountButton.IsVisible ? AccountButton : LoginButton).Focus();
    }

    private void OnLoginClick(object sender, RoutedEventArgs e) => Raise(LoginRequestedEvent);

    private void OnAccountClick(object sender, RoutedEventArgs e)
    {
        AccountMenu.IsOpen = true;
        Raise(MenuOpenedEvent);
    }

    private void OnManageClick(object sender, RoutedEventArgs e) => RaiseFromMenu(ManageRequestedEvent);

    private void OnSyncClick(object sender, RoutedEventArgs e) => RaiseFromMenu(SyncRequestedEvent);

    private void OnLogoutClick(object sender, RoutedEventArgs e) => RaiseFromMenu(LogoutRequestedEvent);

    private void RaiseFromMenu(RoutedEvent routedEvent)
    {
        AccountMenu.IsOpen = false;
        Raise(routedEvent);
    }

    private void Raise(RoutedEvent routedEvent)
    {
        RaiseEvent(new RoutedEventArgs(routedEvent, this));
    }
}
