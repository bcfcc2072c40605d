/*
 * Drives an account page through Closed, Loading, Ready, Unavailable and Failed using one injected
 * loader, and exposes state, status text and a retry command for binding. OpenAsync starts the
 * first load, RetryAsync reloads only after a failure, and ReportPageFailure, Close and Dispose
 * cut a load short. Each load start and each interruption bumps a shared revision counter, so a
 * load that finishes after being superseded or closed leaves the state alone. SetState is where
 * the state changes, and it re-raises every derived property and the command's can-execute.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MellaRix.Settings.ViewModels.Base;

namespace MellaRix.Settings.ViewModels.Account
{
    public enum AccountPageState
    {
        Closed,
        Loading,
        Ready,
        Unavailable,
        Failed
    }

    public sealed class AccountPageViewModel : ObservableObject, IDisposable
    {
        private readonly Func<CancellationToken, Task<AccountPageState>> loadPage;
        /// <summary>
        /// Source of the load in flight, or null; code that clears this field takes over cancelling
        /// it, and LoadAsync disposes its own source when it ends.
        /// </summary>
        private CancellationTokenSource pendingLoad;
        private AccountPageState state = AccountPageState.Closed;
        /// <summary>
        /// A load captures this value when it starts and compares it again when it ends to learn
        /// whether it is still current.
        /// </summary>
        private long revision;
        private bool opened;
        private bool disposed;
        private bool isManagement;

        public AccountPageViewModel(Func<CancellationToken, Task<AccountPageState>> loadPage)
        {
            this.loadPage = loadPage ?? throw new ArgumentNullException(nameof(loadPage));
            // The command discards the returned task; its enabled state follows CanRetry and is
            // refreshed by SetState.
            RetryCommand = new RelayCommand(() => _ = RetryAsync(), () => CanRetry);
        }

        public RelayCommand RetryCommand { get; }
        public bool IsManagement
        {
            get => isManagement;
            set
            {
                if (SetProperty(ref isManagement, value))
                {
                    OnPropertyChanged(nameof(StatusTitle));
                    OnPropertyChanged(nameof(StatusDetail));
                }
            }
        }
        public AccountPageState State => state;
        public bool IsLoading => state == AccountPageState.Loading;
        public bool IsReady => state == AccountPageState.Ready;
        public bool CanRetry => opened && state == AccountPageState.Failed;
        /// <summary>
        /// Unavailable and Failed have fixed titles; Closed, Loading and Ready all show the loading
        /// title chosen by IsManagement.
        /// </summary>
        public string StatusTitle => state switch
        {
            AccountPageState.Unavailable => "当前版本暂不支持账号登录",
            AccountPageState.Failed => "加载遇到问题，点击重试",
            _ => IsManagement ? "正在加载账号管理" : "正在加载登录页面"
        };
        public string StatusDetail => state == AccountPageState.Unavailable
            ? "请继续使用输入法，账号登录功能将在后续版本提供。"
            : string.Empty;

        public Task OpenAsync()
        {
            // Once disposed, the page never opens again, and an open page must be closed before
            // this method loads again.
            if (disposed || opened) return Task.CompletedTask;
            opened = true;
            return LoadAsync();
        }

        public Task RetryAsync() => CanRetry ? LoadAsync() : Task.CompletedTask;

        /// <summary>
        /// Cancels the pending load and presents the failed state.
        /// </summary>
        public void ReportPageFailure()
        {
            if (disposed || !opened) return;

            // Bumping the revision before cancelling makes the cancelled load ignore both its
            // result and its cancellation exception.
            revision++;
            var cancellation = pendingLoad;
            pendingLoad = null;
            SetState(AccountPageState.Failed);
            try { cancellation?.Cancel(); } catch (AggregateException) { }
        }

        private async Task LoadAsync()
        {
            // Example: an open sets revision 1 and a Close sets 2, so a result that load 1 returns
            // later fails the check below and is dropped.
            var currentRevision = ++revision;
            var cancellation = new CancellationTokenSource();
            pendingLoad = cancellation;
            SetState(AccountPageState.Loading);
            try
            {
                var result = await loadPage(cancellation.Token);
                if (!opened || currentRevision != revision) return;
                // Only Ready and Unavailable pass through; any other value the loader returns,
                // such as Loading or Closed, is shown as Failed.
                SetState(result is AccountPageState.Ready or AccountPageState.Unavailable
                    ? result : AccountPageState.Failed);
            }
            catch
            {
                // Any exception, cancellation included, becomes Failed only for the current load
                // of an open page.
                if (opened && currentRevision == revision) SetState(AccountPageState.Failed);
            }
            finally
            {
                // The field is cleared only if no newer load has replaced it, so a newer source
                // stays reachable for cancellation.
                if (ReferenceEquals(pendingLoad, cancellation)) pendingLoad = null;
                cancellation.Dispose();
            }
        }

        public void Close()
        {
            if (!opened) return;
            opened = false;
            revision++;
            var cancellation = pendingLoad;
            pendingLoad = null;
            SetState(AccountPageState.Closed);
            try { cancellation?.Cancel(); } catch (AggregateException) { }
        }

        public void Dispose()
        {
            // Set before Close so that OpenAsync refuses any later reopen.
            disposed = true;
            Close();
        }

        private void SetState(AccountPageState value)
        {
            if (!SetProperty(ref state, value)) return;
            OnPropertyChanged(nameof(IsLoading));
            OnPropertyChanged(nameof(IsReady));
            OnPropertyChanged(nameof(CanRetry));
            OnPropertyChanged(nameof(StatusTitle));
            OnPropertyChanged(nameof(StatusDetail));
            RetryCommand.RaiseCanExecuteChanged();
        }
    }
}
