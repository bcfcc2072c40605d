/*
 * Backs a clipboard-history settings page. It reads the engine's enabled flag and item pages
 * through IClipboardClient, keeps a list of items with no repeated content plus an observable
 * window over it for the view, and sends copy, delete, clear, batch-select and add-to-phrases
 * actions back to the client. Each user action runs between BeginOperation and EndOperation, which
 * set the busy flag, bump viewRevision and raise notifications for every derived property through
 * NotifyState. RefreshStateAsync is a background poll that records viewRevision before awaiting
 * and drops its result if any action, dialog, batch mode or pending delete has changed the
 * revision since. Destructive actions take two steps: a Request method sets a pending id or dialog
 * kind, and a Confirm method makes the client call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using MellaRix.Settings.ViewModels.Base;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.Track;

namespace MellaRix.Settings.ViewModels.Clipboard
{
    /// <summary>
    /// Derived properties have no notifications of their own. NotifyState raises all of them
    /// together after each state change, so any new computed property must also be added to that
    /// list or the view will not refresh it.
    /// </summary>
    public sealed class ClipboardSettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Used as the page size when none is given. It is also the smallest window
        /// RefreshStateAsync refetches, even when fewer rows are loaded.
        /// </summary>
        public const int DefaultPageSize = 50;
        public const string EnabledDescription = "按 v 可快速调出剪贴板等工具，保留最近复制的 2000 条内容";
        public const string DisabledDescription = "复制的内容将在剪贴板中展示";
        public const string UnavailableNotice = "剪贴板尚未接入，暂不可查看或管理复制内容。";
        /// <summary>
        /// Key names of the nested settings dictionary {clipboard: {historyEnabled: bool}}.
        /// SendEnabledPatch writes this shape and LoadFrom reads it, so the two stay in step.
        /// </summary>
        private const string ClipboardSection = "clipboard";
        private const string HistoryEnabledField = "historyEnabled";

        private readonly IClipboardClient client;
        private readonly ISettingsClient settingsClient;
        private readonly IClipboardWriter writer;
        private readonly PhrasesClipboardTelemetry telemetry;
        /// <summary>
        /// Number of items requested per FetchPageAsync call. The constructor guarantees it is at
        /// least 1.
        /// </summary>
        private readonly int pageSize;
        /// <summary>
        /// Master list in engine order, with no two items sharing the same Content under ordinal
        /// comparison. Find, selection and every engine request built from rows read this list.
        /// </summary>
        private readonly List<ClipboardItemViewModel> allItems = new List<ClipboardItemViewModel>();
        /// <summary>
        /// The view's window: the first loadedCount entries of allItems, holding the same
        /// instances. It is exposed read-only through Items and kept in order by
        /// ReconcileLoadedWindow or RebuildLoadedWindow.
        /// </summary>
        private readonly ObservableCollection<ClipboardItemViewModel> items =
            new ObservableCollection<ClipboardItemViewModel>();
        private int loadedCount;
        /// <summary>
        /// Total reported by the engine. It is lowered to allItems.Count when a page brings nothing
        /// new, which makes HasMore false and stops further paging.
        /// </summary>
        private int engineTotalCount;
        /// <summary>
        /// Count kept for display even while history is disabled. In that state it is filled from
        /// the status call instead of from pages.
        /// </summary>
        private int lastKnownTotalCount;
        private bool enabled;
        /// <summary>
        /// Starts true so that no "waiting for dictionary" notice appears before the first status
        /// arrives.
        /// </summary>
        private bool engineLoaded = true;
        private bool hasLoadedOnce;
        private bool isBusy;
        private bool isLoading;
        private bool loadFailed;
        private string errorMessage = string.Empty;
        private string errorCode = string.Empty;
        /// <summary>
        /// Id of the row whose delete is waiting for confirmation. ConfirmDeleteAsync only proceeds
        /// when its id matches this value.
        /// </summary>
        private Guid? pendingDeleteId;
        private bool isBatchMode;
        /// <summary>
        /// True when the user chose "select all". Batch actions then target every engine item,
        /// including rows not yet loaded, not just the loaded rows that are ticked.
        /// </summary>
        private bool selectAllActive;
        /// <summary>
        /// Epoch string from the first page of the current list. Paging compares each new page
        /// against it, and whole-list batch actions send it to the client.
        /// </summary>
        private string dictionaryEpoch;
        /// <summary>
        /// Keeps RefreshStateAsync from overlapping with itself. It is separate from isBusy, so a
        /// poll never blocks user actions.
        /// </summary>
        private bool refreshInFlight;
        /// <summary>
        /// Counter bumped by every action, dialog change, pending-delete change and mode switch. A
        /// refresh that captured an older value will not apply its result.
        /// </summary>
        private int viewRevision;
        private ClipboardDialogKind dialogKind = ClipboardDialogKind.None;
        private string toastMessage = string.Empty;
        /// <summary>
        /// Incremented on each toast, so showing the same message twice still gives the view a
        /// changed value to react to.
        /// </summary>
        private int toastVersion;

        /// <summary>
        /// Uses UnavailableClipboardClient.Instance and NullClipboardWriter.Instance, with no
        /// settings client. SendEnabledPatch would throw an "unavailable" SettingsRpcException if a
        /// toggle reached it.
        /// </summary>
        public ClipboardSettingsViewModel() : this(UnavailableClipboardClient.Instance, null, NullClipboardWriter.Instance, DefaultPageSize)
        {
        }

        /// <summary>
        /// The client is required. A null writer falls back to the null writer, settingsClient and
        /// telemetry may be null, and a pageSize below 1 throws before any state is built.
        /// </summary>
        public ClipboardSettingsViewModel(
            IClipboardClient client, ISettingsClient settingsClient,
            IClipboardWriter writer, int pageSize = DefaultPageSize,
            PhrasesClipboardTelemetry telemetry = null)
        {
            this.client = client ?? throw new ArgumentNullException("client");
            this.settingsClient = settingsClient;
            this.writer = writer ?? NullClipboardWriter.Instance;
            this.telemetry = telemetry;
            if (pageSize < 1)
            {
                throw new ArgumentOutOfRangeException("pageSize", "Page size must be positive.");
            }
            this.pageSize = pageSize;
            // Read-only wrapper over items, so the view sees inserts, moves and removals but
            // cannot change the collection itself.
            Items = new ReadOnlyObservableCollection<ClipboardItemViewModel>(items);
            // BindClipboard receives this instance only after all fields and Items are set.
            if (telemetry != null) telemetry.BindClipboard(this);
        }

        public ReadOnlyObservableCollection<ClipboardItemViewModel> Items { get; }
        public bool IsAvailable { get { return client.IsAvailable; } }
        public bool IsEnabled { get { return enabled; } }
        public string Description { get { return enabled ? EnabledDescription : DisabledDescription; } }
        public bool IsEngineLoaded { get { return engineLoaded; } }
        public bool IsEmpty { get { return allItems.Count == 0; } }
        public int TotalCount { get { return engineTotalCount; } }
        public int LastKnownTotalCount { get { return lastKnownTotalCount; } }
        public int LoadedCount { get { return items.Count; } }
        /// <summary>
        /// Also false while busy, so paging cannot start during another operation. Example:
        /// TotalCount 120 with 50 loaded and not busy gives true; once 120 are loaded it gives
        /// false.
        /// </summary>
        public bool HasMore { get { return IsAvailable && !isBusy && LoadedCount < TotalCount; } }
        public bool IsBusy { get { return isBusy; } }
        public bool IsLoading { get { return isLoading; } }
        public bool HasLoadedOnce { get { return hasLoadedOnce; } }
        public bool HasLoadError { get { return loadFailed; } }
        public string ErrorMessage { get { return errorMessage; } }
        public string ErrorCode { get { return errorCode; } }
        public bool ShowsList { get { return enabled && !IsEmpty; } }
        public bool ShowsEmptyState
        {
            // Shown only when the empty list is real: history is enabled, the engine dictionary is
            // loaded, the client is available and the last load did not fail.
            get { return enabled && IsEmpty && engineLoaded && IsAvailable && !HasLoadError; }
        }

        public string NoticeMessage
        {
            // Checks run in priority order: unavailable, then load failure, then engine not
            // loaded, then first load in progress. Null means no notice.
            get
            {
                if (!IsAvailable) return UnavailableNotice;
                if (loadFailed) return "剪贴板加载失败，请稍后重试。";
                if (enabled && !engineLoaded) return "剪贴板数据尚未就绪，正在等待词库加载。";
                if (isLoading && !hasLoadedOnce) return "正在加载剪贴板…";
                return null;
            }
        }

        public Guid? PendingDeleteId { get { return pendingDeleteId; } }
        public bool IsBatchMode { get { return isBatchMode; } }
        /// <summary>
        /// With select-all active this is the engine total, not the loaded rows. Example: 50 of 120
        /// loaded with select-all gives 120; ticking 3 rows by hand gives 3.
        /// </summary>
        public int SelectedCount { get { return selectAllActive ? TotalCount : SelectedRows; } }

        /// <summary>
        /// Three states: true, false, or null for a mixed tick state. Example: 50 loaded rows all
        /// ticked by hand while TotalCount is 120 gives null, because unloaded rows are not
        /// covered; SelectAll sets select-all and gives true.
        /// </summary>
        public bool? AllSelected
        {
            get
            {
                if (selectAllActive) return true;
                int selected = SelectedRows;
                if (selected == 0) return false;
                if (selected == allItems.Count && allItems.Count == TotalCount) return true;
                return null;
            }
        }

        /// <summary>
        /// Counts ticked rows among loaded items only.
        /// </summary>
        private int SelectedRows { get { return allItems.Count(item => item.IsSelected); } }

        public ClipboardDialogKind DialogKind { get { return dialogKind; } }
        public bool IsDialogOpen { get { return dialogKind != ClipboardDialogKind.None; } }

        public string DialogTitle
        {
            get
            {
                if (dialogKind == ClipboardDialogKind.CloseEnabled) return "关闭「剪贴板」";
                if (dialogKind == ClipboardDialogKind.ClearAll) return "清空「剪贴板」";
                if (dialogKind == ClipboardDialogKind.BatchDelete) return "删除所选内容";
                return string.Empty;
            }
        }

        public string DialogBody
        {
            get
            {
                if (dialogKind == ClipboardDialogKind.CloseEnabled) return "关闭后，剪贴板的所有内容将被清空";
                if (dialogKind == ClipboardDialogKind.ClearAll) return "剪贴板的所有内容将被清空";
                if (dialogKind == ClipboardDialogKind.BatchDelete) return "将从剪贴板中删除已选的 " + SelectedCount + " 条内容";
                return string.Empty;
            }
        }

        public string DialogConfirmText
        {
            get
            {
                if (dialogKind == ClipboardDialogKind.CloseEnabled) return "关闭并清空";
                if (dialogKind == ClipboardDialogKind.ClearAll) return "确认清空";
                if (dialogKind == ClipboardDialogKind.BatchDelete) return "确认删除";
                return string.Empty;
            }
        }

        public double DialogConfirmWidth
        {
            get { return dialogKind == ClipboardDialogKind.CloseEnabled ? 92 : 80; }
        }

        /// <summary>
        /// The Can* guards share these conditions: the client is available, no operation is busy
        /// and no dialog is open. Item editing additionally needs history enabled and batch mode
        /// off, while selection needs batch mode on.
        /// </summary>
        public bool CanToggleEnabled { get { return IsAvailable && !isBusy && !IsDialogOpen; } }
        public bool CanEditItems { get { return IsAvailable && !isBusy && !isBatchMode && !IsDialogOpen && enabled; } }
        public bool CanEnterBatchMode { get { return CanEditItems && !IsEmpty && enabled; } }
        public bool CanClearAll { get { return CanEditItems && !IsEmpty; } }
        public bool CanSelect { get { return IsAvailable && !isBusy && isBatchMode && !IsDialogOpen; } }
        /// <summary>
        /// SelectedCount counts the engine total under select-all, so this can be true for unloaded
        /// rows too.
        /// </summary>
        public bool CanBatchAdd { get { return CanSelect && SelectedCount > 0; } }
        public bool CanRequestBatchDelete { get { return CanSelect && SelectedCount > 0; } }
        public bool CanConfirmDialog { get { return IsAvailable && !isBusy && IsDialogOpen; } }

        public string ToastMessage { get { return toastMessage; } }
        public int ToastVersion { get { return toastVersion; } }
        public string ToastForSingleAdd { get { return "已添加到常用语"; } }
        public string ToastForCopied { get { return "已复制"; } }
        public string ToastForBatchAdd(int addedCount) { return "已添加 " + addedCount + " 条到常用语"; }

        /// <summary>
        /// Returns false without doing anything when unavailable or busy. Otherwise it reads
        /// status, applies the enabled flag and either refetches the first page or clears the list,
        /// and marks the first load done. Failures are recorded as load errors, not toasts.
        /// </summary>
        public async Task<bool> LoadInitialAsync()
        {
            if (!IsAvailable || isBusy) return false;
            BeginOperation(true);
            try
            {
                ClipboardState state = await client.GetStatusAsync();
                ApplyEnabled(state.Enabled);
                engineLoaded = state.Loaded;
                if (enabled)
                {
                    // Fetches at least one page window from offset 0 and replaces the list with
                    // fresh row instances.
                    await RefetchLoadedPagesAsync(pageSize);
                }
                else
                {
                    ResetList();
                    // While disabled no items are held, but the engine's count is kept so the view
                    // can still show it.
                    lastKnownTotalCount = state.TotalCount;
                }
                hasLoadedOnce = true;
                ClearError();
                return true;
            }
            catch (Exception error)
            {
                ApplyError(error, true);
                return false;
            }
            finally { EndOperation(); }
        }

        /// <summary>
        /// Appends the next page to the list. Returns true only when at least one new row was
        /// added. An empty page or a page made up only of repeats returns false and caps the total
        /// at what is held.
        /// </summary>
        public async Task<bool> LoadNextPageAsync()
        {
            if (!IsAvailable || isBusy || !enabled || !HasMore) return false;
            BeginOperation(true);
            try
            {
                // The offset is the number of rows already held. Example: with 100 rows and a page
                // size of 50, this requests items 100 to 149.
                ClipboardPage page = await client.FetchPageAsync(allItems.Count, pageSize);
                // Throws when the engine's epoch differs from the one stored for this list. The
                // catch then marks a load error instead of appending rows from a different list.
                EnsureDictionaryEpoch(page.DictionaryEpoch);
                if (page.Items.Count == 0)
                {
                    // The engine has no more rows, so the total is lowered to the held count. This
                    // turns HasMore false.
                    engineTotalCount = allItems.Count;
                    loadedCount = allItems.Count;
                    ClearError();
                    return false;
                }
                // Content already in the list is skipped, so a row that shifted into this page
                // because of a new copy at the head is not added twice.
                HashSet<string> existing = new HashSet<string>(
                    allItems.Select(item => item.Content), StringComparer.Ordinal);
                // New rows take the select-all state, so rows loaded after "select all" appear
                // ticked.
                bool selectRows = selectAllActive;
                int appended = 0;
                foreach (ClipboardItemData record in page.Items)
                {
                    if (!existing.Add(record.Content)) continue;
                    ClipboardItemViewModel viewModel = new ClipboardItemViewModel(
                        record, (id, selected) => { SetSelected(id, selected); });
                    viewModel.ApplySelection(selectRows);
                    allItems.Add(viewModel);
                    appended++;
                }
                engineTotalCount = page.TotalCount;
                lastKnownTotalCount = page.TotalCount;
                engineLoaded = page.Loaded;
                loadedCount = allItems.Count;
                // Adds only the new tail to the window, so rows already shown keep their positions
                // and instances.
                for (int index = items.Count; index < loadedCount; index++)
                {
                    items.Add(allItems[index]);
                }
                UpdateLastFlags();
                ClearError();
                // Nothing new was appended, so the total is capped to stop HasMore from asking for
                // the same page again.
                if (appended == 0) { engineTotalCount = allItems.Count; return false; }
                return true;
            }
            catch (Exception error) { ApplyError(error, true); return false; }
            finally { EndOperation(); }
        }

        /// <summary>
        /// Background poll. It compares the engine status with local state and, if anything
        /// differs, refetches the loaded window and merges it while keeping existing row instances.
        /// It returns false when skipped, unchanged, outdated or failed; exceptions are swallowed
        /// without setting an error.
        /// </summary>
        public async Task<bool> RefreshStateAsync()
        {
            // The revision is captured before the first await. Every later check compares against
            // it to detect user activity that happened in between.
            if (refreshInFlight || !CanApplyRefresh(viewRevision)) return false;
            int revision = viewRevision;
            refreshInFlight = true;
            try
            {
                ClipboardState state = await client.GetStatusAsync();
                // A user action during the status call made the result outdated, so nothing is
                // applied.
                if (!CanApplyRefresh(revision)) return false;
                bool enabledChanged = state.Enabled != enabled;
                // Head and epoch changes are only meaningful when history was and still is
                // enabled. A change to the enabled flag is handled on its own line.
                bool headChanged = enabled && state.Enabled && !SameContent(state.Head, HeadContent);
                bool dictionaryChanged = enabled && state.Enabled
                    && !string.IsNullOrEmpty(state.DictionaryEpoch)
                    && !string.Equals(state.DictionaryEpoch, dictionaryEpoch, StringComparison.Ordinal);
                // Nothing changed: same enabled flag, same head content, same epoch, same total
                // and same loaded flag. No fetch is made.
                if (!enabledChanged && !headChanged && !dictionaryChanged
                    && state.TotalCount == engineTotalCount && state.Loaded == engineLoaded) return false;
                ClipboardSnapshot snapshot = null;
                if (state.Enabled)
                {
                    // Refetches at least one page and at least as many rows as are now shown. A
                    // null result means the revision moved between page calls.
                    snapshot = await FetchLoadedPagesAsync(Math.Max(items.Count, pageSize), revision);
                    if (snapshot == null) return false;
                }
                // Checked again after the fetch, because the awaits give user actions time to
                // change the revision.
                if (!CanApplyRefresh(revision)) return false;
                ApplyEnabled(state.Enabled);
                engineLoaded = state.Loaded;
                if (enabled)
                {
                    // ApplyEnabled set enabled from state.Enabled, so reaching this branch means
                    // the snapshot was fetched above.
                    ReconcileMaster(snapshot.Items, snapshot.TotalCount, snapshot.Loaded, snapshot.DictionaryEpoch);
                }
                else ResetList();
                if (!enabled) { lastKnownTotalCount = state.TotalCount; }
                ClearError();
                NotifyState();
                return true;
            }
            catch (Exception) { return false; }
            finally { refreshInFlight = false; }
        }

        /// <summary>
        /// A refresh result may be applied only if nothing user-driven is in progress and the view
        /// revision is still the one the refresh started with.
        /// </summary>
        private bool CanApplyRefresh(int revision)
        {
            return IsAvailable && revision == viewRevision
                && !isBusy && !IsDialogOpen && !isBatchMode && !pendingDeleteId.HasValue;
        }

        /// <summary>
        /// Null and empty count as the same content, so an empty engine head matches an empty local
        /// list.
        /// </summary>
        private static bool SameContent(string left, string right)
        {
            return string.Equals(left ?? string.Empty, right ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Content of the first held row, or empty when there are none. RefreshStateAsync compares
        /// it with the engine head to detect new copies.
        /// </summary>
        private string HeadContent { get { return allItems.Count == 0 ? string.Empty : allItems[0].Content; } }

        /// <summary>
        /// Turning history off while the engine holds items opens the CloseEnabled confirmation and
        /// returns false; ConfirmDialogAsync then does the work. Turning it off with a total of 0,
        /// or turning it on, applies at once.
        /// </summary>
        public Task<bool> SetEnabledAsync(bool value)
        {
            if (!CanToggleEnabled || value == enabled) return Task.FromResult(false);
            if (!value && TotalCount > 0)
            {
                SetDialogKind(ClipboardDialogKind.CloseEnabled);
                return Task.FromResult(false);
            }
            return ApplyEnabledAsync(value);
        }

        /// <summary>
        /// Sends the settings patch and then updates local state. When enabling, it loads the first
        /// page; when disabling, it clears the list.
        /// </summary>
        private async Task<bool> ApplyEnabledAsync(bool value)
        {
            BeginOperation(false);
            try
            {
                // The patch is sent before enabled changes, so a throw from SendEnabledPatch
                // leaves the local flag as it was and reports the error as a toast.
                SendEnabledPatch(value);
                enabled = value;
                if (telemetry != null) telemetry.ReportClipboardSwitch(!value, value);
                if (value) await RefetchLoadedPagesAsync(pageSize);
                else ResetList();
                ClearError();
                return true;
            }
            catch (Exception error) { ApplyError(error, false); return false; }
            finally { EndOperation(); }
        }

        /// <summary>
        /// Builds {clipboard: {historyEnabled: value}} with ordinal keys and passes it to
        /// ApplyPatch. With no settings client it throws a SettingsRpcException with code
        /// "unavailable", which the callers turn into an error toast.
        /// </summary>
        private void SendEnabledPatch(bool value)
        {
            if (settingsClient == null) throw new SettingsRpcException("unavailable", "Settings client is unavailable");
            Dictionary<string, object> section = new Dictionary<string, object>(StringComparer.Ordinal);
            section[HistoryEnabledField] = value;
            Dictionary<string, object> patch = new Dictionary<string, object>(StringComparer.Ordinal);
            patch[ClipboardSection] = section;
            settingsClient.ApplyPatch(patch);
        }

        /// <summary>
        /// Writes the row's content through the writer without BeginOperation, so it raises its own
        /// notifications on both success and failure.
        /// </summary>
        public bool CopyItem(Guid id)
        {
            if (!CanEditItems) return false;
            ClipboardItemViewModel item = Find(id);
            if (item == null) return false;
            try { writer.WriteText(item.Content); }
            catch (Exception error) { ApplyError(error, false); NotifyState(); return false; }
            // ShowToast does not notify by itself. NotifyState below is what makes the toast
            // visible.
            ShowToast(ToastForCopied);
            if (telemetry != null) telemetry.ReportClipboardAction("copy", "simple_list", 1);
            NotifyState();
            return true;
        }

        /// <summary>
        /// First step of a single delete: marks the row as pending so the view can show its
        /// confirmation. Only rows held in allItems qualify.
        /// </summary>
        public bool RequestDelete(Guid id)
        {
            if (!CanEditItems || Find(id) == null) return false;
            SetPendingDelete(id);
            return true;
        }

        /// <summary>
        /// Returns false when no delete is pending, which lets CancelPendingDeleteByUser skip
        /// telemetry in that case.
        /// </summary>
        public bool ClearPendingDelete()
        {
            if (!IsAvailable || !pendingDeleteId.HasValue) return false;
            SetPendingDelete(null);
            return true;
        }

        /// <summary>
        /// Cancelling a pending delete is reported as a failed delete of one item with reason
        /// "cancel".
        /// </summary>
        public bool CancelPendingDeleteByUser()
        {
            if (!ClearPendingDelete()) return false;
            if (telemetry != null)
                telemetry.ReportOperationFail(
                    ClipboardSection, "delete", 1,
                    "cancel", null);
            return true;
        }

        /// <summary>
        /// Second step of a single delete. The id must match the pending one, and the row is sent
        /// by content rather than by id. After success the same number of rows as before is
        /// refetched.
        /// </summary>
        public async Task<bool> ConfirmDeleteAsync(Guid id)
        {
            if (!CanEditItems || pendingDeleteId != id) return false;
            ClipboardItemViewModel item = Find(id);
            if (item == null) return false;
            // Captured before the delete so the refetch keeps the user's scroll window. Example:
            // with 150 rows loaded and a page size of 50, pages at offsets 0, 50 and 100 are
            // requested again.
            int loadedBefore = items.Count;
            bool committed = false;
            BeginOperation(false);
            try
            {
                // committed becomes true only after this call returns, which lets the catch tell
                // an engine failure from a later refetch failure.
                await client.DeleteAsync(new[] { new ClipboardItemData(item.Content) });
                committed = true;
                if (telemetry != null)
                    telemetry.ReportClipboardAction("delete", "simple_list", 1);
                await RefetchLoadedPagesAsync(loadedBefore);
                SetPendingDelete(null);
                ClearError();
                return true;
            }
            catch (Exception error)
            {
                ApplyError(error, false);
                // Report only when the engine call itself failed; a refresh
                // failure after a successful delete is not a failed delete.
                if (!committed && telemetry != null)
                    telemetry.ReportOperationFail(
                        ClipboardSection, "delete", 1, FailureReasonOf(error), null);
                return false;
            }
            finally { EndOperation(); }
        }

        /// <summary>
        /// Sends one row to phrases. Returns true whenever the call succeeds, even when AddedCount
        /// is 0; the toast and telemetry happen only for at least one added item.
        /// </summary>
        public async Task<bool> AddToPhrasesAsync(Guid id)
        {
            if (!CanEditItems) return false;
            ClipboardItemViewModel item = Find(id);
            if (item == null) return false;
            BeginOperation(false);
            try
            {
                ClipboardAddResult result = await client.AddToPhrasesAsync(new[] { new ClipboardItemData(item.Content) });
                ClearError();
                if (result.AddedCount > 0) { ShowToast(ToastForSingleAdd); ReportToCommonPhraseSuccess(result.AddedCount, "simple_list"); }
                return true;
            }
            catch (Exception error) { ApplyError(error, false); return false; }
            finally { EndOperation(); }
        }

        // 成功 >=1 才上报两类互不重叠事件：剪贴板侧"转为常用语"入口动作，
        // 以及"新增常用语"。失败路径不上报。
        private void ReportToCommonPhraseSuccess(int addedCount, string selectMode)
        {
            if (telemetry == null || addedCount <= 0) return;
            telemetry.ReportClipboardAction(
                "to_common_phrase", selectMode, addedCount);
            telemetry.ReportCommonPhraseAction(
                "add", selectMode, addedCount, "clipboard_list", null);
        }

        /// <summary>
        /// Maps an RPC error code, or null for any other exception, to the telemetry reason string.
        /// </summary>
        private static string FailureReasonOf(Exception error)
        {
            SettingsRpcException rpc = error as SettingsRpcException;
            return PhrasesClipboardTelemetry.FailureReason(rpc == null ? null : rpc.Code);
        }

        /// <summary>
        /// Clears any pending delete and all ticks before entering batch mode. The revision bump
        /// also drops any refresh in flight.
        /// </summary>
        public bool EnterBatchMode()
        {
            if (!CanEnterBatchMode) return false;
            SetPendingDelete(null);
            viewRevision++;
            isBatchMode = true;
            ClearSelection();
            NotifyState();
            return true;
        }

        /// <summary>
        /// CanSelect already requires batch mode, so this returns false when not in it.
        /// </summary>
        public bool ExitBatchMode()
        {
            if (!CanSelect) return false;
            viewRevision++;
            isBatchMode = false;
            ClearSelection();
            NotifyState();
            return true;
        }

        /// <summary>
        /// Also serves as the callback every row view model receives, so ticks from the view pass
        /// through the same guards.
        /// </summary>
        public bool SetSelected(Guid id, bool selected)
        {
            if (!CanSelect) return false;
            ClipboardItemViewModel item = Find(id);
            if (item == null) return false;
            // Unticking any row ends select-all, so batch actions fall back to the explicitly
            // ticked rows.
            if (!selected) selectAllActive = false;
            item.ApplySelection(selected);
            NotifyState();
            return true;
        }

        /// <summary>
        /// Acts as a toggle. Unless AllSelected is already true it ticks every loaded row and turns
        /// select-all on; otherwise it unticks all rows and turns it off.
        /// </summary>
        public bool SelectAll()
        {
            if (!CanSelect || IsEmpty) return false;
            bool selected = AllSelected != true;
            foreach (ClipboardItemViewModel item in allItems)
            {
                item.ApplySelection(selected);
            }
            selectAllActive = selected;
            NotifyState();
            return true;
        }

        public bool RequestBatchDelete()
        {
            if (!CanRequestBatchDelete) return false;
            SetDialogKind(ClipboardDialogKind.BatchDelete);
            return true;
        }

        /// <summary>
        /// Under select-all it asks the engine to add every item for the stored epoch. Otherwise it
        /// sends the ticked loaded rows by content.
        /// </summary>
        public async Task<bool> AddSelectedToPhrasesAsync()
        {
            if (!CanBatchAdd) return false;
            // Both the mode and the ticked rows are captured before BeginOperation, so the request
            // reflects the selection at the moment of the call.
            bool allMode = selectAllActive;
            ClipboardItemData[] explicitItems = allItems
                .Where(item => item.IsSelected)
                .Select(item => new ClipboardItemData(item.Content)).ToArray();
            BeginOperation(false);
            try
            {
                // RequireDictionaryEpoch runs inside the try, so an unknown epoch becomes an error
                // toast instead of escaping.
                ClipboardAddResult result = allMode
                    ? await client.AddAllToPhrasesAsync(RequireDictionaryEpoch())
                    : await client.AddToPhrasesAsync(explicitItems);
                ClearSelection();
                ClearError();
                if (result.AddedCount > 0)
                {
                    ShowToast(ToastForBatchAdd(result.AddedCount));
                    ReportToCommonPhraseSuccess(result.AddedCount, "multiselect");
                }
                NotifyState();
                return true;
            }
            catch (Exception error) { ApplyError(error, false); return false; }
            finally { EndOperation(); }
        }

        /// <summary>
        /// Drops any pending single delete before opening the clear dialog, so only one
        /// confirmation is active at a time.
        /// </summary>
        public bool RequestClearAll()
        {
            if (!CanClearAll) return false;
            SetPendingDelete(null);
            SetDialogKind(ClipboardDialogKind.ClearAll);
            return true;
        }

        /// <summary>
        /// Captures the dialog kind before closing it so the cancel can be reported. Cancelling the
        /// CloseEnabled dialog sends no telemetry.
        /// </summary>
        public bool CancelDialog()
        {
            if (!IsAvailable || !IsDialogOpen) return false;
            ClipboardDialogKind kind = dialogKind;
            SetDialogKind(ClipboardDialogKind.None);
            if (telemetry != null)
            {
                // 二次确认取消：上报失败原因为 cancel 的 operation_fail，
                // count 记待操作数量。
                if (kind == ClipboardDialogKind.ClearAll)
                    telemetry.ReportOperationFail(
                        ClipboardSection, "clear",
                        TotalCount, "cancel", null);
                else if (kind == ClipboardDialogKind.BatchDelete)
                    telemetry.ReportOperationFail(
                        ClipboardSection, "delete",
                        SelectedCount, "cancel", null);
            }
            return true;
        }

        /// <summary>
        /// Routes to the handler for the open dialog. Each handler closes the dialog only on
        /// success, so a failure leaves it open for another try.
        /// </summary>
        public Task<bool> ConfirmDialogAsync()
        {
            if (!CanConfirmDialog) return Task.FromResult(false);
            switch (dialogKind)
            {
                case ClipboardDialogKind.CloseEnabled: return ConfirmCloseEnabledAsync();
                case ClipboardDialogKind.ClearAll: return ConfirmClearAllAsync();
                case ClipboardDialogKind.BatchDelete: return ConfirmBatchDeleteAsync();
                default: return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Runs synchronously but returns a Task to match the other handlers. The finally calls
        /// EndOperation before the completed task is returned.
        /// </summary>
        private Task<bool> ConfirmCloseEnabledAsync()
        {
            BeginOperation(false);
            try
            {
                SendEnabledPatch(false);
                enabled = false;
                if (telemetry != null) telemetry.ReportClipboardSwitch(true, false);
                SetDialogKind(ClipboardDialogKind.None);
                ResetList();
                isBatchMode = false;
                SetPendingDelete(null);
                ClearError();
                return Task.FromResult(true);
            }
            catch (Exception error) { ApplyError(error, false); return Task.FromResult(false); }
            finally { EndOperation(); }
        }

        /// <summary>
        /// Clears every engine item, then empties the local list and leaves batch mode. The dialog
        /// stays open if the call fails.
        /// </summary>
        private async Task<bool> ConfirmClearAllAsync()
        {
            // Captured before ResetList sets TotalCount to 0, so both the success and failure
            // telemetry report the number that was cleared.
            int clearedCount = TotalCount;
            BeginOperation(false);
            try
            {
                await client.ClearAsync();
                if (telemetry != null)
                    telemetry.ReportClipboardAction("clear", "simple_list", clearedCount);
                ResetList();
                isBatchMode = false;
                SetDialogKind(ClipboardDialogKind.None);
                ClearError();
                return true;
            }
            catch (Exception error)
            {
                ApplyError(error, false);
                if (telemetry != null)
                    telemetry.ReportOperationFail(
                        ClipboardSection, "clear",
                        clearedCount, FailureReasonOf(error), null);
                return false;
            }
            finally { EndOperation(); }
        }

        /// <summary>
        /// Deletes either everything under select-all or the ticked rows, then refetches the same
        /// window. Batch mode ends when nothing is left.
        /// </summary>
        private async Task<bool> ConfirmBatchDeleteAsync()
        {
            ClipboardItemData[] explicitItems = allItems.Where(item => item.IsSelected)
                .Select(item => new ClipboardItemData(item.Content)).ToArray();
            // Requires at least one ticked loaded row even under select-all, so a selection that
            // is somehow empty sends nothing.
            if (explicitItems.Length == 0) return false;
            bool allMode = selectAllActive;
            // Select-all reports the engine total, not the loaded count. Example: 50 rows loaded
            // out of 120 gives 120.
            int targetCount = allMode ? TotalCount : explicitItems.Length;
            int loadedBefore = items.Count;
            bool committed = false;
            BeginOperation(false);
            try
            {
                // Select-all clears the whole engine list for the stored epoch, so there is
                // nothing to refetch and the list is reset.
                if (allMode)
                {
                    await client.ClearAsync(RequireDictionaryEpoch());
                    committed = true;
                    ReportDeleteSuccess(targetCount);
                    ResetList();
                    isBatchMode = false;
                    SetDialogKind(ClipboardDialogKind.None);
                    ClearError();
                    return true;
                }
                await client.DeleteAsync(explicitItems);
                committed = true;
                ReportDeleteSuccess(targetCount);
                SetDialogKind(ClipboardDialogKind.None);
                ClearSelection();
                // Refetches as many rows as were shown before. Rows moving up from later pages
                // fill the gaps left by the deleted ones.
                await RefetchLoadedPagesAsync(loadedBefore);
                if (IsEmpty) isBatchMode = false;
                ClearError();
                return true;
            }
            catch (Exception error)
            {
                ApplyError(error, false);
                if (!committed && telemetry != null)
                    telemetry.ReportOperationFail(
                        ClipboardSection, "delete",
                        targetCount, FailureReasonOf(error), null);
                return false;
            }
            finally { EndOperation(); }
        }

        private void ReportDeleteSuccess(int selectCount)
        {
            if (telemetry != null)
                telemetry.ReportClipboardAction(
                    "delete", "multiselect", selectCount);
        }

        /// <summary>
        /// Only stores the message and bumps the version. The view sees it on the next NotifyState,
        /// usually the one in EndOperation.
        /// </summary>
        private void ShowToast(string message)
        {
            toastMessage = message ?? string.Empty;
            toastVersion++;
        }

        /// <summary>
        /// Returns false when no toast is shown, so no notifications are raised for nothing.
        /// </summary>
        public bool ClearToast()
        {
            if (toastMessage.Length == 0) return false;
            toastMessage = string.Empty;
            NotifyState();
            return true;
        }

        /// <summary>
        /// Applies the enabled flag from a settings snapshot of shape {clipboard: {historyEnabled:
        /// bool}}. Any missing level or a non-bool value returns with no change.
        /// </summary>
        public void LoadFrom(IDictionary<string, object> snapshot)
        {
            if (snapshot == null) return;
            object clipboardValue;
            IDictionary<string, object> section;
            if (!snapshot.TryGetValue(ClipboardSection, out clipboardValue)) return;
            section = clipboardValue as IDictionary<string, object>;
            if (section == null) return;
            object historyValue;
            bool historyEnabled;
            if (section.TryGetValue(HistoryEnabledField, out historyValue) && historyValue is bool) historyEnabled = (bool)historyValue;
            else return;
            ApplyEnabled(historyEnabled);
        }

        /// <summary>
        /// Does nothing when the flag is unchanged. Disabling drops the list, batch mode and any
        /// pending delete, and the revision bump drops any refresh in flight.
        /// </summary>
        private void ApplyEnabled(bool value)
        {
            if (enabled == value) return;
            viewRevision++;
            enabled = value;
            if (!value)
            {
                ResetList();
                isBatchMode = false;
                SetPendingDelete(null);
            }
            NotifyState();
        }

        /// <summary>
        /// Resets dialog, pending delete, batch mode, selection, toast and error state. It does not
        /// touch isBusy or the loaded list, so an operation in progress still finishes normally.
        /// </summary>
        public bool CloseTransientState()
        {
            if (!IsAvailable) return false;
            viewRevision++;
            SetDialogKind(ClipboardDialogKind.None);
            SetPendingDelete(null);
            isBatchMode = false;
            ClearSelection();
            toastMessage = string.Empty;
            errorMessage = string.Empty;
            errorCode = string.Empty;
            loadFailed = false;
            NotifyState();
            return true;
        }

        /// <summary>
        /// Replaces the whole list with freshly built rows, unlike the reconcile path used by
        /// refresh.
        /// </summary>
        private async Task RefetchLoadedPagesAsync(int loadedBefore)
        {
            ClipboardSnapshot snapshot = await FetchLoadedPagesAsync(loadedBefore);
            ReplaceMaster(snapshot.Items, snapshot.TotalCount, snapshot.Loaded, snapshot.DictionaryEpoch);
        }

        /// <summary>
        /// Reads pages of pageSize from offset 0 until at least loadedBefore items have been
        /// requested, stopping early on an empty page or an unloaded engine. Example: loadedBefore
        /// 120 with a page size of 50 reads offsets 0, 50 and 100.
        /// </summary>
        private async Task<ClipboardSnapshot> FetchLoadedPagesAsync(int loadedBefore, int? refreshRevision = null)
        {
            int window = Math.Max(1, loadedBefore);
            List<ClipboardItemData> collected = new List<ClipboardItemData>();
            int totalCount = 0; bool loaded = true; string epoch = null; int offset = 0;
            while (offset < window)
            {
                ClipboardPage page = await client.FetchPageAsync(offset, pageSize);
                // Used only by refresh: a revision change between page calls aborts with null, and
                // that result is discarded.
                if (refreshRevision.HasValue && !CanApplyRefresh(refreshRevision.Value)) return null;
                // The first page sets the epoch, and each later page must match it. Otherwise this
                // throws, and the pages read so far are never applied.
                if (offset == 0) epoch = page.DictionaryEpoch; else EnsureDictionaryEpoch(epoch, page.DictionaryEpoch);
                collected.AddRange(page.Items);
                totalCount = page.TotalCount; loaded = page.Loaded;
                // The engine is not loaded or has run out of items, so asking for later offsets
                // would return nothing useful.
                if (!page.Loaded || page.Items.Count == 0) break;
                offset += pageSize;
            }
            return new ClipboardSnapshot(collected, totalCount, loaded, epoch);
        }

        /// <summary>
        /// Rebuilds the list from the source in order while reusing the existing view model for any
        /// content already held. The view then moves rows instead of recreating them, and new
        /// content gets a new row.
        /// </summary>
        private void ReconcileMaster(IReadOnlyList<ClipboardItemData> source, int totalCount, bool loaded, string epoch)
        {
            Dictionary<string, ClipboardItemViewModel> existing = new Dictionary<string, ClipboardItemViewModel>(StringComparer.Ordinal);
            foreach (ClipboardItemViewModel item in allItems) existing[item.Content] = item;
            List<ClipboardItemViewModel> next = new List<ClipboardItemViewModel>(source.Count);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (ClipboardItemData record in source)
                if (seen.Add(record.Content))
                {
                    ClipboardItemViewModel item;
                    if (!existing.TryGetValue(record.Content, out item))
                        item = new ClipboardItemViewModel(record, (id, selected) => { SetSelected(id, selected); });
                    next.Add(item);
                }
            // Ticks are cleared before the list is replaced. Refresh only runs outside batch mode,
            // so no selection is lost.
            ClearSelection(); allItems.Clear(); allItems.AddRange(next);
            engineTotalCount = totalCount; lastKnownTotalCount = totalCount; engineLoaded = loaded;
            loadedCount = allItems.Count; dictionaryEpoch = epoch;
            ReconcileLoadedWindow();
        }

        /// <summary>
        /// Builds new view models for every unique content in the source and rebuilds the window
        /// from scratch. Select-all ends because the rows are new.
        /// </summary>
        private void ReplaceMaster(
            IReadOnlyList<ClipboardItemData> source, int totalCount, bool loaded, string epoch)
        {
            allItems.Clear();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (ClipboardItemData record in source)
            {
                if (!seen.Add(record.Content)) continue;
                allItems.Add(new ClipboardItemViewModel(record, (id, selected) => { SetSelected(id, selected); }));
            }
            engineTotalCount = totalCount; lastKnownTotalCount = totalCount;
            engineLoaded = loaded; loadedCount = allItems.Count;
            dictionaryEpoch = epoch; selectAllActive = false;
            RebuildLoadedWindow();
            NotifyState();
        }

        /// <summary>
        /// Empties both lists and zeroes the counts and the epoch. A later whole-list batch action
        /// will then throw until a page is loaded again.
        /// </summary>
        private void ResetList()
        {
            allItems.Clear(); engineTotalCount = 0; lastKnownTotalCount = 0;
            loadedCount = 0; dictionaryEpoch = null; selectAllActive = false;
            RebuildLoadedWindow();
            NotifyState();
        }

        private void EnsureDictionaryEpoch(string epoch)
        {
            EnsureDictionaryEpoch(dictionaryEpoch, epoch);
        }

        /// <summary>
        /// Ordinal comparison, so two null epochs count as equal while null and a value do not. A
        /// mismatch surfaces as an "unavailable" RPC error.
        /// </summary>
        private static void EnsureDictionaryEpoch(string expected, string actual)
        {
            if (!string.Equals(expected, actual, StringComparison.Ordinal))
                throw new SettingsRpcException("unavailable", "Clipboard dictionary epoch changed");
        }

        /// <summary>
        /// Whole-list actions need a known epoch to send. A null or empty one throws before any
        /// client call is made.
        /// </summary>
        private string RequireDictionaryEpoch()
        {
            if (string.IsNullOrEmpty(dictionaryEpoch))
                throw new SettingsRpcException("unavailable", "Clipboard dictionary epoch is unknown");
            return dictionaryEpoch;
        }

        /// <summary>
        /// Starts a user operation: bumps the revision so any refresh in flight drops its result,
        /// marks busy, and clears the previous error. loading chooses between the load notice and a
        /// plain busy state.
        /// </summary>
        private void BeginOperation(bool loading)
        {
            viewRevision++;
            isBusy = true;
            isLoading = loading;
            loadFailed = false;
            errorMessage = string.Empty;
            errorCode = string.Empty;
            NotifyState();
        }

        /// <summary>
        /// Always runs from a finally block, so busy is cleared and the view is notified even when
        /// the operation threw.
        /// </summary>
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

        /// <summary>
        /// Takes the code from a SettingsRpcException when it is non-empty and uses
        /// "operation_failed" otherwise. Load failures set the load-error flag and show no toast;
        /// action failures show the message as a toast.
        /// </summary>
        private void ApplyError(Exception error, bool forLoad)
        {
            SettingsRpcException rpc = error as SettingsRpcException;
            errorCode = rpc != null && rpc.Code.Length > 0 ? rpc.Code : "operation_failed";
            errorMessage = DescribeError(errorCode);
            if (forLoad)
            {
                loadFailed = true;
                return;
            }
            ShowToast(errorMessage);
        }

        /// <summary>
        /// Several service and timeout codes share one message. Any code not listed, including
        /// "operation_failed", gets the generic retry message.
        /// </summary>
        private static string DescribeError(string code)
        {
            switch (code)
            {
                case "unavailable":
                case "service_unavailable":
                case "access_denied":
                case "timeout":
                case "operation_timeout":
                    return "服务不可用，请重试";
                case "invalid":
                    return "内容不符合规则";
                case "capacity":
                    return "常用语数量已达上限";
                case "tooLong":
                    return "内容超出长度限制";
                case "duplicate":
                    return "常用语已存在";
                case "blank":
                    return "不能添加空白常用语";
                case "badInputCode":
                    return "触发词不符合规则";
                default:
                    return "操作失败，请重试";
            }
        }

        /// <summary>
        /// Linear search by row id over the held list. It returns null for ids not held, which each
        /// caller treats as a refusal.
        /// </summary>
        private ClipboardItemViewModel Find(Guid id)
        {
            return allItems.FirstOrDefault(item => item.Id == id);
        }

        /// <summary>
        /// Brings the window into the order of allItems with as few collection changes as possible.
        /// Example: window [A, B, C] and master [C, A, B] moves C from index 2 to 0, A and B then
        /// already match, and nothing is inserted or removed.
        /// </summary>
        private void ReconcileLoadedWindow()
        {
            loadedCount = Math.Min(loadedCount, allItems.Count);
            for (int index = 0; index < loadedCount; index++)
            {
                ClipboardItemViewModel target = allItems[index];
                if (index < items.Count && ReferenceEquals(items[index], target)) continue;
                int oldIndex = -1;
                for (int cursor = index + 1; cursor < items.Count; cursor++)
                {
                    if (ReferenceEquals(items[cursor], target)) { oldIndex = cursor; break; }
                }
                if (oldIndex >= 0) items.Move(oldIndex, index);
                else items.Insert(index, target);
            }
            while (items.Count > loadedCount)
            {
                items.RemoveAt(items.Count - 1);
            }
            UpdateLastFlags();
        }

        /// <summary>
        /// Clears and refills the window, giving the view one reset plus one add per row. This
        /// suits freshly built rows that have nothing to keep.
        /// </summary>
        private void RebuildLoadedWindow()
        {
            loadedCount = Math.Min(loadedCount, allItems.Count);
            items.Clear();
            for (int index = 0; index < loadedCount; index++)
            {
                items.Add(allItems[index]);
            }
            UpdateLastFlags();
        }

        /// <summary>
        /// Marks only the final row of the window as last. It must run after every change to the
        /// window's order or length.
        /// </summary>
        private void UpdateLastFlags()
        {
            for (int index = 0; index < items.Count; index++)
            {
                items[index].ApplyLast(index == items.Count - 1);
            }
        }

        /// <summary>
        /// The revision moves only when the pending id actually changes, so clearing an already
        /// empty pending delete does not cancel a refresh.
        /// </summary>
        private void SetPendingDelete(Guid? id)
        {
            if (pendingDeleteId != id) viewRevision++;
            SetProperty(ref pendingDeleteId, id, "PendingDeleteId");
        }

        /// <summary>
        /// Setting the same kind again does nothing. Otherwise the revision bump cancels any
        /// refresh, and the view is notified right away.
        /// </summary>
        private void SetDialogKind(ClipboardDialogKind value)
        {
            if (dialogKind == value) return;
            viewRevision++;
            dialogKind = value;
            NotifyState();
        }

        /// <summary>
        /// Raises no notifications itself. Callers follow with NotifyState or EndOperation.
        /// </summary>
        private void ClearSelection()
        {
            selectAllActive = false;
            foreach (ClipboardItemViewModel item in allItems)
            {
                item.ApplySelection(false);
            }
        }

        /// <summary>
        /// Telemetry hears of the change first, then every derived property is raised. Because
        /// nearly all of them are computed from several fields, they are raised as a whole set
        /// rather than tracked one by one.
        /// </summary>
        private void NotifyState()
        {
            if (telemetry != null) telemetry.NotifyPageStateChanged();
            OnPropertyChanged("IsAvailable"); OnPropertyChanged("IsEnabled");
            OnPropertyChanged("Description"); OnPropertyChanged("IsEngineLoaded");
            OnPropertyChanged("IsEmpty"); OnPropertyChanged("TotalCount");
            OnPropertyChanged("LoadedCount"); OnPropertyChanged("HasMore");
            OnPropertyChanged("IsBusy"); OnPropertyChanged("IsLoading");
            OnPropertyChanged("HasLoadedOnce"); OnPropertyChanged("HasLoadError");
            OnPropertyChanged("ErrorMessage"); OnPropertyChanged("ErrorCode");
            OnPropertyChanged("ShowsList"); OnPropertyChanged("ShowsEmptyState"); OnPropertyChanged("NoticeMessage");
            OnPropertyChanged("PendingDeleteId"); OnPropertyChanged("IsBatchMode");
            OnPropertyChanged("SelectedCount"); OnPropertyChanged("AllSelected");
            OnPropertyChanged("DialogKind"); OnPropertyChanged("IsDialogOpen");
            OnPropertyChanged("DialogTitle"); OnPropertyChanged("DialogBody");
            OnPropertyChanged("DialogConfirmText"); OnPropertyChanged("DialogConfirmWidth");
            OnPropertyChanged("CanToggleEnabled"); OnPropertyChanged("CanEditItems");
            OnPropertyChanged("CanEnterBatchMode"); OnPropertyChanged("CanClearAll");
            OnPropertyChanged("CanSelect"); OnPropertyChanged("CanBatchAdd");
            OnPropertyChanged("CanRequestBatchDelete"); OnPropertyChanged("CanConfirmDialog");
            OnPropertyChanged("ToastMessage"); OnPropertyChanged("ToastVersion");
        }

        /// <summary>
        /// Immutable result of FetchLoadedPagesAsync. It carries the items, total, loaded flag and
        /// epoch from the fetch to ReplaceMaster or ReconcileMaster.
        /// </summary>
        private sealed class ClipboardSnapshot
        {
            internal ClipboardSnapshot(
                IReadOnlyList<ClipboardItemData> items, int totalCount,
                bool loaded, string dictionaryEpoch)
            {
                Items = items;
                TotalCount = totalCount;
                Loaded = loaded;
                DictionaryEpoch = dictionaryEpoch;
            }

            internal IReadOnlyList<ClipboardItemData> Items { get; }
            internal int TotalCount { get; }
            internal bool Loaded { get; }
            internal string DictionaryEpoch { get; }
        }
    }
}
