/*
 * Connects the page to its CommonPhrasesViewModel. While the page is loaded it listens to the
 * model and its Clipboard, turns their open flags into ModalStateChanged and their ToastVersion
 * into a timed toast, and forwards button and row clicks to model methods. Attach is the only
 * place the model is switched: it runs on Loaded, on Unloaded with null, and on DataContext
 * changes while loaded, and each switch hides the toast and reports both states again. A model
 * that has not loaded yet gets its first load on attach, and scrolling near the bottom fetches
 * more pages; load failures are swallowed here.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MellaRix.Settings.ViewModels.CommonPhrases;

namespace MellaRix.Settings.UI.Views.Pages
{
    /// <summary>
    /// Common phrases page with its clipboard sub tab. The editor, the batch-delete confirmation,
    /// the clipboard dialog and the toast are overlays that CommonPhraseModalHost lifts over the
    /// whole window; the page tells it when a modal opens or closes and when the toast shows. A
    /// toast stays up for two seconds.
    /// </summary>
    public partial class CommonPhrasesSettingsPage : UserControl
    {
        private static readonly TimeSpan ToastDuration = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Fires once per toast, because OnToastTick stops it, so it never repeats.
        /// </summary>
        private readonly DispatcherTimer toastTimer = new DispatcherTimer { Interval = ToastDuration };
        private CommonPhrasesViewModel viewModel;
        /// <summary>
        /// The modal state last reported, so ModalStateChanged fires only on a real change.
        /// </summary>
        private bool modalOpen;
        /// <summary>
        /// The ToastVersion already shown or skipped; a toast appears only when the model's version
        /// differs from this.
        /// </summary>
        private int handledToastVersion;

        public CommonPhrasesSettingsPage()
        {
            InitializeComponent();
            toastTimer.Tick += OnToastTick;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // Before Loaded the change is left to OnLoaded, which reads the DataContext at that
            // point.
            DataContextChanged += (s, e) => { if (IsLoaded) Attach(e.NewValue as CommonPhrasesViewModel); };
        }

        public event EventHandler ModalStateChanged;

        public event EventHandler ToastStateChanged;

        public bool IsModalOpen
        {
            get
            {
                CommonPhrasesViewModel model = DataContext as CommonPhrasesViewModel;
                // Reads the current DataContext rather than the attached model, so it turns false
                // as soon as the context is gone.
                return model != null && (model.IsEditorOpen || model.IsBatchDeleteConfirmationOpen || model.Clipboard.IsDialogOpen);
            }
        }

        public bool IsToastVisible
        {
            get { return CommonPhrasesToast.Visibility == Visibility.Visible; }
        }

        private CommonPhrasesViewModel Model
        {
            get { return DataContext as CommonPhrasesViewModel; }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Attach(Model);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Attach(null);
        }

        private async void Attach(CommonPhrasesViewModel model)
        {
            // Attaching the same model again, for example on a repeated Loaded, returns here and
            // does not subscribe twice.
            if (ReferenceEquals(viewModel, model)) return;
            if (viewModel != null)
            {
                // Both handlers come off the old model, so its later changes no longer reach this
                // page.
                viewModel.PropertyChanged -= OnViewModelChanged;
                viewModel.Clipboard.PropertyChanged -= OnViewModelChanged;
            }
            toastTimer.Stop();
            CommonPhrasesToast.Visibility = Visibility.Collapsed;
            viewModel = model;
            // Starting from the model's current version means a toast raised before attaching is
            // not replayed.
            handledToastVersion = model?.ToastVersion ?? 0;
            RefreshModalState();
            // Reported even without a model, since the toast may have just been hidden above.
            ToastStateChanged?.Invoke(this, EventArgs.Empty);
            if (model == null) return;
            model.PropertyChanged += OnViewModelChanged;
            model.Clipboard.PropertyChanged += OnViewModelChanged;
            // Only a model that has never loaded and is not busy gets the initial load; any
            // exception from it is dropped.
            if (!model.HasLoadedOnce && !model.IsBusy)
            {
                try { await model.LoadInitialAsync(); }
                catch (Exception) { }
            }
        }

        private void OnViewModelChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsEditorOpen":
                case "IsBatchDeleteConfirmationOpen":
                // IsDialogOpen is raised by the Clipboard model, which shares this handler.
                case "IsDialogOpen":
                    RefreshModalState();
                    break;
                case "ToastVersion":
                    // Only the page model's ToastVersion counts; the same name raised by the
                    // Clipboard model is ignored.
                    if (ReferenceEquals(sender, viewModel)) RefreshToast();
                    break;
            }
        }

        private void RefreshModalState()
        {
            bool open = IsModalOpen;
            if (open == modalOpen) return;
            modalOpen = open;
            ModalStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each new toast version shows once and restarts the two seconds.
        /// </summary>
        private void RefreshToast()
        {
            // Example: with 3 already handled and the model at 4 with a message, the toast shows
            // and 4 becomes handled; if the message is empty, nothing shows and 4 stays unhandled.
            if (viewModel.ToastVersion == handledToastVersion || string.IsNullOrEmpty(viewModel.ToastMessage)) return;
            handledToastVersion = viewModel.ToastVersion;
            // Stop before Start restarts the interval, so a toast arriving while another is up
            // gets the full two seconds.
            toastTimer.Stop();
            CommonPhrasesToast.Visibility = Visibility.Visible;
            toastTimer.Start();
            ToastStateChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnToastTick(object sender, EventArgs e)
        {
            toastTimer.Stop();
            CommonPhrasesToast.Visibility = Visibility.Collapsed;
            ToastStateChanged?.Invoke(this, EventArgs.Empty);
            // The model hears about it last, after listeners have been told the toast is gone.
            viewModel?.ClearToast();
        }

        private static CommonPhraseItemViewModel Item(object sender)
        {
            return (sender as FrameworkElement)?.DataContext as CommonPhraseItemViewModel;
        }

        private void OnPhrasesTabClick(object sender, RoutedEventArgs e) => Model?.SelectSubTabByUser(CommonPhrasesSubTab.Phrases);

        private void OnClipboardTabClick(object sender, RoutedEventArgs e) => Model?.SelectSubTabByUser(CommonPhrasesSubTab.Clipboard);

        private void OnAddClick(object sender, RoutedEventArgs e) => Model?.BeginAdd();

        private void OnEnterBatchClick(object sender, RoutedEventArgs e) => Model?.EnterBatchMode();

        private void OnExitBatchClick(object sender, RoutedEventArgs e) => Model?.ExitBatchMode();

        private void OnSelectAllClick(object sender, RoutedEventArgs e) => Model?.SelectAll();

        private void OnRequestBatchDeleteClick(object sender, RoutedEventArgs e) => Model?.RequestBatchDelete();

        private void OnCancelBatchDeleteClick(object sender, RoutedEventArgs e) => Model?.CancelBatchDelete();

        private async void OnConfirmBatchDeleteClick(object sender, RoutedEventArgs e)
        {
            if (Model != null) await Model.ConfirmBatchDeleteAsync();
        }

        /// <summary>
        /// A row click selects in batch mode and opens the editor otherwise; the row's buttons
        /// handle their own clicks.
        /// </summary>
        private void OnItemClick(object sender, MouseButtonEventArgs e)
        {
            CommonPhraseItemViewModel item = Item(sender);
            if (item == null || Model == null) return;
            if (Model.IsBatchMode)
            {
                // In batch mode a click toggles the row, for example selected becomes unselected.
                Model.SetSelected(item.Id, !item.IsSelected);
            }
            else
            {
                Model.BeginEdit(item.Id);
            }
        }

        private void OnSelectItemClick(object sender, RoutedEventArgs e)
        {
            CommonPhraseItemViewModel item = Item(sender);
            if (item != null) Model?.SetSelected(item.Id, !item.IsSelected);
        }

        private void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            CommonPhraseItemViewModel item = Item(sender);
            if (item != null) Model?.RequestDelete(item.Id);
        }

        private async void OnConfirmDeleteClick(object sender, RoutedEventArgs e)
        {
            CommonPhraseItemViewModel item = Item(sender);
            if (item != null && Model != null) await Model.ConfirmDeleteAsync(item.Id);
        }

        /// <summary>
        /// Text still being composed is not saved; the click is dropped until the composition ends.
        /// </summary>
        private async void OnSubmitClick(object sender, RoutedEventArgs e)
        {
            if (!ContentBox.TryCommit() || Model == null) return;
            await Model.SubmitDraftAsync();
        }

        private void OnCancelEditorClick(object sender, RoutedEventArgs e) => Model?.CancelEditor();

        private void OnCancelClipboardDialogClick(object sender, RoutedEventArgs e) => Model?.Clipboard.CancelDialog();

        private async void OnConfirmClipboardDialogClick(object sender, RoutedEventArgs e)
        {
            if (Model != null) await Model.Clipboard.ConfirmDialogAsync();
        }

        /// <summary>
        /// Near the end of the list the next page is fetched.
        /// </summary>
        private async void OnPhraseScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            CommonPhrasesViewModel model = Model;
            // Skips while a load is running, so further scroll events do not start a second
            // overlapping load.
            if (model == null || !model.HasMore || model.IsBusy) return;
            // Loads once the bottom of the viewport is within 48 units of the end; for example,
            // offset 500 plus viewport 400 gives 900, which is not below 940 − 48 = 892, so the
            // next page loads.
            if (PhraseScroll.VerticalOffset + PhraseScroll.ViewportHeight < PhraseScroll.ExtentHeight - 48) return;
            try { await model.LoadNextPageAsync(); }
            catch (Exception) { }
        }
    }
}
