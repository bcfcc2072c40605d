/*
 * Keeps a list of common phrases for a settings page and runs add, edit, delete, batch-delete and
 * paging on it, either on an in-memory list (preview mode) or through an ICommonPhraseClient
 * (engine mode). allItems is the master list of fetched rows, and items is the visible window that
 * is rebuilt from it and exposed as Items. Engine writes run between BeginOperation and
 * EndOperation, then reread the range that was visible and swap it in through ReplaceMaster. Cloud
 * and sub-tab refreshes save syncPageGeneration, syncViewRevision and backgroundRefreshGeneration,
 * and throw their result away if a user action or a newer refresh has changed any of them. After
 * each state change NotifyState raises change notifications for every derived property.
 */
namespace MellaRix.Settings.ViewModels.CommonPhrases
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading.Tasks;
    using MellaRix.Settings.ViewModels.Base;
    using MellaRix.Settings.ViewModels.Clipboard;
    using MellaRix.Settings.ViewModels.Ipc;
    using MellaRix.Settings.ViewModels.Track;

    /// <summary>
    /// SetProperty and OnPropertyChanged come from ObservableObject and carry every change
    /// notification this model raises.
    /// </summary>
    public sealed class CommonPhrasesViewModel : ObservableObject
    {
        /// <summary>
        /// Used as the page size of the engine constructor and as the default for preview paging;
        /// every engine fetch in FetchLoadedPagesAsync and LoadNextPageEngineAsync asks for this
        /// many rows.
        /// </summary>
        public const int DefaultPageSize = 50;
        /// <summary>
        /// Checked only by BeginAdd in engine mode, against the server-reported TotalCount; preview
        /// adds are not capped here.
        /// </summary>
        public const int MaximumItemCount = 500;

        private readonly ICommonPhraseClient client;
        private readonly PhrasesClipboardTelemetry telemetry;
        private readonly int pageSize;
        /// <summary>
        /// Master list in display order; in engine mode it holds only the rows fetched so far.
        /// Find, selection, AllSelected and preview deletes all work on this list.
        /// </summary>
        private readonly List<CommonPhraseItemViewModel> allItems =
            new List<CommonPhraseItemViewModel>();
        /// <summary>
        /// Visible window, kept as the first loadedCount rows of allItems by RebuildLoadedWindow
        /// and AppendLoadedItems.
        /// </summary>
        private readonly ObservableCollection<CommonPhraseItemViewModel> items =
            new ObservableCollection<CommonPhraseItemViewModel>();

        /// <summary>
        /// In preview mode it grows by pageSize per LoadNextPage; in engine mode it is set to
        /// allItems.Count, since every fetched row is shown.
        /// </summary>
        private int loadedCount;
        /// <summary>
        /// Total reported by the server, which can be larger than allItems.Count; HasMore compares
        /// the visible count against it.
        /// </summary>
        private int engineTotalCount;
        /// <summary>
        /// Set only when LoadInitialEngineAsync succeeds; it gates both background refreshes and
        /// chooses which path RetryLoadAsync takes.
        /// </summary>
        private bool hasLoadedOnce;
        private bool isBusy;
        private bool isLoading;
        private bool loadFailed;
        private string errorMessage = string.Empty;
        private string errorCode = string.Empty;
        private string toastMessage = string.Empty;
        /// <summary>
        /// Bumped on every ShowToast, so the same message shown twice still shows up as a new
        /// toast.
        /// </summary>
        private int toastVersion;
        private CommonPhraseDraftViewModel draft;
        /// <summary>
        /// Row waiting for delete confirmation; ConfirmDelete and ConfirmDeleteEngineAsync act only
        /// when they are passed this same id.
        /// </summary>
        private Guid? pendingDeleteId;
        private bool isBatchMode;
        private bool isBatchDeleteConfirmationOpen;
        /// <summary>
        /// Means the whole dictionary is selected, including rows not yet fetched; SelectedCount
        /// then reports TotalCount, and the engine batch delete clears the dictionary instead of
        /// deleting single rows.
        /// </summary>
        private bool selectAllActive;
        /// <summary>
        /// Epoch from the last ReplaceMaster; it is compared ordinally to detect that the
        /// dictionary changed between page reads.
        /// </summary>
        private string dictionaryEpoch;
        /// <summary>
        /// Bumped by SetDraft and by each ScheduleRecommendationPreview; a pending recommendation
        /// is applied only if this value has not moved since it started.
        /// </summary>
        private int previewVersion;

        /// <summary>
        /// Hiding a page that is already hidden returns early and does not call the engine. Any
        /// real change of visibility bumps syncPageGeneration, so a RefreshFromCloudAsync started
        /// under the old visibility drops its result. Showing a page that is already visible is
        /// still forwarded to the sync client.
        /// </summary>
        public async Task SetSyncPageVisibleAsync(bool visible)
        {
            if (!visible && !syncPageVisible)
            {
                return;
            }
            if (syncPageVisible != visible)
            {
                syncPageGeneration++;
            }
            syncPageVisible = visible;
            // In preview mode client is null, and a client without ICommonPhraseSyncClient gets
            // only the local flag update.
            var engine = client as ICommonPhraseSyncClient;
            if (engine != null)
            {
                await engine.SetPageVisibleAsync(visible);
            }
        }

        /// <summary>
        /// Returns true only when the whole refresh passed every check, whether or not the rows
        /// changed. Steps: ask the engine for a cloud refresh, wait, read the visible range in
        /// 16-row chunks under one epoch, check with the engine that the epoch is still current,
        /// then replace the list only if it differs.
        /// </summary>
        public async Task<bool> RefreshFromCloudAsync()
        {
            var sync = client as ICommonPhraseSyncClient;
            // Refuses when there is no sync support, when another cloud refresh is running, or
            // when the view currently blocks refreshes.
            if (sync == null || cloudRefreshInFlight ||
                !CanApplyCloudRefresh(syncPageGeneration, syncViewRevision))
            {
                return false;
            }
            cloudRefreshInFlight = true;
            int generation = syncPageGeneration;
            int revision = syncViewRevision;
            // Bumping the shared counter supersedes any earlier cloud or sub-tab refresh, since
            // both compare their saved value against it.
            int backgroundGeneration = ++backgroundRefreshGeneration;
            try
            {
                await sync.RequestCloudRefreshAsync();
                // A fixed wait of 1.5 s before reading back. The user can act during the wait, so
                // every condition is checked again afterwards.
                await Task.Delay(1500);
                if (backgroundGeneration != backgroundRefreshGeneration ||
                    !CanApplyCloudRefresh(generation, revision))
                {
                    return false;
                }
                // With 120 rows visible and pageSize 50 the window is 120, read at offsets 0, 16,
                // …, 112; the last chunk asks for Math.Min(16, 8) = 8 rows. With an empty list the
                // window is still one page.
                int window = Math.Max(items.Count, pageSize);
                var collected = new List<CommonPhraseData>();
                string epoch = null;
                int total = 0;
                for (int offset = 0; offset < window; offset += 16)
                {
                    CommonPhrasePage page = await client.FetchAsync(
                        offset,
                        Math.Min(16, window - offset));
                    // Gives up if it has been superseded, if the view now blocks refreshes, if a
                    // chunk has no epoch, or if a chunk's epoch differs from the earlier ones,
                    // meaning the dictionary changed mid-read.
                    if (backgroundGeneration != backgroundRefreshGeneration ||
                        !CanApplyCloudRefresh(generation, revision) ||
                        string.IsNullOrEmpty(page.DictionaryEpoch) ||
                        (epoch != null && epoch != page.DictionaryEpoch))
                    {
                        return false;
                    }
                    epoch = page.DictionaryEpoch;
                    collected.AddRange(page.Items);
                    total = page.TotalCount;
                    // Stops early at the server total or on an empty chunk. With a total of 20 and
                    // a window of 50: offset 0 gives 16 rows, offset 16 gives 4, and 20 >= 20 ends
                    // the loop.
                    if (collected.Count >= total || page.Items.Count == 0)
                    {
                        break;
                    }
                }
                // The engine confirms the epoch is still current, and the local conditions are
                // checked again because that await gives the user another chance to act.
                if (!await sync.IsSnapshotCurrentAsync(epoch) ||
                    backgroundGeneration != backgroundRefreshGeneration ||
                    !CanApplyCloudRefresh(generation, revision))
                {
                    return false;
                }
                // An unchanged snapshot skips ReplaceMaster, so the row view models are not
                // recreated and no notifications are raised.
                if (!MatchesVisibleSnapshot(collected, total, epoch))
                {
                    ReplaceMaster(collected, total, epoch);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                cloudRefreshInFlight = false;
            }
        }

        /// <summary>
        /// Both saved counters must still match, the page must be visible, the phrases sub-tab must
        /// be active, and there must be no editor, batch mode, confirmation dialog, busy operation
        /// or pending delete. Any user action that bumps syncViewRevision makes this false.
        /// </summary>
        private bool CanApplyCloudRefresh(int generation, int revision)
        {
            return hasLoadedOnce && syncPageVisible &&
                generation == syncPageGeneration &&
                revision == syncViewRevision &&
                IsPhrasesSubTabActive && CanEditItems &&
                !PendingDeleteId.HasValue;
        }

        /// <summary>
        /// Equal only when the epoch matches ordinally (two nulls count as equal), the totals and
        /// row counts match, and each row's Content and InputCode match in the same order. Ids and
        /// selection are not compared.
        /// </summary>
        private bool MatchesVisibleSnapshot(
            IReadOnlyList<CommonPhraseData> source,
            int totalCount,
            string epoch)
        {
            if (!string.Equals(dictionaryEpoch, epoch, StringComparison.Ordinal))
            {
                return false;
            }
            if (engineTotalCount != totalCount || allItems.Count != source.Count)
            {
                return false;
            }
            for (int i = 0; i < source.Count; i++)
            {
                if (!string.Equals(
                        allItems[i].Content,
                        source[i].Content,
                        StringComparison.Ordinal) ||
                    !string.Equals(
                        allItems[i].InputCode,
                        source[i].InputCode,
                        StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Wait between a draft content change and the PreviewInputCodeAsync call; zero or a
        /// negative value skips the wait.
        /// </summary>
        internal TimeSpan RecommendationDebounce { get; set; } =
            TimeSpan.FromMilliseconds(300);

        /// <summary>
        /// Builds a model with no client, so IsEngineMode is false. With isPreview true,
        /// IsAvailable is always true and the list is kept in memory. With isPreview false and no
        /// items, IsAvailable is false and most commands return false.
        /// </summary>
        public CommonPhrasesViewModel(
            bool isPreview = false,
            IEnumerable<CommonPhraseData> previewItems = null,
            int pageSize = DefaultPageSize,
            ClipboardSettingsViewModel clipboard = null,
            PhrasesClipboardTelemetry telemetry = null)
        {
            // Seed items are only accepted in preview mode.
            if (!isPreview && previewItems != null)
            {
                throw new ArgumentException(
                    "Preview items require preview mode.", "previewItems");
            }
            if (pageSize < 1)
            {
                throw new ArgumentOutOfRangeException(
                    "pageSize", "Page size must be positive.");
            }
            IsPreview = isPreview;
            this.pageSize = pageSize;
            this.telemetry = telemetry;
            Clipboard = clipboard ?? new ClipboardSettingsViewModel();
            Items = new ReadOnlyObservableCollection<CommonPhraseItemViewModel>(items);
            if (telemetry != null)
            {
                telemetry.BindPhrases(this);
                telemetry.BindClipboard(Clipboard);
            }
            if (previewItems == null)
            {
                return;
            }
            foreach (CommonPhraseData item in previewItems)
            {
                // The first null item, or the first item whose content or input code fails
                // CommonPhraseTextRules, aborts construction with ArgumentException.
                if (item == null ||
                    !CommonPhraseTextRules.IsValidContent(item.Content) ||
                    !CommonPhraseTextRules.IsValidInputCode(item.InputCode))
                {
                    throw new ArgumentException(
                        "Preview items must satisfy common phrase field rules.",
                        "previewItems");
                }
                allItems.Add(CreateItem(item));
            }
            // Shows the first page. For example, 120 seed items with pageSize 50 show 50 rows, and
            // LoadNextPage then raises this to 100 and then 120.
            loadedCount = Math.Min(pageSize, allItems.Count);
            RebuildLoadedWindow();
        }

        /// <summary>
        /// Engine model, which starts empty. LoadInitialAsync must succeed before HasLoadedOnce
        /// turns true and background refreshes are allowed. Page size is fixed at DefaultPageSize.
        /// </summary>
        public CommonPhrasesViewModel(
            ICommonPhraseClient client,
            ClipboardSettingsViewModel clipboard = null,
            PhrasesClipboardTelemetry telemetry = null)
        {
            this.client = client ?? throw new ArgumentNullException("client");
            this.telemetry = telemetry;
            pageSize = DefaultPageSize;
            Clipboard = clipboard ?? new ClipboardSettingsViewModel();
            Items = new ReadOnlyObservableCollection<CommonPhraseItemViewModel>(items);
            if (telemetry != null)
            {
                telemetry.BindPhrases(this);
                telemetry.BindClipboard(Clipboard);
            }
        }

        public bool IsPreview { get; }
        public bool IsEngineMode { get { return client != null; } }
        /// <summary>
        /// In engine mode this follows client.IsAvailable each time it is read, and almost every
        /// command checks it first.
        /// </summary>
        public bool IsAvailable
        {
            get { return IsPreview || (client != null && client.IsAvailable); }
        }
        public ClipboardSettingsViewModel Clipboard { get; }
        public ReadOnlyObservableCollection<CommonPhraseItemViewModel> Items { get; }
        public bool IsEmpty { get { return allItems.Count == 0; } }
        /// <summary>
        /// Preview mode counts the local list; engine mode returns the server total, which can
        /// exceed the rows fetched.
        /// </summary>
        public int TotalCount
        {
            get
            {
                if (!IsEngineMode)
                {
                    return allItems.Count;
                }
                return engineTotalCount;
            }
        }
        /// <summary>
        /// Counts the visible collection, not the loadedCount field.
        /// </summary>
        public int LoadedCount { get { return items.Count; } }
        public bool HasMore
        {
            // False while an operation is running, so paging cannot overlap another engine call.
            get { return IsAvailable && !isBusy && LoadedCount < TotalCount; }
        }
        public bool IsBusy { get { return isBusy; } }
        public bool IsLoading { get { return isLoading; } }
        /// <summary>
        /// Always true in preview mode, since there is nothing to load.
        /// </summary>
        public bool HasLoadedOnce { get { return !IsEngineMode || hasLoadedOnce; } }
        public bool HasLoadError { get { return loadFailed; } }
        public string ErrorMessage { get { return errorMessage; } }
        public string ErrorCode { get { return errorCode; } }
        public string ToastMessage { get { return toastMessage; } }
        public int ToastVersion { get { return toastVersion; } }
        public CommonPhraseDraftViewModel Draft { get { return draft; } }
        public bool IsEditorOpen { get { return draft != null; } }

        private CommonPhrasesSubTab activeSubTab;
        private bool syncPageVisible;
        /// <summary>
        /// Bumped on each change of sync page visibility; RefreshFromCloudAsync saves it at the
        /// start.
        /// </summary>
        private int syncPageGeneration;
        /// <summary>
        /// Bumped by sub-tab changes, entering or leaving batch mode, every SetDraft, each change
        /// of pending delete and every BeginOperation; both background refreshes drop their result
        /// if it moved.
        /// </summary>
        private int syncViewRevision;
        /// <summary>
        /// Each cloud refresh and each sub-tab refresh pass takes a new value, so an older pass
        /// sees the mismatch and stops.
        /// </summary>
        private int backgroundRefreshGeneration;
        private bool cloudRefreshInFlight;
        /// <summary>
        /// These two flags merge overlapping RefreshAfterSubTabChangeAsync calls into one running
        /// loop plus at most one more pass.
        /// </summary>
        private bool subTabRefreshInFlight;
        private bool subTabRefreshPending;

        public CommonPhrasesSubTab ActiveSubTab
        {
            get { return activeSubTab; }
            set
            {
                // On a real change the revision is bumped and CloseTransientState runs before the
                // new tab is stored. That closes the clipboard's and this model's editor, pending
                // delete, batch mode and errors.
                if (activeSubTab != value)
                {
                    syncViewRevision++;
                    CloseTransientState();
                }
                if (SetProperty(ref activeSubTab, value, "ActiveSubTab"))
                {
                    OnPropertyChanged("IsPhrasesSubTabActive");
                    OnPropertyChanged("IsClipboardSubTabActive");
                }
            }
        }

        public bool IsPhrasesSubTabActive
        {
            get { return activeSubTab == CommonPhrasesSubTab.Phrases; }
        }

        public bool IsClipboardSubTabActive
        {
            get { return activeSubTab == CommonPhrasesSubTab.Clipboard; }
        }

        /// <summary>
        /// Returns false for the tab already active. After the assignment it reads activeSubTab
        /// again and reports the switch and page-show telemetry only if the requested tab is still
        /// the active one.
        /// </summary>
        public bool SelectSubTabByUser(CommonPhrasesSubTab tab)
        {
            if (activeSubTab == tab)
            {
                return false;
            }
            CommonPhrasesSubTab previous = activeSubTab;
            ActiveSubTab = tab;
            if (activeSubTab != tab)
            {
                return false;
            }
            telemetry?.ReportTabSwitch(
                TabTrackingState(previous), TabTrackingState(tab));
            telemetry?.RequestPageShow(TabTrackingItem(activeSubTab));
            return true;
        }

        internal static string TabTrackingState(CommonPhrasesSubTab tab)
        {
            // Any tab other than Clipboard maps to the common-phrase tracking value.
            return tab == CommonPhrasesSubTab.Clipboard
                ? "clipboard" : "common_phrase";
        }

        internal static string TabTrackingItem(CommonPhrasesSubTab tab)
        {
            return tab == CommonPhrasesSubTab.Clipboard
                ? "clipboard_tab" : "phrase_tab";
        }

        public bool IsEditing { get { return draft != null && draft.IsEditing; } }
        public Guid? PendingDeleteId { get { return pendingDeleteId; } }
        public bool IsBatchMode { get { return isBatchMode; } }
        public bool IsBatchDeleteConfirmationOpen
        {
            get { return isBatchDeleteConfirmationOpen; }
        }
        /// <summary>
        /// With select-all on, this counts the whole dictionary: 120 total with 50 fetched gives
        /// 120. Otherwise it counts the selected fetched rows.
        /// </summary>
        public int SelectedCount { get { return selectAllActive ? TotalCount : SelectedRows; } }
        /// <summary>
        /// Three states. True means select-all is on, or every row is selected and every row has
        /// been fetched. False means nothing is selected. Null covers the rest: 50 of 120 rows
        /// fetched and all 50 selected, without select-all, gives null.
        /// </summary>
        public bool? AllSelected
        {
            get
            {
                if (selectAllActive)
                {
                    return true;
                }
                int selectedRows = SelectedRows;
                if (selectedRows == 0)
                {
                    return false;
                }
                return selectedRows == allItems.Count &&
                    allItems.Count == TotalCount ? true : default(bool?);
            }
        }
        private int SelectedRows
        {
            get { return System.Linq.Enumerable.Count(allItems, item => item.IsSelected); }
        }
        /// <summary>
        /// Gate for single-row commands and adding. It is also part of both background-refresh
        /// checks, so an open editor or batch mode blocks refreshes.
        /// </summary>
        public bool CanEditItems
        {
            get
            {
                return IsAvailable && !isBusy && !IsEditorOpen && !isBatchMode &&
                    !isBatchDeleteConfirmationOpen;
            }
        }
        public bool CanAdd { get { return CanEditItems; } }
        public bool CanEnterBatchMode
        {
            get { return CanEditItems && !IsEmpty; }
        }
        /// <summary>
        /// Selection is allowed only in batch mode, and not while busy, while the editor is open or
        /// while the delete confirmation is open.
        /// </summary>
        public bool CanSelect
        {
            get
            {
                return IsAvailable && !isBusy && isBatchMode && !IsEditorOpen &&
                    !isBatchDeleteConfirmationOpen;
            }
        }
        public bool CanRequestBatchDelete
        {
            get { return CanSelect && SelectedCount > 0; }
        }
        public bool CanConfirmBatchDelete
        {
            get
            {
                return IsAvailable && !isBusy && isBatchMode &&
                    isBatchDeleteConfirmationOpen && !IsEditorOpen && SelectedCount > 0;
            }
        }
        /// <summary>
        /// Also depends on the draft's own CanSubmit, which the draft reports through
        /// OnDraftPropertyChanged.
        /// </summary>
        public bool CanSubmit { get { return IsAvailable && !isBusy && draft != null && draft.CanSubmit; } }

        /// <summary>
        /// Preview paging only; engine mode must use LoadNextPageAsync. It extends the window by
        /// pageSize, capped at the list length, and appends only the new rows.
        /// </summary>
        public bool LoadNextPage()
        {
            if (IsEngineMode)
            {
                return false;
            }
            if (!IsAvailable || !HasMore)
            {
                return false;
            }
            loadedCount = Math.Min(loadedCount + pageSize, allItems.Count);
            AppendLoadedItems();
            NotifyState();
            return true;
        }

        /// <summary>
        /// Returns false in preview mode, while unavailable, or while another operation is busy.
        /// </summary>
        public Task<bool> LoadInitialAsync()
        {
            if (!IsEngineMode || !IsAvailable || isBusy)
            {
                return Task.FromResult(false);
            }
            return LoadInitialEngineAsync();
        }

        // First load and visible-window recovery after refresh failure.
        public Task<bool> RetryLoadAsync()
        {
            if (!IsEngineMode || !IsAvailable || isBusy)
            {
                return Task.FromResult(false);
            }
            // Before a first successful load it retries the initial fetch; after that it rereads
            // the visible range, so rows already loaded stay on screen.
            if (!hasLoadedOnce)
            {
                return LoadInitialEngineAsync();
            }
            return RefetchVisibleEngineAsync();
        }

        /// <summary>
        /// Rereads the visible range after a sub-tab change. A call made while another is running
        /// sets the pending flag and returns false, and the running call loops once more. Returns
        /// true if any pass applied a snapshot; fetch failures are swallowed.
        /// </summary>
        public async Task<bool> RefreshAfterSubTabChangeAsync()
        {
            if (!IsEngineMode || !IsAvailable)
            {
                return false;
            }
            if (subTabRefreshInFlight)
            {
                subTabRefreshPending = true;
                return false;
            }
            subTabRefreshInFlight = true;
            bool applied = false;
            try
            {
                do
                {
                    subTabRefreshPending = false;
                    int revision = syncViewRevision;
                    // If the view now blocks refreshes, the call returns what earlier passes
                    // achieved, and the finally block clears any queued request.
                    if (!CanApplySubTabRefresh(revision))
                    {
                        return applied;
                    }
                    int backgroundGeneration = ++backgroundRefreshGeneration;
                    try
                    {
                        // canContinue is checked before and after each fetch, so a pass that has
                        // been superseded stops and yields null instead of a snapshot.
                        CommonPhrasePage snapshot = await FetchLoadedPagesAsync(
                            Math.Max(items.Count, pageSize), () =>
                                backgroundGeneration == backgroundRefreshGeneration &&
                                CanApplySubTabRefresh(revision));
                        if (snapshot != null &&
                            backgroundGeneration == backgroundRefreshGeneration &&
                            CanApplySubTabRefresh(revision))
                        {
                            // A successful pass clears an earlier load error. If the rows are
                            // unchanged, ReplaceMaster is skipped, so NotifyState has to publish
                            // the cleared error on its own.
                            bool wasFailed = HasLoadError;
                            if (wasFailed)
                            {
                                ClearError();
                            }
                            if (!MatchesVisibleSnapshot(
                                    snapshot.Items, snapshot.TotalCount,
                                    snapshot.DictionaryEpoch))
                            {
                                ReplaceMaster(
                                    snapshot.Items, snapshot.TotalCount,
                                    snapshot.DictionaryEpoch);
                            }
                            else if (wasFailed)
                            {
                                NotifyState();
                            }
                            applied = true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                } while (subTabRefreshPending);
                return applied;
            }
            finally
            {
                subTabRefreshInFlight = false;
                subTabRefreshPending = false;
            }
        }

        /// <summary>
        /// Same as the cloud check without the visibility and generation conditions.
        /// </summary>
        private bool CanApplySubTabRefresh(int revision)
        {
            return hasLoadedOnce && revision == syncViewRevision &&
                IsPhrasesSubTabActive && CanEditItems && !PendingDeleteId.HasValue;
        }

        // Explicit append from a visible page tail. This includes Load more.
        public Task<bool> LoadNextPageAsync()
        {
            if (!IsEngineMode)
            {
                return Task.FromResult(LoadNextPage());
            }
            if (!IsAvailable || isBusy || !HasMore)
            {
                return Task.FromResult(false);
            }
            return LoadNextPageEngineAsync();
        }

        public bool BeginAdd()
        {
            if (!CanAdd)
            {
                return false;
            }
            // At MaximumItemCount rows the editor is not opened: a capacity toast and failure
            // telemetry are raised instead.
            if (IsEngineMode && TotalCount >= MaximumItemCount)
            {
                ShowToast(DescribeError("capacity"));
                telemetry?.ReportOperationFail(
                    "common_phrase", "add", 1, "fail_capacity", "add_common");
                NotifyState();
                return false;
            }
            ClearPendingDelete();
            // The draft gets a delegate so its submit state follows this model's availability and
            // busy flag live.
            SetDraft(new CommonPhraseDraftViewModel(
                null, string.Empty, string.Empty, () => IsAvailable && !isBusy));
            return true;
        }

        /// <summary>
        /// Opens the editor pre-filled with a fetched row's values; ids not found among fetched
        /// rows return false.
        /// </summary>
        public bool BeginEdit(Guid id)
        {
            if (!CanEditItems)
            {
                return false;
            }
            CommonPhraseItemViewModel item = Find(id);
            if (item == null)
            {
                return false;
            }
            ClearPendingDelete();
            SetDraft(new CommonPhraseDraftViewModel(
                id, item.Content, item.InputCode, () => IsAvailable && !isBusy));
            return true;
        }

        /// <summary>
        /// Preview-only commit. An edit is applied in place; an add goes to the top of the list.
        /// </summary>
        public bool SubmitDraft()
        {
            if (IsEngineMode)
            {
                // Engine submission is handled by SubmitDraftAsync.
                return false;
            }
            if (!CanSubmit)
            {
                return false;
            }
            CommonPhraseDraftViewModel submitted = draft;
            if (submitted.EditingId.HasValue)
            {
                CommonPhraseItemViewModel item = Find(submitted.EditingId.Value);
                if (item == null)
                {
                    // If the edited row is gone, this returns false and the draft stays open.
                    return false;
                }
                item.Apply(submitted.Content, submitted.InputCode);
            }
            else
            {
                allItems.Insert(
                    0, CreateItem(new CommonPhraseData(submitted.Content, submitted.InputCode)));
                // Makes sure a new row appears even in an empty list (0 becomes 1). With 50 of 120
                // shown, the window stays 50 and the previous 50th row drops out of view.
                loadedCount = Math.Max(loadedCount, 1);
                RebuildLoadedWindow();
            }
            SetDraft(null);
            return true;
        }

        public Task<bool> SubmitDraftAsync()
        {
            if (!IsEngineMode)
            {
                return Task.FromResult(SubmitDraft());
            }
            return SubmitDraftEngineAsync();
        }

        /// <summary>
        /// Cancel telemetry is sent only in engine mode; the draft is closed either way.
        /// </summary>
        public bool CancelEditor()
        {
            if (!IsAvailable || draft == null)
            {
                return false;
            }
            if (IsEngineMode && telemetry != null)
            {
                bool editing = draft.IsEditing;
                telemetry.ReportOperationFail(
                    "common_phrase", editing ? "edit" : "add", 1, "cancel",
                    editing ? null : "add_common");
            }
            SetDraft(null);
            return true;
        }

        /// <summary>
        /// Only marks the row; deletion waits for ConfirmDelete or ConfirmDeleteAsync with the same
        /// id.
        /// </summary>
        public bool RequestDelete(Guid id)
        {
            if (!CanEditItems || Find(id) == null)
            {
                return false;
            }
            SetPendingDelete(id);
            return true;
        }

        /// <summary>
        /// Returns false when nothing is pending, so CancelPendingDeleteByUser reports telemetry
        /// only for a real cancellation.
        /// </summary>
        public bool ClearPendingDelete()
        {
            if (!IsAvailable || !pendingDeleteId.HasValue)
            {
                return false;
            }
            SetPendingDelete(null);
            return true;
        }

        public bool CancelPendingDeleteByUser()
        {
            if (!ClearPendingDelete())
            {
                return false;
            }
            if (IsEngineMode)
            {
                telemetry?.ReportOperationFail(
                    "common_phrase", "delete", 1, "cancel", null);
            }
            return true;
        }

        /// <summary>
        /// Preview-only delete, which needs the confirmed id to match the pending one.
        /// </summary>
        public bool ConfirmDelete(Guid id)
        {
            if (IsEngineMode)
            {
                // Engine deletions are executed by ConfirmDeleteAsync.
                return false;
            }
            if (!CanEditItems || pendingDeleteId != id)
            {
                return false;
            }
            CommonPhraseItemViewModel item = Find(id);
            if (item == null)
            {
                return false;
            }
            SetPendingDelete(null);
            allItems.Remove(item);
            RebuildLoadedWindow();
            NotifyState();
            return true;
        }

        public Task<bool> ConfirmDeleteAsync(Guid id)
        {
            if (!IsEngineMode)
            {
                return Task.FromResult(ConfirmDelete(id));
            }
            return ConfirmDeleteEngineAsync(id);
        }

        /// <summary>
        /// Drops a pending delete and bumps the revision so background refreshes stop, then starts
        /// batch mode with nothing selected.
        /// </summary>
        public bool EnterBatchMode()
        {
            if (!CanEnterBatchMode)
            {
                return false;
            }
            ClearPendingDelete();
            syncViewRevision++;
            isBatchMode = true;
            ClearSelection();
            NotifyState();
            return true;
        }

        /// <summary>
        /// Uses CanSelect as its gate, so it fails while busy or while the delete confirmation is
        /// open.
        /// </summary>
        public bool ExitBatchMode()
        {
            if (!CanSelect)
            {
                return false;
            }
            syncViewRevision++;
            isBatchMode = false;
            ClearSelection();
            NotifyState();
            return true;
        }

        /// <summary>
        /// Rows also come here through the callback from CreateItem. Deselecting any row turns
        /// select-all off, so SelectedCount falls back to counting rows. Selecting every row one by
        /// one never turns select-all on.
        /// </summary>
        public bool SetSelected(Guid id, bool selected)
        {
            if (!CanSelect)
            {
                return false;
            }
            CommonPhraseItemViewModel item = Find(id);
            if (item == null)
            {
                return false;
            }
            if (!selected)
            {
                selectAllActive = false;
            }
            item.ApplySelection(selected);
            NotifyState();
            return true;
        }

        public bool SelectAll()
        {
            if (!CanSelect || IsEmpty)
            {
                return false;
            }
            // Works as a toggle: when AllSelected is true everything is cleared, and when it is
            // false or null (mixed) everything is selected and select-all is turned on.
            bool selected = !AllSelected.GetValueOrDefault();
            foreach (CommonPhraseItemViewModel item in allItems)
            {
                item.ApplySelection(selected);
            }
            selectAllActive = selected;
            NotifyState();
            return true;
        }

        public bool RequestBatchDelete()
        {
            if (!CanRequestBatchDelete)
            {
                return false;
            }
            isBatchDeleteConfirmationOpen = true;
            NotifyState();
            return true;
        }

        /// <summary>
        /// The count is read before closing the dialog so telemetry reports how many rows the
        /// cancelled delete covered; selection and batch mode are kept.
        /// </summary>
        public bool CancelBatchDelete()
        {
            if (!IsAvailable || !isBatchDeleteConfirmationOpen)
            {
                return false;
            }
            int selectCount = SelectedCount;
            isBatchDeleteConfirmationOpen = false;
            if (IsEngineMode)
            {
                telemetry?.ReportOperationFail(
                    "common_phrase", "delete", selectCount, "cancel", null);
            }
            NotifyState();
            return true;
        }

        /// <summary>
        /// Preview-only batch delete. The selected rows are copied with ToArray before removal, so
        /// the list is not changed while it is being enumerated.
        /// </summary>
        public bool ConfirmBatchDelete()
        {
            if (IsEngineMode)
            {
                // Engine deletions are executed by ConfirmBatchDeleteAsync.
                return false;
            }
            if (!CanConfirmBatchDelete)
            {
                return false;
            }
            foreach (CommonPhraseItemViewModel item in allItems
                         .Where(item => item.IsSelected).ToArray())
            {
                allItems.Remove(item);
            }
            ClearSelection();
            isBatchDeleteConfirmationOpen = false;
            // Batch mode ends once nothing is left to select.
            if (IsEmpty)
            {
                isBatchMode = false;
            }
            RebuildLoadedWindow();
            NotifyState();
            return true;
        }

        public Task<bool> ConfirmBatchDeleteAsync()
        {
            if (!IsEngineMode)
            {
                return Task.FromResult(ConfirmBatchDelete());
            }
            return ConfirmBatchDeleteEngineAsync();
        }

        /// <summary>
        /// The clipboard state and the toast are always cleared. The rest runs only while
        /// available: it closes editor, pending delete and batch state, clears errors and, in
        /// preview mode, shrinks the window back to the first page.
        /// </summary>
        public bool CloseTransientState()
        {
            Clipboard.CloseTransientState();
            toastMessage = string.Empty;
            if (!IsAvailable)
            {
                return false;
            }
            SetDraft(null);
            SetPendingDelete(null);
            isBatchDeleteConfirmationOpen = false;
            isBatchMode = false;
            ClearSelection();
            if (!IsEngineMode)
            {
                loadedCount = Math.Min(pageSize, allItems.Count);
            }
            errorMessage = string.Empty;
            errorCode = string.Empty;
            loadFailed = false;
            RebuildLoadedWindow();
            NotifyState();
            return true;
        }

        /// <summary>
        /// Fetches only the first page and makes it the whole list. A failure counts as a load
        /// failure, which sets HasLoadError instead of showing a toast.
        /// </summary>
        private async Task<bool> LoadInitialEngineAsync()
        {
            BeginOperation(true);
            try
            {
                CommonPhrasePage page = await client.FetchAsync(0, pageSize);
                ReplaceMaster(page.Items, page.TotalCount, page.DictionaryEpoch);
                hasLoadedOnce = true;
                ClearError();
                return true;
            }
            catch (Exception error)
            {
                ApplyError(error, true);
                return false;
            }
            finally
            {
                EndOperation();
            }
        }

        // Reload window without sending Dictionary.Clear.
        private async Task<bool> RefetchVisibleEngineAsync()
        {
            BeginOperation(true);
            try
            {
                await RefetchLoadedPagesAsync(Math.Max(items.Count, pageSize));
                ClearError();
                return true;
            }
            catch (Exception error)
            {
                ApplyError(error, true);
                return false;
            }
            finally
            {
                EndOperation();
            }
        }

        private async Task<bool> LoadNextPageEngineAsync()
        {
            BeginOperation(true);
            try
            {
                // The offset is the number of rows already held. A differing epoch makes
                // EnsureDictionaryEpoch throw, and that becomes a load error.
                CommonPhrasePage page = await client.FetchAsync(allItems.Count, pageSize);
                EnsureDictionaryEpoch(page.DictionaryEpoch);
                // An empty page means the server holds fewer rows than it reported, so the total
                // is set to the rows held, HasMore turns false and the call returns false.
                if (page.Items.Count == 0)
                {
                    engineTotalCount = allItems.Count;
                    loadedCount = allItems.Count;
                    ClearError();
                    return false;
                }
                // With select-all on, the new rows arrive selected, so the rows shown match the
                // whole-dictionary selection.
                bool appendSelected = selectAllActive;
                foreach (CommonPhraseData data in page.Items)
                {
                    CommonPhraseItemViewModel item = CreateItem(data);
                    item.ApplySelection(appendSelected);
                    allItems.Add(item);
                }
                engineTotalCount = page.TotalCount;
                loadedCount = allItems.Count;
                AppendLoadedItems();
                ClearError();
                return true;
            }
            catch (Exception error)
            {
                ApplyError(error, true);
                return false;
            }
            finally
            {
                EndOperation();
            }
        }

        /// <summary>
        /// Engine add or edit. Steps: validate, optionally fill in a recommended input code, write
        /// through the client, then reread the visible range and close the draft. On failure the
        /// draft stays open with the error set.
        /// </summary>
        private async Task<bool> SubmitDraftEngineAsync()
        {
            // A failed validation only reports its telemetry reason; no engine call is made.
            if (!CanSubmit)
            {
                ReportDraftValidationFailure();
                return false;
            }
            CommonPhraseDraftViewModel submitted = draft;
            string content = submitted.Content;
            string inputCode = submitted.InputCode;
            // A new phrase whose input code the user never touched gets a recommended code filled
            // in.
            bool fillPreview = !submitted.EditingId.HasValue &&
                !submitted.HasUserModifiedInputCode;
            string oldContent = null;
            string oldInputCode = null;
            if (submitted.EditingId.HasValue)
            {
                CommonPhraseItemViewModel source = Find(submitted.EditingId.Value);
                if (source == null)
                {
                    return false;
                }
                oldContent = source.Content;
                oldInputCode = source.InputCode;
            }
            // Saved before the operation starts so the same visible range is reread after the
            // write.
            int loadedBefore = items.Count;
            bool committed = false;
            BeginOperation(false);
            try
            {
                if (fillPreview)
                {
                    // A recommendation already computed for this exact content is reused;
                    // otherwise one is requested now, and a failure gives an empty code.
                    if (submitted.RecommendationMatchesContent(content))
                    {
                        inputCode = submitted.RecommendedInputCode;
                    }
                    else
                    {
                        try
                        {
                            inputCode = await client.PreviewInputCodeAsync(content);
                        }
                        catch (Exception)
                        {
                            inputCode = string.Empty;
                        }
                        // If the draft was replaced or closed during the preview await, the submit
                        // is abandoned without writing.
                        if (!ReferenceEquals(draft, submitted))
                        {
                            return false;
                        }
                        submitted.ApplyRecommendation(inputCode, content);
                    }
                }
                if (submitted.EditingId.HasValue)
                {
                    // The edited row is identified to the engine by its old content and input
                    // code.
                    await client.UpdateAsync(
                        oldContent, oldInputCode, content, inputCode);
                }
                else
                {
                    await client.AddAsync(content, inputCode);
                }
                // committed separates a failure of the write itself from a failure of the later
                // reread, so failure telemetry is sent only when nothing was written.
                committed = true;
                ReportSubmitSuccess(submitted);
                await RefetchLoadedPagesAsync(loadedBefore);
                ClearError();
                SetDraft(null);
                return true;
            }
            catch (Exception error)
            {
                ApplyError(error, false);
                if (!committed)
                {
                    ReportSubmitFailure(submitted, error);
                }
                return false;
            }
            finally
            {
                EndOperation();
            }
        }

        private void ReportSubmitSuccess(CommonPhraseDraftViewModel submitted)
        {
            if (telemetry == null)
            {
                return;
            }
            bool editing = submitted.EditingId.HasValue;
            telemetry.ReportCommonPhraseAction(
                editing ? "edit" : "add", "simple_list", 1,
                editing ? null : "add_common",
                submitted.HasUserModifiedInputCode);
        }

        private void ReportDraftValidationFailure()
        {
            if (telemetry == null || draft == null || !draft.IsActive)
            {
                return;
            }
            if (!IsAvailable || isBusy)
            {
                return;
            }
            string reason = DraftValidationReason(draft);
            if (reason == null)
            {
                return;
            }
            bool editing = draft.IsEditing;
            telemetry.ReportOperationFail(
                "common_phrase", editing ? "edit" : "add", 1, reason,
                editing ? null : "add_common");
        }

        /// <summary>
        /// Checks run in order: blank content first, then the content limit, then the input code.
        /// Whitespace-only content gives "fail_blank" even if the input code is also invalid. An
        /// input code error without bad characters is reported as over-limit. Returns null when
        /// nothing applies.
        /// </summary>
        internal static string DraftValidationReason(CommonPhraseDraftViewModel model)
        {
            if (model == null)
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(model.Content))
            {
                return "fail_blank";
            }
            if (model.HasContentError)
            {
                return "fail_over_limit";
            }
            if (model.HasInputCodeError)
            {
                return model.HasInvalidInputCodeCharacters
                    ? "fail_invalid_code" : "fail_over_limit";
            }
            return null;
        }

        private void ReportSubmitFailure(
            CommonPhraseDraftViewModel submitted,
            Exception error)
        {
            if (telemetry == null)
            {
                return;
            }
            bool editing = submitted.EditingId.HasValue;
            // Exceptions other than SettingsRpcException pass a null code to FailureReason.
            var rpc = error as SettingsRpcException;
            telemetry.ReportOperationFail(
                "common_phrase", editing ? "edit" : "add", 1,
                PhrasesClipboardTelemetry.FailureReason(rpc != null ? rpc.Code : null),
                editing ? null : "add_common");
        }

        /// <summary>
        /// Engine single delete. The row is sent as its content and input code, not its id, and the
        /// visible range is reread afterwards. The pending mark is cleared only on success.
        /// </summary>
        private async Task<bool> ConfirmDeleteEngineAsync(Guid id)
        {
            if (!CanEditItems || pendingDeleteId != id)
            {
                return false;
            }
            CommonPhraseItemViewModel item = Find(id);
            if (item == null)
            {
                return false;
            }
            CommonPhraseData[] targets =
            {
                new CommonPhraseData(item.Content, item.InputCode)
            };
            int loadedBefore = items.Count;
            bool committed = false;
            BeginOperation(false);
            try
            {
                await client.DeleteAsync(targets);
                committed = true;
                telemetry?.ReportCommonPhraseAction(
                    "delete", "simple_list", 1, null, null);
                await RefetchLoadedPagesAsync(loadedBefore);
                ClearError();
                SetPendingDelete(null);
                return true;
            }
            catch (Exception error)
            {
                ApplyError(error, false);
                if (!committed)
                {
                    telemetry?.ReportOperationFail(
                        "common_phrase", "delete", 1, FailureReasonOf(error), null);
                }
                return false;
            }
            finally
            {
                EndOperation();
            }
        }

        /// <summary>
        /// Engine batch delete. With select-all on, the whole dictionary is cleared under the
        /// current epoch and the list is emptied locally without a reread. Otherwise the selected
        /// fetched rows are deleted and the visible range is reread.
        /// </summary>
        private async Task<bool> ConfirmBatchDeleteEngineAsync()
        {
            if (!CanConfirmBatchDelete)
            {
                return false;
            }
            bool deleteAll = selectAllActive;
            CommonPhraseData[] selected = allItems.Where(item => item.IsSelected)
                .Select(item => new CommonPhraseData(item.Content, item.InputCode))
                .ToArray();
            // Telemetry counts the whole dictionary for select-all: 120 total with 50 fetched
            // reports 120.
            int targetCount = deleteAll ? TotalCount : selected.Length;
            int loadedBefore = items.Count;
            bool committed = false;
            BeginOperation(false);
            try
            {
                if (deleteAll)
                {
                    // RequireDictionaryEpoch throws before any engine call when no epoch is known,
                    // so nothing counts as committed.
                    await client.ClearAsync(RequireDictionaryEpoch());
                    committed = true;
                    ReportDeleteSuccess(targetCount);
                    // The list is emptied but keeps the current epoch, so later epoch checks still
                    // compare against it.
                    ReplaceMaster(new CommonPhraseData[0], 0, dictionaryEpoch);
                    isBatchDeleteConfirmationOpen = false;
                    isBatchMode = false;
                    ClearError();
                    return true;
                }
                await client.DeleteAsync(selected);
                committed = true;
                ReportDeleteSuccess(targetCount);
                isBatchDeleteConfirmationOpen = false;
                ClearSelection();
                await RefetchLoadedPagesAsync(loadedBefore);
                if (IsEmpty)
                {
                    isBatchMode = false;
                }
                ClearError();
                return true;
            }
            catch (Exception error)
            {
                ApplyError(error, false);
                if (!committed)
                {
                    telemetry?.ReportOperationFail(
                        "common_phrase", "delete", targetCount,
                        FailureReasonOf(error), null);
                }
                return false;
            }
            finally
            {
                EndOperation();
            }
        }

        private void ReportDeleteSuccess(int selectCount)
        {
            telemetry?.ReportCommonPhraseAction(
                "delete", "multiselect", selectCount, null, null);
        }

        private static string FailureReasonOf(Exception error)
        {
            var rpc = error as SettingsRpcException;
            return PhrasesClipboardTelemetry.FailureReason(rpc != null ? rpc.Code : null);
        }

        /// <summary>
        /// Errors from the reread reach the caller's catch, after its committed flag is already
        /// set.
        /// </summary>
        private async Task RefetchLoadedPagesAsync(int loadedBefore)
        {
            CommonPhrasePage collected = await FetchLoadedPagesAsync(loadedBefore);
            ReplaceMaster(collected.Items, collected.TotalCount, collected.DictionaryEpoch);
        }

        /// <summary>
        /// Reads whole pages from offset 0 until the offset reaches the window. With loadedBefore
        /// 70 and pageSize 50 it fetches offsets 0 and 50, up to 100 rows; with loadedBefore 0 it
        /// still fetches one page. The first page's epoch is the reference, a later mismatch
        /// throws, and the total comes from the last page. Returns null when canContinue turns
        /// false.
        /// </summary>
        private async Task<CommonPhrasePage> FetchLoadedPagesAsync(
            int loadedBefore,
            Func<bool> canContinue = null)
        {
            int window = Math.Max(1, loadedBefore);
            var collected = new List<CommonPhraseData>();
            int total = 0;
            string epoch = null;
            int offset = 0;
            while (offset < window)
            {
                if (canContinue != null && !canContinue())
                {
                    return null;
                }
                CommonPhrasePage page = await client.FetchAsync(offset, pageSize);
                if (canContinue != null && !canContinue())
                {
                    return null;
                }
                if (offset == 0)
                {
                    epoch = page.DictionaryEpoch;
                }
                else
                {
                    EnsureDictionaryEpoch(epoch, page.DictionaryEpoch);
                }
                collected.AddRange(page.Items);
                total = page.TotalCount;
                offset += pageSize;
            }
            return new CommonPhrasePage(collected, total, epoch);
        }

        /// <summary>
        /// Replaces every row with a new view model, shows every fetched row, stores the total and
        /// epoch, and clears select-all before notifying.
        /// </summary>
        private void ReplaceMaster(
            IReadOnlyList<CommonPhraseData> source,
            int totalCount,
            string epoch)
        {
            allItems.Clear();
            foreach (CommonPhraseData data in source)
            {
                allItems.Add(CreateItem(data));
            }
            engineTotalCount = totalCount;
            loadedCount = allItems.Count;
            dictionaryEpoch = epoch;
            selectAllActive = false;
            RebuildLoadedWindow();
            NotifyState();
        }

        private void EnsureDictionaryEpoch(string epoch)
        {
            EnsureDictionaryEpoch(dictionaryEpoch, epoch);
        }

        /// <summary>
        /// Ordinal comparison, where two nulls count as equal. A mismatch throws an "unavailable"
        /// SettingsRpcException, which the callers turn into an error.
        /// </summary>
        private static void EnsureDictionaryEpoch(string expected, string actual)
        {
            if (!string.Equals(expected, actual, StringComparison.Ordinal))
            {
                throw new SettingsRpcException("unavailable", "Dictionary epoch changed");
            }
        }

        private string RequireDictionaryEpoch()
        {
            if (string.IsNullOrEmpty(dictionaryEpoch))
            {
                throw new SettingsRpcException(
                    "unavailable", "Dictionary epoch is unknown");
            }
            return dictionaryEpoch;
        }

        /// <summary>
        /// Bumping the revision makes any refresh still running drop its result. The loading flag
        /// separates loads, whose errors set HasLoadError, from writes.
        /// </summary>
        private void BeginOperation(bool loading)
        {
            syncViewRevision++;
            isBusy = true;
            isLoading = loading;
            loadFailed = false;
            errorMessage = string.Empty;
            errorCode = string.Empty;
            NotifyState();
        }

        private void EndOperation()
        {
            isBusy = false;
            isLoading = false;
            NotifyState();
        }

        private void ClearError()
        {
            errorMessage = string.Empty;
            errorCode = string.Empty;
            loadFailed = false;
        }

        private void ApplyError(Exception error, bool forLoad)
        {
            var rpc = error as SettingsRpcException;
            // The code comes from SettingsRpcException when it is non-empty; any other failure
            // uses "operation_failed".
            errorCode = rpc != null && rpc.Code.Length > 0 ? rpc.Code : "operation_failed";
            errorMessage = DescribeError(errorCode);
            if (forLoad)
            {
                loadFailed = true;
                return;
            }
            // Write errors show a toast, except the three field-validation codes, which are left
            // in ErrorCode and ErrorMessage only.
            if (errorCode != "badInputCode" && errorCode != "tooLong" &&
                errorCode != "duplicate")
            {
                ShowToast(errorMessage);
            }
        }

        /// <summary>
        /// Raises no notifications itself; every caller follows up with NotifyState or
        /// EndOperation.
        /// </summary>
        private void ShowToast(string message)
        {
            toastMessage = message ?? string.Empty;
            toastVersion++;
        }

        /// <summary>
        /// Returns false when there is no toast, so no notification is raised.
        /// </summary>
        public bool ClearToast()
        {
            if (toastMessage.Length == 0)
            {
                return false;
            }
            toastMessage = string.Empty;
            NotifyState();
            return true;
        }

        private static string DescribeError(string code)
        {
            // The four transport and timeout codes share one message, and codes not listed here
            // get the default branch's message.
            switch (code)
            {
                case "unavailable":
                case "service_unavailable":
                case "timeout":
                case "operation_timeout":
                    return "服务不可用，请重试";
                case "duplicate":
                    return "常用语已存在";
                case "capacity":
                    return "常用语数量已达上限";
                case "tooLong":
                    return "内容超出长度限制";
                case "badInputCode":
                    return "触发词不符合规则";
                case "blank":
                    return "不能添加空白常用语";
                case "invalid":
                    return "内容不符合规则";
                default:
                    return "操作失败，请重试";
            }
        }

        /// <summary>
        /// Each row reports its own selection changes through SetSelected, so the CanSelect gate
        /// and the select-all reset apply to those changes too.
        /// </summary>
        private CommonPhraseItemViewModel CreateItem(CommonPhraseData data)
        {
            return new CommonPhraseItemViewModel(
                data, (id, selected) => SetSelected(id, selected));
        }

        /// <summary>
        /// Searches only fetched rows and returns null when the id is absent.
        /// </summary>
        private CommonPhraseItemViewModel Find(Guid id)
        {
            return allItems.FirstOrDefault(item => item.Id == id);
        }

        /// <summary>
        /// Adds only the rows from the current visible count up to loadedCount, then sets the last
        /// flag on every visible row so only the final row carries it.
        /// </summary>
        private void AppendLoadedItems()
        {
            for (int i = items.Count; i < loadedCount; i++)
            {
                items.Add(allItems[i]);
            }
            for (int i = 0; i < items.Count; i++)
            {
                items[i].ApplyLast(i == items.Count - 1);
            }
        }

        /// <summary>
        /// Clamps the window to the list length, then rebuilds the visible collection from scratch,
        /// since rows may have been inserted or removed anywhere.
        /// </summary>
        private void RebuildLoadedWindow()
        {
            loadedCount = Math.Min(loadedCount, allItems.Count);
            items.Clear();
            AppendLoadedItems();
        }

        /// <summary>
        /// Bumps the revision and previewVersion so a recommendation still pending for the old
        /// draft is dropped. The old draft is unsubscribed and deactivated, and a new draft gets
        /// its first recommendation scheduled at once.
        /// </summary>
        private void SetDraft(CommonPhraseDraftViewModel value)
        {
            syncViewRevision++;
            ++previewVersion;
            if (draft != null)
            {
                draft.PropertyChanged -= OnDraftPropertyChanged;
                draft.Deactivate();
            }
            draft = value;
            if (draft != null)
            {
                draft.PropertyChanged += OnDraftPropertyChanged;
                ScheduleRecommendationPreview();
            }
            NotifyState();
        }

        /// <summary>
        /// CanSubmit is forwarded to bindings of this model. A content change requests a new
        /// recommendation, and clearing the input code requests one again so the suggestion comes
        /// back.
        /// </summary>
        private void OnDraftPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "CanSubmit")
            {
                OnPropertyChanged("CanSubmit");
            }
            else if (args.PropertyName == "Content")
            {
                ScheduleRecommendationPreview();
            }
            else if (args.PropertyName == "InputCode" && draft != null &&
                     draft.InputCode.Length == 0)
            {
                ScheduleRecommendationPreview();
            }
        }

        /// <summary>
        /// Runs only in engine mode, and not when an input code is present. Blank content clears
        /// the recommendation at once; otherwise the request is started without awaiting it.
        /// </summary>
        private void ScheduleRecommendationPreview()
        {
            CommonPhraseDraftViewModel target = draft;
            if (!IsEngineMode || !IsAvailable || target == null)
            {
                return;
            }
            if (target.InputCode.Length > 0)
            {
                return;
            }
            int version = ++previewVersion;
            string content = target.Content;
            if (string.IsNullOrWhiteSpace(content))
            {
                target.ApplyRecommendation(string.Empty, content);
                return;
            }
            RefreshRecommendationAsync(
                target, content, version, RecommendationDebounce);
        }

        /// <summary>
        /// Typing "a" then "ab" within the debounce gives versions 5 and 6; the first call wakes,
        /// sees 6 and returns. The version is checked again after the request, and a failure
        /// applies an empty code only if the call is still the current one.
        /// </summary>
        private async Task RefreshRecommendationAsync(
            CommonPhraseDraftViewModel target,
            string content,
            int version,
            TimeSpan debounce)
        {
            try
            {
                if (debounce > TimeSpan.Zero)
                {
                    await Task.Delay(debounce);
                }
                if (version != previewVersion || !ReferenceEquals(draft, target))
                {
                    return;
                }
                string inputCode = await client.PreviewInputCodeAsync(content);
                if (version != previewVersion || !ReferenceEquals(draft, target))
                {
                    return;
                }
                target.ApplyRecommendation(inputCode, content);
            }
            catch (Exception)
            {
                if (version == previewVersion && ReferenceEquals(draft, target))
                {
                    target.ApplyRecommendation(string.Empty, content);
                }
            }
        }

        /// <summary>
        /// The revision is bumped only when the id actually changes.
        /// </summary>
        private void SetPendingDelete(Guid? id)
        {
            if (pendingDeleteId != id)
            {
                syncViewRevision++;
            }
            SetProperty(ref pendingDeleteId, id, "PendingDeleteId");
        }

        private void ClearSelection()
        {
            selectAllActive = false;
            foreach (CommonPhraseItemViewModel item in allItems)
            {
                item.ApplySelection(false);
            }
        }

        /// <summary>
        /// Telemetry is told first, then every derived property is raised whether or not it
        /// changed.
        /// </summary>
        private void NotifyState()
        {
            telemetry?.NotifyPageStateChanged();
            OnPropertyChanged("IsEmpty");
            OnPropertyChanged("TotalCount");
            OnPropertyChanged("LoadedCount");
            OnPropertyChanged("HasMore");
            OnPropertyChanged("IsBusy");
            OnPropertyChanged("IsLoading");
            OnPropertyChanged("HasLoadedOnce");
            OnPropertyChanged("HasLoadError");
            OnPropertyChanged("ErrorMessage");
            OnPropertyChanged("ErrorCode");
            OnPropertyChanged("ToastMessage");
            OnPropertyChanged("ToastVersion");
            OnPropertyChanged("Draft");
            OnPropertyChanged("IsEditorOpen");
            OnPropertyChanged("IsEditing");
            OnPropertyChanged("IsBatchMode");
            OnPropertyChanged("IsBatchDeleteConfirmationOpen");
            OnPropertyChanged("SelectedCount");
            OnPropertyChanged("AllSelected");
            OnPropertyChanged("CanEditItems");
            OnPropertyChanged("CanAdd");
            OnPropertyChanged("CanEnterBatchMode");
            OnPropertyChanged("CanSelect");
            OnPropertyChanged("CanRequestBatchDelete");
            OnPropertyChanged("CanConfirmBatchDelete");
            OnPropertyChanged("CanSubmit");
        }
    }
}
