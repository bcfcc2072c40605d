/*
 * Code-behind for a WPF clipboard-history page. It takes a ClipboardSettingsViewModel from
 * DataContext and forwards row, checkbox, switch and toolbar events to it. An initial load and a
 * two-second state poll run only while the page is loaded and visible and the model reports
 * IsAvailable; RefreshActivation re-checks those conditions on every change. Toasts follow the
 * model's ToastVersion counter. A hovered row hides the divider of the row above it. Async
 * handlers swallow every exception so an event handler never faults the dispatcher.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MellaRix.Settings.UI.Controls.CommonPhrases;
using MellaRix.Settings.UI.Themes;
using MellaRix.Settings.ViewModels.Clipboard;

namespace MellaRix.Settings.UI.Views.Pages
{
    public partial class ClipboardSettingsPage
    {
        /// <summary>
        /// Delay between RefreshStateAsync calls while the page is active.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan ToastDuration = TimeSpan.FromSeconds(2);

        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so the tick handlers can touch controls and the
        /// view model directly.
        /// </summary>
        private readonly DispatcherTimer pollTimer = new DispatcherTimer { Interval = PollInterval };
        private readonly DispatcherTimer toastTimer = new DispatcherTimer { Interval = ToastDuration };

        private ClipboardSettingsViewModel viewModel;
        /// <summary>
        /// True between Loaded and Unloaded; a repeated Loaded or Unloaded is ignored, and
        /// DataContext changes before loading wait for OnLoaded to pick up the current context.
        /// </summary>
        private bool attached;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so only one LoadInitialAsync runs at a time.
        /// </summary>
        private int initialLoadInFlight;
        /// <summary>
        /// Last ToastVersion shown; reset to 0 on detach so a new model's first toast is not
        /// mistaken for one already handled.
        /// </summary>
        private int handledToastVersion;
        /// <summary>
        /// Row border under the mouse, plus the divider currently hidden because of it.
        /// </summary>
        private Border hoveredRow;
        private Border adjacentDivider;

        public ClipboardSettingsPage()
        {
            InitializeComponent();
            pollTimer.Tick += OnPollTick;
            toastTimer.Tick += OnToastTick;
            ClipboardScroll.ScrollChanged += OnScrollChanged;
            ClipboardItems.LayoutUpdated += OnItemsLayoutUpdated;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsVisibleChanged += OnIsVisibleChanged;
            DataContextChanged += OnDataContextChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (attached) return;
            attached = true;
            // Removing before adding keeps a single subscription; the static event would otherwise
            // keep the page referenced after it unloads.
            ThemeManager.ThemeChanged -= OnThemeChanged;
            ThemeManager.ThemeChanged += OnThemeChanged;
            RefreshEmptyIcon();

            AttachViewModel(DataContext as ClipboardSettingsViewModel);
            RefreshActivation();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (!attached) return;
            attached = false;
            ThemeManager.ThemeChanged -= OnThemeChanged;
            pollTimer.Stop();
            toastTimer.Stop();
            DetachViewModel();
        }

        private void OnThemeChanged(object sender, EventArgs e) => RefreshEmptyIcon();

        private void RefreshEmptyIcon()
        {
            ClipboardEmptyIcon.Source = CommonPhraseAssetExtension.Load(ThemeManager.IsDark
                ? "clipboard-empty-dark.svg"
                : "clipboard-empty-light.svg");
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!attached) return;
            AttachViewModel(e.NewValue as ClipboardSettingsViewModel);
            RefreshActivation();
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) => RefreshActivation();

        private void AttachViewModel(ClipboardSettingsViewModel model)
        {
            // Re-attaching the same instance, or null over null, keeps the current timers and
            // toast intact.
            if (ReferenceEquals(viewModel, model)) return;
            // Detaching first clears hover state, timers and any visible toast belonging to the
            // previous model.
            DetachViewModel();
            viewModel = model;
            if (viewModel != null) viewModel.PropertyChanged += OnViewModelChanged;
            // With no model the switch shows unchecked.
            RefreshSwitchState();
        }

        private void DetachViewModel()
        {
            ClearHoveredRow();
            if (viewModel != null) viewModel.PropertyChanged -= OnViewModelChanged;
            viewModel = null;
            pollTimer.Stop();
            toastTimer.Stop();
            handledToastVersion = 0;
            ClipboardToastText.Text = string.Empty;
            ClipboardToast.Visibility = Visibility.Collapsed;
        }

        private void RefreshActivation()
        {
            // Any failed condition stops polling only; a toast already showing keeps its own
            // timer.
            if (!attached || !IsVisible || viewModel == null || !viewModel.IsAvailable)
            {
                pollTimer.Stop();
                return;
            }
            EnsureInitialLoad();
            pollTimer.Start();
        }

        private async void EnsureInitialLoad()
        {
            ClipboardSettingsViewModel model = viewModel;
            // Nothing to do when the model is missing, unavailable, busy or already loaded once.
            if (model == null || !model.IsAvailable || model.IsBusy || model.HasLoadedOnce) return;
            // Exchange returns the old value: if it was already 1, a load is in progress and this
            // call backs out.
            if (Interlocked.Exchange(ref initialLoadInFlight, 1) != 0) return;
            try { await model.LoadInitialAsync(); }
            catch (Exception) { }
            finally { Interlocked.Exchange(ref initialLoadInFlight, 0); }
        }

        private async void OnPollTick(object sender, EventArgs e)
        {
            ClipboardSettingsViewModel model = viewModel;
            // A busy model skips this tick rather than overlapping another operation.
            if (model == null || model.IsBusy) return;
            try { await model.RefreshStateAsync(); }
            catch (Exception) { }
        }

        private void OnViewModelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Comparing against handledToastVersion keeps a repeated notice for the same version
            // from restarting the toast.
            if (e.PropertyName == nameof(ClipboardSettingsViewModel.ToastVersion)
                && viewModel.ToastVersion != handledToastVersion)
            {
                ShowToast();
            }
            else if (e.PropertyName == nameof(ClipboardSettingsViewModel.IsEnabled))
            {
                RefreshSwitchState();
            }
            else if (e.PropertyName == nameof(ClipboardSettingsViewModel.IsBatchMode))
            {
                UpdateAdjacentDivider();
            }
        }

        private void RefreshSwitchState() => ClipboardSwitch.IsChecked = viewModel?.IsEnabled == true;

        private async void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ClipboardSettingsViewModel model = viewModel;
            if (model == null) return;
            // Loads the next page once the view is within 40 pixels of the bottom, e.g. offset 560
            // + viewport 400 = 960 against extent 1000 - 40 = 960 triggers a load.
            if (ClipboardScroll.VerticalOffset + ClipboardScroll.ViewportHeight
                < ClipboardScroll.ExtentHeight - 40) return;
            try { await model.LoadNextPageAsync(); }
            catch (Exception) { }
        }

        private void ShowToast()
        {
            ClipboardSettingsViewModel model = viewModel;
            // An empty message shows nothing and leaves the version unrecorded.
            if (model == null || model.ToastMessage.Length == 0) return;
            handledToastVersion = model.ToastVersion;
            ClipboardToastText.Text = model.ToastMessage;
            ClipboardToast.Visibility = Visibility.Visible;
            // Stop then Start restarts the countdown, so a new toast gets the full two seconds.
            toastTimer.Stop();
            toastTimer.Start();
        }

        private void OnToastTick(object sender, EventArgs e)
        {
            // Stopping on the first tick makes the timer one-shot.
            toastTimer.Stop();
            ClipboardToast.Visibility = Visibility.Collapsed;
            viewModel?.ClearToast();
        }

        private async void OnToggleEnabled(object sender, RoutedEventArgs e)
        {
            ClipboardSettingsViewModel model = viewModel;
            if (model == null) return;
            // The requested state is read from the switch; the finally block re-syncs it to the
            // model's IsEnabled, so a failed change snaps the switch back.
            bool enabled = ClipboardSwitch.IsChecked == true;
            try { await model.SetEnabledAsync(enabled); }
            catch (Exception) { }
            finally { RefreshSwitchState(); }
        }

        /// <summary>
        /// Resolves the row item from the sender's DataContext; null when the sender is not a
        /// FrameworkElement or its context is another type.
        /// </summary>
        private static ClipboardItemViewModel Item(object sender)
            => (sender as FrameworkElement)?.DataContext as ClipboardItemViewModel;

        private void OnRowMouseEnter(object sender, MouseEventArgs e)
        {
            // The old row's divider is restored before tracking the new row.
            RestoreAdjacentDivider();
            hoveredRow = sender as Border;
            UpdateAdjacentDivider();
        }

        private void OnRowMouseLeave(object sender, MouseEventArgs e)
        {
            // A leave from a row that is no longer the hovered one does nothing.
            if (ReferenceEquals(hoveredRow, sender)) ClearHoveredRow();
        }

        /// <summary>
        /// After layout the row above may be a different container, so the divider is looked up
        /// again.
        /// </summary>
        private void OnItemsLayoutUpdated(object sender, EventArgs e)
        {
            if (hoveredRow != null) UpdateAdjacentDivider();
        }

        private void UpdateAdjacentDivider()
        {
            Border divider = FindAdjacentDivider();
            // No change when the same divider is found, which keeps frequent layout passes cheap.
            if (ReferenceEquals(adjacentDivider, divider)) return;
            RestoreAdjacentDivider();
            adjacentDivider = divider;
            // Hidden keeps the divider's space, so hovering does not shift rows.
            if (adjacentDivider != null) adjacentDivider.Visibility = Visibility.Hidden;
        }

        private Border FindAdjacentDivider()
        {
            // Batch mode never hides dividers.
            if (hoveredRow == null || viewModel?.IsBatchMode == true) return null;
            int index = ClipboardItems.Items.IndexOf(hoveredRow.DataContext);
            // Index 0 has no row above it, and -1 means the item is not in the list.
            if (index <= 0) return null;
            // The container can be null when it has not been generated; FindRowDivider returns
            // null then.
            DependencyObject previousContainer = ClipboardItems.ItemContainerGenerator.ContainerFromIndex(index - 1);
            return FindRowDivider(previousContainer);
        }

        /// <summary>
        /// Depth-first search of the visual tree for the first Border named RowDivider.
        /// </summary>
        private static Border FindRowDivider(DependencyObject parent)
        {
            if (parent == null) return null;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int index = 0; index < count; index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, index);
                if (child is Border border && border.Name == "RowDivider") return border;
                Border nested = FindRowDivider(child);
                if (nested != null) return nested;
            }
            return null;
        }

        private void ClearHoveredRow()
        {
            RestoreAdjacentDivider();
            hoveredRow = null;
        }

        private void RestoreAdjacentDivider()
        {
            // ClearValue drops the local Hidden so the template's own visibility applies again.
            adjacentDivider?.ClearValue(VisibilityProperty);
            adjacentDivider = null;
        }

        private void OnRowClick(object sender, MouseButtonEventArgs e)
        {
            ClipboardSettingsViewModel model = viewModel;
            ClipboardItemViewModel item = Item(sender);
            if (model == null || item == null) return;
            // In batch mode a click toggles selection; otherwise it copies the item.
            if (model.IsBatchMode) model.SetSelected(item.Id, !item.IsSelected);
            else model.CopyItem(item.Id);
        }

        private void OnSelectItem(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            ClipboardItemViewModel item = Item(sender);
            if (viewModel != null && checkBox?.IsEnabled == true && item != null)
                viewModel.SetSelected(item.Id, !item.IsSelected);
            // Re-reading the binding replaces the click's own toggle with the model's selection
            // state.
            checkBox?.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateTarget();
        }

        private void OnSelectAll(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            // Disabled checkboxes change nothing, but still resync from the binding.
            if (checkBox != null && checkBox.IsEnabled) viewModel?.SelectAll();
            checkBox?.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateTarget();
        }

        private void OnRequestDelete(object sender, RoutedEventArgs e)
        {
            ClipboardItemViewModel item = Item(sender);
            // Only asks the model for a delete; OnConfirmDelete performs it.
            if (item != null) viewModel?.RequestDelete(item.Id);
        }

        private async void OnConfirmDelete(object sender, RoutedEventArgs e)
        {
            ClipboardSettingsViewModel model = viewModel;
            ClipboardItemViewModel item = Item(sender);
            if (model == null || item == null) return;
            try { await model.ConfirmDeleteAsync(item.Id); }
            catch (Exception) { }
        }

        private async void OnAddToPhrases(object sender, RoutedEventArgs e)
        {
            ClipboardSettingsViewModel model = viewModel;
            ClipboardItemViewModel item = Item(sender);
            if (model == null || item == null) return;
            try { await model.AddToPhrasesAsync(item.Id); }
            catch (Exception) { }
        }

        private void OnEnterBatch(object sender, RoutedEventArgs e) => viewModel?.EnterBatchMode();
        private void OnExitBatch(object sender, RoutedEventArgs e) => viewModel?.ExitBatchMode();
        private void OnRequestBatchDelete(object sender, RoutedEventArgs e) => viewModel?.RequestBatchDelete();
        private void OnRequestClearAll(object sender, RoutedEventArgs e) => viewModel?.RequestClearAll();

        private async void OnBatchAdd(object sender, RoutedEventArgs e)
        {
            // Without a model a completed task is awaited, so the await stays valid.
            try { await (viewModel?.AddSelectedToPhrasesAsync() ?? System.Threading.Tasks.Task.CompletedTask); }
            catch (Exception) { }
        }
    }
}
