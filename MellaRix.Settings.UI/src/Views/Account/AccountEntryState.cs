/*
 * Holds the state of an account entry as bindable properties: login, busy, restoring and
 * cleanup-pending flags, plus screen name, status text, avatar image and retry label. Each setter
 * passes its backing field and the new value to the base class's SetProperty.
 */
using System.Windows.Media;
using MellaRix.Settings.ViewModels.Base;

namespace MellaRix.Settings.UI.Views.Account;

public sealed class AccountEntryState : ObservableObject
{
    private bool loggedIn;
    private bool busy;
    private bool restoring;
    private bool cleanupPending;
    private string screenName = string.Empty;
    private string status = string.Empty;
    private ImageSource? avatar;
    /// <summary>
    /// This is the only field with a non-empty default, so RetryLabel returns this text until a
    /// caller sets another.
    /// </summary>
    private string retryLabel = "重试清理";

    public bool IsLoggedIn { get => loggedIn; set => SetProperty(ref loggedIn, value); }
    public bool IsBusy { get => busy; set => SetProperty(ref busy, value); }
    public bool IsRestoring { get => restoring; set => SetProperty(ref restoring, value); }
    public bool CleanupPending { get => cleanupPending; set => SetProperty(ref cleanupPending, value); }
    public string ScreenName { get => screenName; set => SetProperty(ref screenName, value); }
    public string Status { get => status; set => SetProperty(ref status, value); }
    public ImageSource? Avatar { get => avatar; set => SetProperty(ref avatar, value); }
    public string RetryLabel { get => retryLabel; set => SetProperty(ref retryLabel, value); }
}
