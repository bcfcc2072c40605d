/*
 * Emits page-view, action, switch and failure events for the combined common-phrase and clipboard
 * page. Page views are deferred: RequestPageShow marks a tab pending, and TryFlushPageShow sends
 * it only when the page and that tab are visible and the bound view model has finished a load
 * without error. NotifyPageStateChanged retries both tabs after tab or visibility changes. The
 * view models bound through BindPhrases and BindClipboard supply the counts, the clipboard switch
 * state and the fallback current sub-tab. Every event with an entry source uses "toolwidget_panel"
 * when the provider is missing or returns empty.
 */
using System;
using System.Text;
using MellaRix.Settings.ViewModels.Clipboard;
using MellaRix.Settings.ViewModels.CommonPhrases;

namespace MellaRix.Settings.ViewModels.Track
{
    /// <summary>常用语/剪切板页遥测。</summary>
    public sealed class PhrasesClipboardTelemetry
    {
        public const string EventPageShow = "setting_page_show";
        public const string EventOperationFail = "setting_operation_fail_result";

        public const string PageType = SettingSwitchTracker.PageTypeCommonPhraseClipboard;
        public const string ItemTabPhrase = "phrase_tab";
        public const string ItemTabClipboard = "clipboard_tab";

        public const string TabStateCommonPhrase = "common_phrase";
        public const string TabStateClipboard = "clipboard";
        public const string SwitchStateOn = "on";
        public const string SwitchStateOff = "off";
        public const string StateOn = "1";
        public const string StateOff = "0";

        public const string SelectModeSimpleList = "simple_list";
        public const string SelectModeMultiselect = "multiselect";
        public const string ActionAdd = "add";
        public const string ActionDelete = "delete";
        public const string ActionEdit = "edit";
        public const string ActionCopy = "copy";
        public const string ActionToCommonPhrase = "to_common_phrase";
        public const string ActionClear = "clear";
        public const string AddSourceAddCommon = "add_common";
        public const string AddSourceClipboardList = "clipboard_list";
        public const string ReasonCancel = "cancel";
        public const string ReasonFailBlank = "fail_blank";
        public const string ReasonFailOverLimit = "fail_over_limit";
        public const string ReasonFailInvalidCode = "fail_invalid_code";
        public const string ReasonFailDuplicate = "fail_duplicate";
        public const string ReasonFailCapacity = "fail_capacity";
        public const string ReasonFailServiceUnavailable = "fail_service_unavailable";
        public const string ReasonFailTimeout = "fail_timeout";
        public const string ReasonFailOperation = "fail_operation";

        private readonly Action<string, string> sink;
        private readonly Func<string> entrySourceProvider;
        /// <summary>
        /// All providers are optional. A null pageVisible counts as visible, and a null
        /// visibleItemTabProvider falls back to the phrases model's sub-tab.
        /// </summary>
        private readonly Func<bool> pageVisible;
        private readonly Func<string> visibleItemTabProvider;
        private CommonPhrasesViewModel phrases;
        private ClipboardSettingsViewModel clipboard;
        /// <summary>
        /// There is one pending flag per tab. RequestPageShow sets it, and it is cleared just
        /// before the show event is sent, so each request yields at most one page-view event.
        /// </summary>
        private bool phraseShowPending;
        private bool clipboardShowPending;

        public PhrasesClipboardTelemetry(Action<string, string> sink,
            Func<string> entrySourceProvider = null, Func<bool> pageVisible = null, Func<string> visibleItemTabProvider = null)
        {
            this.sink = sink;
            this.entrySourceProvider = entrySourceProvider;
            this.pageVisible = pageVisible;
            this.visibleItemTabProvider = visibleItemTabProvider;
        }

        /// <summary>
        /// Null models are ignored, so an earlier binding stays in place.
        /// </summary>
        public void BindPhrases(CommonPhrasesViewModel model) { if (model != null) phrases = model; }
        public void BindClipboard(ClipboardSettingsViewModel model) { if (model != null) clipboard = model; }

        /// <summary>
        /// Maps view-model error codes to failure reasons. Two spellings each map to the
        /// unavailable and timeout reasons, and null or any unknown code falls to fail_operation.
        /// </summary>
        public static string FailureReason(string errorCode)
        {
            switch (errorCode)
            {
                case "blank": return ReasonFailBlank;
                case "tooLong": return ReasonFailOverLimit;
                case "badInputCode": return ReasonFailInvalidCode;
                case "duplicate": return ReasonFailDuplicate;
                case "capacity": return ReasonFailCapacity;
                case "unavailable":
                case "service_unavailable": return ReasonFailServiceUnavailable;
                case "timeout":
                case "operation_timeout": return ReasonFailTimeout;
                default: return ReasonFailOperation;
            }
        }

        /// <summary>
        /// Tab names other than the two known item tabs are dropped without marking anything
        /// pending.
        /// </summary>
        public void RequestPageShow(string itemTab)
        {
            if (sink == null) return;
            if (itemTab == ItemTabClipboard) clipboardShowPending = true;
            else if (itemTab == ItemTabPhrase) phraseShowPending = true;
            else return;
            // Tries to send at once; if the page is hidden or the data is not loaded yet, the flag
            // stays set for NotifyPageStateChanged.
            TryFlushPageShow(itemTab);
        }

        /// <summary>由 tab 与页面可见性状态变化驱动二次判断。</summary>
        public void NotifyPageStateChanged()
        {
            // Each TryFlushPageShow call checks its own tab's flag, so calling both here sends
            // nothing extra when only one tab is pending.
            if (!phraseShowPending && !clipboardShowPending) return;
            TryFlushPageShow(ItemTabPhrase);
            TryFlushPageShow(ItemTabClipboard);
        }

        private void TryFlushPageShow(string itemTab)
        {
            if (sink == null) return;
            // Skips when this tab has no pending request; any tab string other than the clipboard
            // tab is treated as the phrase tab here.
            if (itemTab == ItemTabClipboard ? !clipboardShowPending : !phraseShowPending) return;
            if (!IsItemTabVisible(itemTab)) return;
            int contentCount;
            bool? switchState;
            if (!TryReadSnapshot(itemTab, out contentCount, out switchState)) return;
            // The flag is cleared only after the visibility and snapshot checks pass, so a failed
            // attempt can be retried later.
            if (itemTab == ItemTabClipboard) clipboardShowPending = false;
            else phraseShowPending = false;
            StringBuilder b = new StringBuilder(160);
            b.Append("{\"page_type\":\"").Append(PageType).Append("\",\"entry_source\":\"")
             .Append(SettingSwitchTracker.Escape(CurrentEntrySource())).Append("\",\"item_tab\":\"").Append(itemTab).Append('"');
            // Switch state is present only for the clipboard tab, e.g.
            // {"page_type":"common_phrase_clipboard","entry_source":"toolwidget_panel","item_tab":"clipboard_tab","clipboard_switch_state":"on","content_cnt":3}.
            if (switchState.HasValue) b.Append(",\"clipboard_switch_state\":\"").Append(switchState.Value ? SwitchStateOn : SwitchStateOff).Append('"');
            b.Append(",\"content_cnt\":").Append(contentCount).Append('}');
            sink(EventPageShow, b.ToString());
        }

        private bool IsItemTabVisible(string itemTab)
        {
            if (pageVisible != null && !pageVisible()) return false;
            string visibleTab = visibleItemTabProvider != null ? visibleItemTabProvider() : CurrentSubTab();
            // A null visible tab means no tab information is available, and it counts as visible
            // for either tab.
            return visibleTab == null || string.Equals(visibleTab, itemTab, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns null when no phrases model is bound, which leaves the visibility check open for
        /// both tabs.
        /// </summary>
        private string CurrentSubTab()
        {
            if (phrases == null) return null;
            return phrases.IsClipboardSubTabActive ? ItemTabClipboard : ItemTabPhrase;
        }

        /// <summary>
        /// Returns false until the data can be read. The clipboard tab needs a bound, available
        /// model that has loaded once without error, and when the clipboard is enabled its engine
        /// must also be loaded. The phrase tab needs a bound model that has loaded once without
        /// error. On failure the outputs stay 0 and null.
        /// </summary>
        private bool TryReadSnapshot(string itemTab, out int contentCount, out bool? switchState)
        {
            contentCount = 0;
            switchState = null;
            if (itemTab == ItemTabClipboard)
            {
                if (clipboard == null || !clipboard.IsAvailable || !clipboard.HasLoadedOnce || clipboard.HasLoadError) return false;
                if (clipboard.IsEnabled && !clipboard.IsEngineLoaded) return false;
                contentCount = clipboard.LastKnownTotalCount;
                switchState = clipboard.IsEnabled;
                return true;
            }
            if (itemTab != ItemTabPhrase || phrases == null || !phrases.HasLoadedOnce || phrases.HasLoadError) return false;
            contentCount = phrases.TotalCount;
            return true;
        }

        private string CurrentEntrySource()
        {
            string source = entrySourceProvider != null ? entrySourceProvider() : null;
            return string.IsNullOrEmpty(source) ? "toolwidget_panel" : source;
        }

        /// <summary>
        /// Goes through SettingSwitchTracker.Report, which escapes both states and returns when the
        /// sink is null.
        /// </summary>
        public void ReportTabSwitch(string oldState, string newState)
        {
            SettingSwitchTracker.Report(sink, PageType, SettingSwitchTracker.ItemNameTab, string.Empty,
                oldState, newState, CurrentEntrySource());
        }

        public void ReportClipboardSwitch(bool oldValue, bool newValue)
        {
            // Booleans become the "1"/"0" state strings, unlike the "on"/"off" used in page-view
            // events.
            SettingSwitchTracker.Report(sink, PageType, SettingSwitchTracker.ItemNameClipboardSwitch, string.Empty,
                oldValue ? StateOn : StateOff, newValue ? StateOn : StateOff, CurrentEntrySource());
        }

        /// <summary>
        /// item_name holds the common_phrase tab-state value. add_source and is_custom_code
        /// (written as 1 or 0) appear only when given, and select_cnt always closes the object.
        /// </summary>
        public void ReportCommonPhraseAction(string actionType, string selectMode, int selectCount,
            string addSource = null, bool? isCustomCode = null)
        {
            if (sink == null) return;
            StringBuilder b = ActionPrefix(TabStateCommonPhrase, selectMode, actionType);
            if (addSource != null) b.Append(",\"add_source\":\"").Append(addSource).Append('"');
            if (isCustomCode.HasValue) b.Append(",\"is_custom_code\":").Append(isCustomCode.Value ? 1 : 0);
            b.Append(",\"select_cnt\":").Append(selectCount).Append('}');
            sink(SettingSwitchTracker.EventName, b.ToString());
        }

        public void ReportClipboardAction(string actionType, string selectMode, int selectCount)
        {
            if (sink == null) return;
            StringBuilder b = ActionPrefix(TabStateClipboard, selectMode, actionType);
            b.Append(",\"select_cnt\":").Append(selectCount).Append('}');
            sink(SettingSwitchTracker.EventName, b.ToString());
        }

        /// <summary>
        /// Unlike action events, failure events carry no entry_source, and add_source appears only
        /// when it is non-null.
        /// </summary>
        public void ReportOperationFail(string itemName, string actionType, int selectCount, string reason, string addSource = null)
        {
            if (sink == null) return;
            StringBuilder b = new StringBuilder(180);
            b.Append("{\"page_type\":\"").Append(PageType).Append("\",\"item_name\":\"").Append(itemName)
             .Append("\",\"action_type\":\"").Append(actionType).Append('"');
            if (addSource != null) b.Append(",\"add_source\":\"").Append(addSource).Append('"');
            b.Append(",\"select_cnt\":").Append(selectCount).Append(",\"reason\":\"").Append(reason).Append("\"}");
            sink(EventOperationFail, b.ToString());
        }

        /// <summary>
        /// Builds the shared opening of action events and leaves the object open, so callers append
        /// their own fields and the closing brace.
        /// </summary>
        private StringBuilder ActionPrefix(string itemName, string selectMode, string actionType)
        {
            return new StringBuilder(180)
                .Append("{\"page_type\":\"").Append(PageType).Append("\",\"entry_source\":\"")
                .Append(SettingSwitchTracker.Escape(CurrentEntrySource())).Append("\",\"item_name\":\"").Append(itemName)
                .Append("\",\"select_mode\":\"").Append(selectMode).Append("\",\"action_type\":\"")
                .Append(actionType).Append('"');
        }
    }
}
