/*
 * Builds the JSON payloads for the common phrase and clipboard settings page and hands each one to
 * a caller-supplied sink. It sends page-show events, switch clicks through SettingSwitchTracker,
 * action events and failure events. Page-show is deferred: RequestPageShow marks a tab as pending,
 * and the event goes out only once the page is visible, that tab is the shown one and its bound
 * view model has loaded without error. NotifyPageStateChanged retries both pending tabs after such
 * a change. A pending flag clears when its event is sent, so repeated requests for one tab
 * coalesce into a single page-show. A null sink stops every report from being sent.
 */
using System;
using System.Text;
using MellaRix.Settings.ViewModels.Clipboard;
using MellaRix.Settings.ViewModels.CommonPhrases;

namespace MellaRix.Settings.ViewModels.Track
{
    // common_phrase_clipboard（data_optimization_26050501）：上下文绑定 + 结构化唯一上报中心。
    // entry_source 与切 Tab 设备字段同源（工具条常规路径默认 toolwidget_panel）；item_tab 以可见性门控且仅有同 Tab 持久数据形成唯一展示快照。
    public sealed class PhrasesClipboardTelemetry
    {
        public const string EventPageShow = "setting_page_show";
        public const string EventOperationFail = "setting_operation_fail_result";

        public const string PageType = "common_phrase_clipboard";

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

        /// <summary>
        /// Receives the event name and then the JSON payload; when null, nothing is ever sent.
        /// </summary>
        private readonly Action<string, string> sink;

        /// <summary>
        /// Optional; a null provider or an empty result falls back to toolwidget_panel in
        /// CurrentEntrySource.
        /// </summary>
        private readonly Func<string> entrySourceProvider;

        /// <summary>
        /// Optional; when absent the page always counts as visible.
        /// </summary>
        private readonly Func<bool> pageVisible;

        /// <summary>
        /// Optional; when present it replaces the sub-tab read from the phrases model in the
        /// visibility check.
        /// </summary>
        private readonly Func<string> visibleItemTabProvider;

        private CommonPhrasesViewModel phrases;

        private ClipboardSettingsViewModel clipboard;

        /// <summary>
        /// Set by RequestPageShow and cleared only when the phrase page-show is actually sent, so
        /// it survives any number of failed flush attempts.
        /// </summary>
        private bool phraseShowPending;

        private bool clipboardShowPending;

        public PhrasesClipboardTelemetry(Action<string, string> sink, Func<string> entrySourceProvider = null, Func<bool> pageVisible = null, Func<string> visibleItemTabProvider = null)
        {
            this.sink = sink;
            this.entrySourceProvider = entrySourceProvider;
            this.pageVisible = pageVisible;
            this.visibleItemTabProvider = visibleItemTabProvider;
        }

        /// <summary>
        /// A null model is ignored so an earlier binding stays, and binding does not flush, so a
        /// pending page-show waits for the next NotifyPageStateChanged or RequestPageShow.
        /// </summary>
        public void BindPhrases(CommonPhrasesViewModel model)
        {
            if (model != null) phrases = model;
        }

        public void BindClipboard(ClipboardSettingsViewModel model)
        {
            if (model != null) clipboard = model;
        }

        /// <summary>
        /// Exact, case-sensitive comparison; two spellings each lead to service unavailable and
        /// timeout, and anything else, null included, gives fail_operation. Example: "tooLong"
        /// gives fail_over_limit but "TooLong" gives fail_operation.
        /// </summary>
        public static string FailureReason(string errorCode)
        {
            if (errorCode == "blank") return ReasonFailBlank;
            if (errorCode == "tooLong") return ReasonFailOverLimit;
            if (errorCode == "badInputCode") return ReasonFailInvalidCode;
            if (errorCode == "duplicate") return ReasonFailDuplicate;
            if (errorCode == "capacity") return ReasonFailCapacity;
            if (errorCode == "unavailable" ||
                errorCode == "service_unavailable") return ReasonFailServiceUnavailable;
            if (errorCode == "operation_timeout" ||
                errorCode == "timeout") return ReasonFailTimeout;
            return ReasonFailOperation;
        }

        public void RequestPageShow(string itemTab)
        {
            if (sink == null) return;
            // Only the two tab constants are accepted; any other value, null included, returns
            // without setting a flag.
            if (itemTab == ItemTabClipboard) clipboardShowPending = true;
            else if (itemTab == ItemTabPhrase) phraseShowPending = true;
            else return;

            TryFlushPageShow(itemTab);
        }

        public void NotifyPageStateChanged()
        {
            // Both tabs are tried because one state change may unblock either, and
            // TryFlushPageShow skips a tab that is not pending.
            if (!phraseShowPending && !clipboardShowPending) return;

            TryFlushPageShow(ItemTabPhrase);
            TryFlushPageShow(ItemTabClipboard);
        }

        private void TryFlushPageShow(string itemTab)
        {
            if (sink == null) return;

            bool pending = itemTab == ItemTabClipboard ? clipboardShowPending : phraseShowPending;
            if (!pending) return;
            // A hidden tab returns here with its flag still set, so it is sent later when it
            // becomes visible.
            if (!IsItemTabVisible(itemTab)) return;

            int contentCount;
            bool? switchState;
            // An unready snapshot also keeps the flag, so the event is retried instead of being
            // sent with a zero or stale count.
            if (!TryReadSnapshot(itemTab, out contentCount, out switchState)) return;

            // The flag clears only after every gate has passed, right before the payload is sent.
            if (itemTab == ItemTabClipboard) clipboardShowPending = false;
            else phraseShowPending = false;

            StringBuilder builder = new StringBuilder(160);
            // Only entry_source is escaped, since it comes from the provider; the page type and
            // item tab are constants at this point.
            builder.Append("{\"page_type\":\"").Append(PageType).Append("\",\"entry_source\":\"")
                   .Append(SettingSwitchTracker.Escape(CurrentEntrySource())).Append("\",\"item_tab\":\"").Append(itemTab).Append('"');
            // Only the clipboard snapshot sets switchState. Example: clipboard on with 12 items
            // gives
            // {"page_type":"common_phrase_clipboard","entry_source":"toolwidget_panel","item_tab":"clipboard_tab","clipboard_switch_state":"on","content_cnt":12}.
            if (switchState != null)
            {
                builder.Append(",\"clipboard_switch_state\":\"")
                       .Append(switchState.Value ? SwitchStateOn : SwitchStateOff).Append('"');
            }
            builder.Append(",\"content_cnt\":").Append(contentCount).Append('}');
            sink(EventPageShow, builder.ToString());
        }

        private bool IsItemTabVisible(string itemTab)
        {
            // A hidden page vetoes every tab, whatever sub-tab is selected.
            if (pageVisible != null && !pageVisible()) return false;
            string currentTab = visibleItemTabProvider != null ? visibleItemTabProvider() : CurrentSubTab();
            // When no current tab can be found, for example with no provider and no bound phrases
            // model, any tab counts as visible.
            if (currentTab == null) return true;
            return string.Equals(currentTab, itemTab, StringComparison.Ordinal);
        }

        /// <summary>
        /// The phrases model also carries the flag for whether the clipboard sub-tab is active.
        /// </summary>
        private string CurrentSubTab()
        {
            if (phrases == null) return null;
            return phrases.IsClipboardSubTabActive ? ItemTabClipboard : ItemTabPhrase;
        }

        private bool TryReadSnapshot(string itemTab, out int contentCount, out bool? switchState)
        {
            contentCount = 0;
            switchState = null;

            if (itemTab == ItemTabClipboard)
            {
                // The clipboard count is trusted only when the feature is available, the first
                // load has finished and there was no load error.
                if (clipboard == null || !clipboard.IsAvailable || !clipboard.HasLoadedOnce || clipboard.HasLoadError) return false;
                // With the switch on, the engine must also be loaded; with the switch off the
                // count is reported without it.
                if (clipboard.IsEnabled && !clipboard.IsEngineLoaded) return false;

                contentCount = clipboard.LastKnownTotalCount;
                switchState = clipboard.IsEnabled;
                return true;
            }

            if (itemTab != ItemTabPhrase) return false;

            // The phrase tab has no switch, so switchState stays null and its payload omits
            // clipboard_switch_state.
            if (phrases == null || !phrases.HasLoadedOnce || phrases.HasLoadError) return false;
            contentCount = phrases.TotalCount;
            return true;
        }

        private string CurrentEntrySource()
        {
            string value = entrySourceProvider != null ? entrySourceProvider() : null;
            return string.IsNullOrEmpty(value) ? "toolwidget_panel" : value;
        }

        public void ReportTabSwitch(string oldState, string newState)
        {
            // Sent as setting_switch_click with item name tab, an empty subtype and the caller's
            // state strings, which SettingSwitchTracker escapes.
            SettingSwitchTracker.Report(sink, PageType, SettingSwitchTracker.ItemNameTab, string.Empty,
                oldState, newState, CurrentEntrySource());
        }

        public void ReportClipboardSwitch(bool oldValue, bool newValue)
        {
            // Booleans become "1" and "0" here, unlike the "on" and "off" written for
            // clipboard_switch_state in page-show.
            SettingSwitchTracker.Report(sink, PageType, SettingSwitchTracker.ItemNameClipboardSwitch, string.Empty,
                oldValue ? StateOn : StateOff, newValue ? StateOn : StateOff, CurrentEntrySource());
        }

        /// <summary>
        /// Optional fields are added only when given, and is_custom_code is written as a bare 1 or
        /// 0, not a quoted string.
        /// </summary>
        public void ReportCommonPhraseAction(string actionType, string selectMode, int selectCount,
                                             string addSource = null, bool? isCustomCode = null)
        {
            if (sink == null) return;

            StringBuilder b = ActionPrefix(TabStateCommonPhrase, selectMode, actionType);
            if (addSource != null) b.Append(",\"add_source\":\"").Append(addSource).Append('"');
            if (isCustomCode != null) b.Append(",\"is_custom_code\":").Append(isCustomCode.Value ? 1 : 0);
            b.Append(",\"select_cnt\":").Append(selectCount).Append('}');

            sink(SettingSwitchTracker.EventName, b.ToString());
        }

        /// <summary>
        /// Same event and prefix as phrase actions, but with item name clipboard and no optional
        /// fields.
        /// </summary>
        public void ReportClipboardAction(string actionType, string selectMode, int selectCount)
        {
            if (sink == null) return;

            StringBuilder b = ActionPrefix(TabStateClipboard, selectMode, actionType);
            b.Append(",\"select_cnt\":").Append(selectCount).Append('}');

            sink(SettingSwitchTracker.EventName, b.ToString());
        }

        /// <summary>
        /// Failure payloads carry no entry_source. Example: item common_phrase, action add, 1
        /// selected, reason fail_blank gives
        /// {"page_type":"common_phrase_clipboard","item_name":"common_phrase","action_type":"add","select_cnt":1,"reason":"fail_blank"}.
        /// </summary>
        public void ReportOperationFail(string itemName, string actionType, int selectCount, string reason,
                                        string addSource = null)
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
        /// Returns the shared head of an action payload with the object still open, so each caller
        /// appends its own fields and the closing brace.
        /// </summary>
        private StringBuilder ActionPrefix(string itemName, string selectMode, string actionType)
        {
            return new StringBuilder(180).Append("{\"page_type\":\"").Append(PageType).Append("\",\"entry_source\":\"")
                 .Append(SettingSwitchTracker.Escape(CurrentEntrySource())).Append("\",\"item_name\":\"").Append(itemName)
                 .Append("\",\"select_mode\":\"").Append(selectMode).Append("\",\"action_type\":\"").Append(actionType).Append('"');
        }
    }
}
