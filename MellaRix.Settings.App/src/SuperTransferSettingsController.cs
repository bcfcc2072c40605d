/*
 * Keeps the SuperTransfer page of a settings window refreshed while that page is on screen. It
 * follows the window's DataContext to the current SettingsShellViewModel, passes it the account
 * state (logged in and no cleanup pending), and runs a 15-second DispatcherTimer only while the
 * window is visible and the SuperTransfer tab is current. A background task waits on a named
 * auto-reset event so another process can signal a change, and each signal is marshalled to the
 * dispatcher to run the same refresh as a timer tick. Devices are re-fetched on entering the tab
 * and afterwards at most every six seconds when the view model reports NeedsDeviceRefresh.
 */
using MellaRix.Settings.App.Account;
using MellaRix.Settings.App.Logging;
using MellaRix.Settings.ViewModels.Shell;
using MellaRix.Settings.UI.Views.Pages;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace MellaRix.Settings.App
{
    internal sealed class SuperTransferSettingsController
    {
        /// <summary>
        /// Minimum gap between device refreshes started by ticks or change signals; the refresh on
        /// entering the tab does not check it.
        /// </summary>
        private static readonly TimeSpan DeviceRetryInterval = TimeSpan.FromSeconds(6);
        /// <summary>
        /// The Local\ prefix places the named event in the current session's namespace.
        /// </summary>
        private const string ChangeEventName = @"Local\MellaRixSuperTransferChanged";
        private readonly Window owner;
        private readonly SettingsAccountController account;
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Null when the named event cannot be created or opened; WaitForChanges then only waits
        /// for the stop event.
        /// </summary>
        private readonly EventWaitHandle changeEvent = TryOpenChangeEvent();
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        private readonly Task waitLoop;
        private SettingsShellViewModel shell;
        /// <summary>
        /// MinValue lets the first throttled device refresh run at once.
        /// </summary>
        private DateTime lastDeviceRetry = DateTime.MinValue;

        internal SuperTransferSettingsController(Window owner, SettingsAccountController account)
        {
            this.owner = owner;
            this.account = account;
            // Login requests bubble up from the page as routed events and are caught here on the
            // owner window.
            owner.AddHandler(SuperTransferSettingsPage.LoginRequestedEvent, new RoutedEventHandler(OnLogin));
            owner.DataContextChanged += OnDataContextChanged;
            owner.Activated += OnActivated;
            owner.IsVisibleChanged += OnVisibilityChanged;
            owner.Closed += OnClosed;
            account.State.PropertyChanged += OnAccountChanged;
            timer.Tick += OnTick;
            // Picks up a DataContext that was already set before this controller was created.
            BindShell();
            // Blocks a thread-pool thread in WaitAny for the lifetime of the window.
            waitLoop = Task.Run(delegate { WaitForChanges(); });
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            BindShell();
        }

        private void OnActivated(object sender, EventArgs e)
        {
            RefreshTimer();
        }

        private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            RefreshTimer();
        }

        private void BindShell()
        {
            // Unsubscribing from the previous view model keeps its tab changes from restarting the
            // timer.
            if (shell != null) shell.PropertyChanged -= OnShellChanged;
            shell = owner.DataContext as SettingsShellViewModel;
            if (shell != null)
            {
                shell.PropertyChanged += OnShellChanged;
                shell.SuperTransfer.AccountChanged(account.State.IsLoggedIn && !account.State.CleanupPending);
            }
            RefreshTimer();
        }

        private void OnShellChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentTab") RefreshTimer();
        }

        private void OnAccountChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "IsLoggedIn" && e.PropertyName != "CleanupPending") return;
            if (shell != null) shell.SuperTransfer.AccountChanged(account.State.IsLoggedIn && !account.State.CleanupPending);
            RefreshTimer();
        }

        /// <summary>
        /// The timer runs only while the window is visible and the SuperTransfer tab is current. Every
        /// visibility, tab, account or activation change re-checks this and also triggers an
        /// immediate refresh.
        /// </summary>
        private void RefreshTimer()
        {
            timer.Stop();
            if (!owner.IsVisible || shell == null || shell.CurrentTab != SettingsTab.SuperTransfer) return;
            timer.Start();
            // Because the timer is stopped and started again, each qualifying change also restarts
            // the 15-second interval.
            RefreshDevicesOnEntry();
        }

        private async void RefreshDevicesOnEntry()
        {
            try
            {
                // Captured so that after the await the code can tell whether the DataContext
                // changed; devices are refreshed only if the same shell is still bound, the window
                // is visible and the tab is still current.
                SettingsShellViewModel current = shell;
                if (current == null) return;
                await current.SuperTransfer.RefreshStateAsync();
                if (shell == current && owner.IsVisible && current.CurrentTab == SettingsTab.SuperTransfer)
                    await current.SuperTransfer.RefreshDevicesAsync();
            }
            catch (Exception)
            {
                SettingsLog.Warn("super transfer entry refresh unavailable");
            }
        }

        private static EventWaitHandle TryOpenChangeEvent()
        {
            try
            {
                // Creates the event or opens an existing one with that name; auto-reset means each
                // Set releases one wait and clears itself.
                return new EventWaitHandle(false, EventResetMode.AutoReset, ChangeEventName);
            }
            catch (Exception exception)
            {
                SettingsLog.Warn("super transfer change event unavailable: " + exception.GetType().Name);
                return null;
            }
        }

        private void WaitForChanges()
        {
            if (changeEvent == null)
            {
                // Without a change event the task just blocks until close, so the one-second wait
                // in OnClosed returns promptly.
                try { stopEvent.WaitOne(); } catch (ObjectDisposedException) { }
                return;
            }
            WaitHandle[] handles = new WaitHandle[] { changeEvent, stopEvent };
            while (true)
            {
                int index;
                try { index = WaitHandle.WaitAny(handles); }
                catch (ObjectDisposedException) { break; }
                // Index 1 is stopEvent; WaitAny returns the lowest signalled index, so a pending
                // change signal is handled before a stop.
                if (index == 1) return;
                try
                {
                    // BeginInvoke queues the refresh without waiting for it; if the dispatcher can
                    // no longer accept work the loop ends.
                    owner.Dispatcher.BeginInvoke(new Action(delegate { RefreshFromEventAsync(); }));
                }
                catch (Exception) { break; }
            }
        }

        private async void OnTick(object sender, EventArgs e)
        {
            await RefreshFromEventAsync();
        }

        private async Task RefreshFromEventAsync()
        {
            try
            {
                SettingsShellViewModel current = shell;
                // Signals that arrive while the window is hidden or on another tab are dropped.
                if (current == null || !owner.IsVisible || current.CurrentTab != SettingsTab.SuperTransfer) return;
                await current.SuperTransfer.RefreshStateAsync();
                // Example: after a device refresh at 10:00:00, a tick at 10:00:04 skips it (4 s <
                // 6 s) and one at 10:00:15 runs it; the time is recorded before awaiting, so
                // overlapping callers are throttled too.
                if (shell == current && current.SuperTransfer.NeedsDeviceRefresh && DateTime.UtcNow - lastDeviceRetry >= DeviceRetryInterval)
                {
                    lastDeviceRetry = DateTime.UtcNow;
                    await current.SuperTransfer.RefreshDevicesAsync();
                }
            }
            catch (Exception)
            {
                SettingsLog.Warn("super transfer refresh unavailable");
            }
        }

        private void OnLogin(object sender, RoutedEventArgs e)
        {
            // Marks the routed event handled so it stops bubbling past the window.
            e.Handled = true;
            account.RequestLogin("crosscopy");
        }

        private void OnClosed(object sender, EventArgs e)
        {
            timer.Stop();
            timer.Tick -= OnTick;
            // Wakes the wait loop and gives it up to one second to exit before the handles it
            // waits on are disposed.
            stopEvent.Set();
            try { waitLoop.Wait(TimeSpan.FromSeconds(1)); } catch (Exception) { }
            changeEvent?.Dispose();
            stopEvent.Dispose();
            account.State.PropertyChanged -= OnAccountChanged;
            if (shell != null) shell.PropertyChanged -= OnShellChanged;
            owner.DataContextChanged -= OnDataContextChanged;
            owner.Activated -= OnActivated;
            owner.IsVisibleChanged -= OnVisibilityChanged;
            owner.Closed -= OnClosed;
            // Delegate equality compares target and method, so this new delegate removes the
            // handler added in the constructor.
            owner.RemoveHandler(SuperTransferSettingsPage.LoginRequestedEvent, new RoutedEventHandler(OnLogin));
        }
    }
}
