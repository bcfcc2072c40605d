/*
 * Drives the settings window. The constructor builds one view model per page and a sidebar, then
 * loads every page from a single settings snapshot. For a real client it also starts two file
 * watchers and a 300 ms timer, which keep the pages, the update red dot and a keyboard hint
 * current. Navigation goes through NavigateTo and the CurrentTab setter: the setter tears down the
 * page being left, and page-show telemetry is reported for the page entered. Watcher, timer and
 * thread-pool threads reach the UI through the SynchronizationContext captured at construction,
 * and red-dot state is shared under updateAttentionSync until Dispose stops everything.
 */
using MellaRix.Settings.ViewModels.Appearance;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using MellaRix.Settings.ViewModels.Base;
using MellaRix.Settings.ViewModels.CommonPhrases;
using MellaRix.Settings.ViewModels.Clipboard;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.Keyboard;
using MellaRix.Settings.ViewModels.Track;
using MellaRix.Settings.ViewModels.SuperTransfer;
using MellaRix.Settings.ViewModels.Update;
using MellaRix.Settings.ViewModels.Voice;

namespace MellaRix.Settings.ViewModels.Shell
{
    public sealed class SettingsShellViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Guards disposed, updateAttentionRefreshPending and updateAttentionRefreshRunning, which
        /// the watcher thread, the thread-pool worker and Dispose all read and write.
        /// </summary>
        private readonly object updateAttentionSync = new object();
        private readonly ISettingsClient settingsClient;
        private readonly Action<string, Exception> errorSink;
        private readonly ISettingsTelemetry telemetry;
        private readonly Action<string, string> trackSink;
        private readonly PhrasesClipboardTelemetry phrasesTelemetry;
        private readonly ConfigFileWatcher configWatcher;
        private readonly ConfigFileWatcher updateStateWatcher;
        private readonly SynchronizationContext uiContext;
        /// <summary>
        /// Stays null for the null client; otherwise it calls PollRuntimeStatus every 300 ms until
        /// an unknown_method reply parks it or Dispose releases it.
        /// </summary>
        private readonly Timer runtimeStatusTimer;
        /// <summary>
        /// Set when another update-status fetch is wanted and cleared by the worker just before it
        /// fetches, so events arriving mid-fetch earn one more pass.
        /// </summary>
        private bool updateAttentionRefreshPending;
        /// <summary>
        /// True while a worker loop exists, so at most one worker runs and bursts of change events
        /// are coalesced into it.
        /// </summary>
        private bool updateAttentionRefreshRunning;
        /// <summary>
        /// A 0/1 flag flipped with Interlocked so that only one acknowledge call is queued or
        /// running at a time.
        /// </summary>
        private int acknowledgeAvailableInFlight;
        /// <summary>
        /// A 0/1 flag flipped with Interlocked so that an overlapping timer tick skips instead of
        /// running a second poll at the same time.
        /// </summary>
        private int runtimeStatusPolling;
        /// <summary>
        /// Counts consecutive poll failures so that only the first of a run reaches errorSink; a
        /// successful poll resets it to 0.
        /// </summary>
        private int runtimeStatusFailCount;
        private bool disposed;
        private SettingsTab currentTab;
        /// <summary>
        /// Entry source for the next update-page show report and for the update page's own entry
        /// source; always holds a normalized value.
        /// </summary>
        private string pendingPageEntrySource = "popup";
        /// <summary>
        /// Entry source read by the phrases telemetry; the sidebar overrides it with
        /// settings_sidebar while EntrySource keeps the external value.
        /// </summary>
        private string phrasesPageEntrySource = "popup";

        /// <summary>
        /// With the null client the constructor loads pages but starts no watchers, no red-dot
        /// refresh and no timer.
        /// </summary>
        public SettingsShellViewModel()
            : this((ISettingsClient)NullSettingsClient.Instance, null)
        {
        }

        public SettingsShellViewModel(ISettingsClient settingsClient, Action<string, Exception> errorSink)
            : this(settingsClient, errorSink, SettingsTab.Voice)
        {
        }

        public SettingsShellViewModel(ISettingsClient settingsClient, Action<string, Exception> errorSink, SettingsTab initialTab)
            : this(settingsClient, errorSink, initialTab, NullSettingsTelemetry.Instance, "popup")
        {
        }

        /// <summary>
        /// Only a null client throws; telemetry, trackSink and clipboardWriter fall back to null
        /// implementations. Construction order matters: Voice needs Keyboard for
        /// SetKeyboardReference, and CommonPhrases must exist before RoutePhrasesClipboardTab and
        /// the sidebar commands use it.
        /// </summary>
        public SettingsShellViewModel(
            ISettingsClient settingsClient,
            Action<string, Exception> errorSink,
            SettingsTab initialTab,
            ISettingsTelemetry telemetry,
            string initialEntrySource,
            bool initialStartUpdate = false,
            Action<string, string> trackSink = null,
            Clipboard.IClipboardWriter clipboardWriter = null)
        {
            if (settingsClient == null)
            {
                throw new ArgumentNullException("settingsClient");
            }

            this.settingsClient = settingsClient;
            this.errorSink = errorSink;
            this.telemetry = telemetry ?? NullSettingsTelemetry.Instance;
            this.trackSink = trackSink;
            // Captured on the constructing thread so later posts run there; if it is null,
            // PostToUi and the poll run their work inline on the raising thread.
            uiContext = SynchronizationContext.Current;
            currentTab = initialTab;
            // For example, an unknown source such as "foo" becomes "popup", and
            // "phrases_clipboard_feature" becomes "toolwidget_panel".
            pendingPageEntrySource = NormalizeSettingPageEntrySource(initialEntrySource);
            EntrySource = pendingPageEntrySource;
            phrasesPageEntrySource = pendingPageEntrySource;
            // The pages read EntrySource through a lambda, so when they report later they see the
            // current value rather than the value at construction.
            Keyboard = new KeyboardSettingsViewModel(settingsClient, errorSink, trackSink, () => EntrySource);
            Voice = new VoiceSettingsViewModel(settingsClient, errorSink, trackSink, () => EntrySource);
            Appearance = new AppearanceSettingsViewModel(settingsClient, errorSink, trackSink);
            Update = new UpdateSettingsViewModel(settingsClient, errorSink, this.telemetry);
            Update.CandidateUnreadObserved += OnCandidateUnreadObserved;
            Voice.SetKeyboardReference(Keyboard);
            // Optional capabilities are found by casting the client; a client that lacks the
            // interface gets the matching Unavailable instance instead of null.
            SuperTransfer = new SuperTransferSettingsViewModel(
                (settingsClient as ISuperTransferClient) ?? UnavailableSuperTransferClient.Instance,
                trackSink,
                () => EntrySource);
            // One telemetry object is shared by the clipboard view model and CommonPhrases, and
            // its lambdas read the phrases entry source and whether the phrases tab is current at
            // the moment of each report.
            phrasesTelemetry = new PhrasesClipboardTelemetry(
                trackSink,
                () => phrasesPageEntrySource,
                () => CurrentTab == SettingsTab.CommonPhrases,
                null);
            CommonPhrases = new CommonPhrasesViewModel(
                (settingsClient as ICommonPhraseClient) ?? UnavailableCommonPhraseClient.Instance,
                new Clipboard.ClipboardSettingsViewModel(
                    (settingsClient as IClipboardClient) ?? UnavailableClipboardClient.Instance,
                    settingsClient,
                    clipboardWriter ?? NullClipboardWriter.Instance,
                    Clipboard.ClipboardSettingsViewModel.DefaultPageSize,
                    phrasesTelemetry),
                phrasesTelemetry);
            // This runs after CommonPhrases exists because it sets ActiveSubTab. An initial
            // Clipboard tab becomes CommonPhrases with the Clipboard sub-tab, so currentTab never
            // holds Clipboard from here on.
            currentTab = RoutePhrasesClipboardTab(currentTab);

            // The list order is the sidebar order. Clipboard has no item of its own, which is why
            // it is always routed to CommonPhrases, whose item can be selected.
            SidebarItems = new ObservableCollection<SidebarItemViewModel>
            {
                CreateSidebarItem(SettingsTab.Voice, "语音输入", "🎙"),
                CreateSidebarItem(SettingsTab.Keyboard, "键盘输入", "⌨"),
                CreateSidebarItem(SettingsTab.CommonPhrases, "常用语和剪贴板", string.Empty),
                CreateSidebarItem(SettingsTab.SuperTransfer, "超级互传", string.Empty),
                CreateSidebarItem(SettingsTab.Appearance, "外观", "◐"),
                CreateSidebarItem(SettingsTab.Mobile, "手机版", "▯"),
                CreateSidebarItem(SettingsTab.UpdateFeedback, "更新和反馈", "i"),
            };
            // Needed because currentTab was assigned directly above, bypassing the setter that
            // normally refreshes the selection.
            UpdateSelection();

            // Any failure is only reported and the window still opens; pages loaded before the
            // throwing call keep the snapshot values, and later ones keep their defaults.
            try
            {
                IDictionary<string, object> current = settingsClient.GetSnapshot();
                Keyboard.LoadFrom(current);
                Voice.LoadFrom(current);
                Appearance.LoadFrom(current);
                Update.LoadFrom(current);
                CommonPhrases.Clipboard.LoadFrom(current);
                Voice.RefreshMicrophones();
            }
            catch (Exception exception)
            {
                if (errorSink != null)
                {
                    errorSink("settings.get on startup failed", exception);
                }
            }

            // The null client gets no watchers, no initial red-dot check and no timer, so
            // runtimeStatusTimer stays null and Dispose skips it.
            if (!(settingsClient is NullSettingsClient))
            {
                // The watcher is held in a local and stored in the field only after Start
                // succeeds, so a half-started watcher is disposed here and the field stays null,
                // which Dispose tolerates.
                ConfigFileWatcher createdConfigWatcher = null;
                try
                {
                    createdConfigWatcher = new ConfigFileWatcher(
                        ConfigFileWatcher.GetConfigFilePath(),
                        300,
                        true,
                        false);
                    createdConfigWatcher.Changed += OnExternalConfigChanged;
                    createdConfigWatcher.Start();
                    configWatcher = createdConfigWatcher;
                }
                catch (Exception exception)
                {
                    if (createdConfigWatcher != null)
                    {
                        createdConfigWatcher.Dispose();
                    }
                    if (errorSink != null)
                    {
                        errorSink("config file watcher start failed", exception);
                    }
                }

                // Started independently of the config watcher, so one failing to start does not
                // prevent the other.
                ConfigFileWatcher createdUpdateWakeupWatcher = null;
                try
                {
                    createdUpdateWakeupWatcher = new ConfigFileWatcher(
                        ConfigFileWatcher.GetUpdateStateFilePath(),
                        300,
                        false,
                        true);
                    createdUpdateWakeupWatcher.Changed += OnUpdateStateChanged;
                    createdUpdateWakeupWatcher.Start();
                    updateStateWatcher = createdUpdateWakeupWatcher;
                }
                catch (Exception exception)
                {
                    if (createdUpdateWakeupWatcher != null)
                    {
                        createdUpdateWakeupWatcher.Dispose();
                    }
                    if (errorSink != null)
                    {
                        errorSink("update state watcher start failed", exception);
                    }
                }
                // The initial red-dot check runs even if either watcher failed to start.
                RefreshUpdateAttention();
                // First tick after 300 ms, then every 300 ms.
                runtimeStatusTimer = new Timer(PollRuntimeStatus, null, 300, 300);
            }

            // The direct field assignment above skipped the setter, so an initial update page
            // repeats the setter's entry steps here: report the show, clear the red dot, activate.
            if (currentTab == SettingsTab.UpdateFeedback)
            {
                ReportUpdatePageShow(pendingPageEntrySource);
                ConsumeUpdateAttention();
                Update.Activate();
            }
        }

        private void PollRuntimeStatus(object state)
        {
            // Exchange returns the old value, so a tick that finds 1 returns immediately; the
            // finally block puts 0 back even if the call throws.
            if (Interlocked.Exchange(ref runtimeStatusPolling, 1) != 0)
            {
                return;
            }

            try
            {
                RuntimeStatusResult status = settingsClient.GetRuntimeStatus();
                runtimeStatusFailCount = 0;
                if (uiContext != null)
                {
                    // The status result is captured by the closure, and the keyboard hint is
                    // updated on the UI thread.
                    uiContext.Post(_ => Keyboard.UpdateSystemChEnHotkeyHint(status.SystemChEnHotkeyIsCtrlSpace), null);
                }
                else
                {
                    Keyboard.UpdateSystemChEnHotkeyHint(status.SystemChEnHotkeyIsCtrlSpace);
                }
            }
            catch (SettingsRpcException rpcError) when (rpcError.Code == "unknown_method")
            {
                // A server that does not know the method makes further polling pointless, so the
                // timer is parked with an infinite due time and period and no more ticks fire.
                var timer = runtimeStatusTimer;
                if (timer != null)
                {
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
            catch (Exception exception)
            {
                // For example, three failed ticks in a row send one error; a later success resets
                // the count, so the next failure is reported again.
                if (runtimeStatusFailCount == 0 && errorSink != null)
                {
                    errorSink("runtime status poll failed", exception);
                }
                runtimeStatusFailCount++;
            }
            finally
            {
                Interlocked.Exchange(ref runtimeStatusPolling, 0);
            }
        }

        /// <summary>
        /// Fetches a fresh snapshot on the watcher's thread, then reloads every page from it on the
        /// UI thread, which owns the pages' bound collections and handlers; failures are reported
        /// and otherwise ignored.
        /// </summary>
        private void OnExternalConfigChanged(object sender, EventArgs e)
        {
            try
            {
                IDictionary<string, object> current = settingsClient.GetSnapshot();
                PostToUi(() =>
                {
                    try
                    {
                        Keyboard.LoadFrom(current);
                        Voice.LoadFrom(current);
                        Appearance.LoadFrom(current);
                        Update.LoadFrom(current);
                        CommonPhrases.Clipboard.LoadFrom(current);
                    }
                    catch (Exception exception)
                    {
                        // This catch is needed because the posted action runs after this method
                        // has returned, outside the outer try.
                        errorSink?.Invoke("reload after external config change failed", exception);
                    }
                });
            }
            catch (Exception exception)
            {
                if (errorSink != null)
                {
                    errorSink("settings.get after external config change failed", exception);
                }
            }
        }

        public KeyboardSettingsViewModel Keyboard { get; }

        public VoiceSettingsViewModel Voice { get; }

        public AppearanceSettingsViewModel Appearance { get; }

        public UpdateSettingsViewModel Update { get; }

        public SuperTransferSettingsViewModel SuperTransfer { get; }

        public CommonPhrasesViewModel CommonPhrases { get; }

        public ObservableCollection<SidebarItemViewModel> SidebarItems { get; }

        /// <summary>
        /// Setting the same tab does nothing, so reselecting a tab never reports twice. The page
        /// being left is torn down before the field changes, and the update page's entry steps run
        /// only after the change succeeded.
        /// </summary>
        public SettingsTab CurrentTab
        {
            get { return currentTab; }
            private set
            {
                if (currentTab == value)
                {
                    return;
                }

                SettingsTab previous = currentTab;
                if (previous == SettingsTab.UpdateFeedback)
                {
                    Update.Deactivate(false);
                }
                if (previous == SettingsTab.Voice)
                {
                    Voice.IsMicrophonePickerOpen = false;
                }
                if (previous == SettingsTab.CommonPhrases)
                {
                    CommonPhrases.CloseTransientState();
                }
                // SetProperty raises the change for CurrentTab; the title is derived from it and
                // must be raised separately.
                if (SetProperty(ref currentTab, value))
                {
                    OnPropertyChanged("CurrentPageTitle");
                    UpdateSelection();
                    if (currentTab == SettingsTab.UpdateFeedback)
                    {
                        ReportUpdatePageShow(pendingPageEntrySource);
                        ConsumeUpdateAttention();
                        Update.Activate();
                    }
                }
            }
        }

        /// <summary>
        /// CommonPhrases and Clipboard share one title; Voice and any value not listed fall to the
        /// default.
        /// </summary>
        public string CurrentPageTitle
        {
            get
            {
                switch (CurrentTab)
                {
                    case SettingsTab.Keyboard: return "键盘输入";
                    case SettingsTab.CommonPhrases:
                    case SettingsTab.Clipboard: return "常用语和剪贴板";
                    case SettingsTab.Appearance: return "外观";
                    case SettingsTab.SuperTransfer: return "超级互传";
                    case SettingsTab.Mobile: return "手机版";
                    case SettingsTab.UpdateFeedback: return "更新和反馈";
                    case SettingsTab.SmartText: return "智能整理";
                    default: return "语音输入";
                }
            }
        }

        /// <summary>
        /// Each command closes over its own tab. The phrases item forces the Phrases sub-tab before
        /// navigating. If the tab was already current, NavigateTo does nothing, so a sub-tab switch
        /// is reported here instead. For example, on CommonPhrases with the Clipboard sub-tab,
        /// wasActive and changedSubTab are both true and one phrases show is reported. From another
        /// tab, NavigateTo reports it instead.
        /// </summary>
        private SidebarItemViewModel CreateSidebarItem(SettingsTab tab, string title, string iconText)
        {
            return new SidebarItemViewModel(
                tab,
                title,
                iconText,
                new RelayCommand(
                    () =>
                    {
                        bool wasActive = CurrentTab == tab;
                        bool changedSubTab = tab == SettingsTab.CommonPhrases
                            && !CommonPhrases.IsPhrasesSubTabActive;
                        if (tab == SettingsTab.CommonPhrases)
                        {
                            phrasesPageEntrySource = "settings_sidebar";
                            CommonPhrases.ActiveSubTab = CommonPhrasesSubTab.Phrases;
                        }
                        NavigateTo(tab);
                        if (tab == SettingsTab.CommonPhrases && wasActive && changedSubTab)
                        {
                            ReportPhrasesPageShow();
                        }
                    }));
        }

        /// <summary>
        /// Clipboard is never a shell tab: it maps to CommonPhrases with the Clipboard sub-tab.
        /// Entering CommonPhrases directly resets the Phrases sub-tab, and this side effect happens
        /// even when the tab does not change.
        /// </summary>
        private SettingsTab RoutePhrasesClipboardTab(SettingsTab tab)
        {
            if (tab == SettingsTab.Clipboard)
            {
                CommonPhrases.ActiveSubTab = CommonPhrasesSubTab.Clipboard;
                return SettingsTab.CommonPhrases;
            }
            if (tab == SettingsTab.CommonPhrases)
            {
                CommonPhrases.ActiveSubTab = CommonPhrasesSubTab.Phrases;
            }
            return tab;
        }

        /// <summary>
        /// Reselecting the current tab only triggers an update check on the update page. Because
        /// the CurrentTab setter reports the update page's show through telemetry, ReportPageShow
        /// is skipped for that tab to avoid a second report.
        /// </summary>
        private void NavigateTo(SettingsTab tab)
        {
            if (CurrentTab == tab)
            {
                if (tab == SettingsTab.UpdateFeedback)
                {
                    Update.CheckForUpdatesOnEntry();
                }
                return;
            }

            CurrentTab = tab;
            if (tab != SettingsTab.UpdateFeedback)
            {
                ReportPageShow(tab);
            }
        }

        /// <summary>
        /// Returns true only when the phrases page was already showing and routing switched its
        /// sub-tab, after reporting the new sub-tab; every other path returns false. previousSubTab
        /// is read before routing because routing mutates ActiveSubTab. For example, on Phrases,
        /// ShowTab(Clipboard) returns true, and calling it again returns false.
        /// </summary>
        public bool ShowTab(SettingsTab tab, string entrySource = "popup", bool startUpdate = false)
        {
            SetEntrySource(entrySource);
            bool previousActive = CurrentTab == SettingsTab.CommonPhrases;
            CommonPhrasesSubTab previousSubTab = CommonPhrases.ActiveSubTab;
            SettingsTab routed = RoutePhrasesClipboardTab(tab);
            if (previousActive && routed == CurrentTab)
            {
                if (CommonPhrases.ActiveSubTab == previousSubTab)
                {
                    return false;
                }
                ReportPhrasesPageShow();
                return true;
            }
            NavigateTo(routed);
            return false;
        }

        public string EntrySource { get; private set; }

        /// <summary>
        /// All three sources are reset together, so a sidebar override of the phrases source lasts
        /// only until the next external entry.
        /// </summary>
        public void SetEntrySource(string source)
        {
            pendingPageEntrySource = NormalizeSettingPageEntrySource(source);
            EntrySource = pendingPageEntrySource;
            phrasesPageEntrySource = pendingPageEntrySource;
        }

        public void RefreshAfterWindowActivated()
        {
            if (disposed)
            {
                return;
            }
            if (CurrentTab == SettingsTab.UpdateFeedback)
            {
                Update.RefreshAfterWindowActivated();
            }
        }

        /// <summary>
        /// The payload is a JSON string built by hand and sent through trackSink, and nothing is
        /// sent when trackSink is null. Phrases and clipboard delegate to phrasesTelemetry, while
        /// the update page and any unmapped tab send nothing here.
        /// </summary>
        public void ReportPageShow(SettingsTab tab)
        {
            if (trackSink == null)
            {
                return;
            }
            string pageType;
            switch (tab)
            {
                case SettingsTab.Keyboard: pageType = "keyboard_input"; break;
                case SettingsTab.Voice: pageType = "voice_input"; break;
                case SettingsTab.Appearance: pageType = "appearance"; break;
                case SettingsTab.Mobile: pageType = "mobile"; break;
                case SettingsTab.SuperTransfer: pageType = "crosscopy"; break;
                case SettingsTab.CommonPhrases:
                case SettingsTab.Clipboard:
                    ReportPhrasesPageShow(); return;
                case SettingsTab.UpdateFeedback: return;
                default: return;
            }
            // The crosscopy report also carries the device summary, escaped by
            // SettingSwitchTracker.Escape, and the two counts as JSON numbers.
            if (tab == SettingsTab.SuperTransfer)
            {
                int enabledCount;
                int openedCount;
                string info = SuperTransfer.BuildDeviceStateSummary(out enabledCount, out openedCount);
                trackSink(
                    "setting_page_show",
                    "{\"page_type\":\"" + pageType + "\",\"entry_source\":\"" + EntrySource + "\",\"crosscopy_enabled_device_info\":\""
                        + SettingSwitchTracker.Escape(info) + "\",\"crosscopy_enabled_device_cnt\":" + enabledCount
                        + ",\"crosscopy_opened_device_cnt\":" + openedCount + "}");
            }
            else
            {
                trackSink(
                    "setting_page_show",
                    "{\"page_type\":\"" + pageType + "\",\"entry_source\":\"" + EntrySource + "\"}");
            }
        }

        /// <summary>
        /// The sub-tab active at the time of the call decides whether clipboard_tab or phrase_tab
        /// is reported.
        /// </summary>
        private void ReportPhrasesPageShow()
        {
            phrasesTelemetry.RequestPageShow(
                CommonPhrases.IsClipboardSubTabActive ? "clipboard_tab" : "phrase_tab");
        }

        public void TrackMobileDownload(string itemName)
        {
            SettingSwitchTracker.Report(
                trackSink,
                "mobile",
                itemName,
                string.Empty,
                string.Empty,
                string.Empty);
        }

        public void TrackAboutItem(string itemName)
        {
            SettingSwitchTracker.Report(
                trackSink,
                "about",
                itemName,
                string.Empty,
                string.Empty,
                string.Empty);
        }

        /// <summary>
        /// Tolerates a null SidebarItems. At most one item matches; a current tab without an item,
        /// such as SmartText, leaves none selected.
        /// </summary>
        private void UpdateSelection()
        {
            foreach (SidebarItemViewModel item in SidebarItems ?? Enumerable.Empty<SidebarItemViewModel>())
            {
                item.IsSelected = item.Tab == CurrentTab;
            }
        }

        /// <summary>
        /// disposed is set under the lock so a running refresh worker exits at its next check, and
        /// clearing pending stops another fetch from starting. Handlers are unhooked before each
        /// watcher is disposed so no late event reaches this object.
        /// </summary>
        public void Dispose()
        {
            lock (updateAttentionSync)
            {
                disposed = true;
                updateAttentionRefreshPending = false;
            }
            Update.CandidateUnreadObserved -= OnCandidateUnreadObserved;
            Update.Dispose();
            SuperTransfer.Dispose();
            if (configWatcher != null)
            {
                configWatcher.Changed -= OnExternalConfigChanged;
                configWatcher.Dispose();
            }
            if (updateStateWatcher != null)
            {
                updateStateWatcher.Changed -= OnUpdateStateChanged;
                updateStateWatcher.Dispose();
            }
            var timer = runtimeStatusTimer;
            if (timer != null)
            {
                timer.Dispose();
            }
        }

        /// <summary>
        /// An unread candidate observed by the update page clears the red dot and acknowledges the
        /// update with the client.
        /// </summary>
        private void OnCandidateUnreadObserved(object sender, EventArgs e)
        {
            SetUpdateAttention(false);
            AcknowledgeAvailableUpdate();
        }

        private void OnUpdateStateChanged(object sender, EventArgs e)
        {
            RefreshUpdateAttention();
        }

        /// <summary>
        /// On the update page the red dot is simply cleared. Otherwise the method marks a refresh
        /// as pending and queues a worker only if none is running. For example, three quick change
        /// events start one worker, which loops until nothing is pending.
        /// </summary>
        private void RefreshUpdateAttention()
        {
            if (CurrentTab == SettingsTab.UpdateFeedback)
            {
                PostToUi(delegate
                {
                    if (!disposed)
                    {
                        SetUpdateAttention(false);
                    }
                });
                return;
            }

            lock (updateAttentionSync)
            {
                if (disposed)
                {
                    return;
                }
                updateAttentionRefreshPending = true;
                if (updateAttentionRefreshRunning)
                {
                    return;
                }
                updateAttentionRefreshRunning = true;
            }

            ThreadPool.QueueUserWorkItem(_ => RefreshUpdateAttentionWorker());
        }

        /// <summary>
        /// running is reset in the same locked block that finds nothing pending, so a later
        /// RefreshUpdateAttention either sees running still true and its request is picked up, or
        /// sees false and starts a new worker.
        /// </summary>
        private void RefreshUpdateAttentionWorker()
        {
            while (true)
            {
                lock (updateAttentionSync)
                {
                    if (disposed || !updateAttentionRefreshPending)
                    {
                        updateAttentionRefreshRunning = false;
                        return;
                    }
                    updateAttentionRefreshPending = false;
                }

                try
                {
                    UpdateStatusSnapshot update = settingsClient.GetUpdateStatus();
                    // Both conditions are required: for example, CandidateUnread true with target
                    // 120 and current 118 gives a red dot, but equal codes or a read candidate
                    // give none.
                    bool hasAttention = update.CandidateUnread
                        && update.TargetVersionCode > update.CurrentVersionCode;
                    PostToUi(() =>
                    {
                        if (!disposed)
                        {
                            // The tab is checked again on the UI thread because the user may have
                            // opened the update page while the fetch was running.
                            SetUpdateAttention(CurrentTab != SettingsTab.UpdateFeedback && hasAttention);
                        }
                    });
                }
                catch (Exception exception)
                {
                    if (errorSink != null)
                    {
                        errorSink("refresh update attention failed", exception);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on entry to the update page. Without a red dot, the page's entry source becomes
        /// push for update_notification entries and update_tab otherwise. With a red dot, it
        /// reports the click, marks the source as red_dot and acknowledges the update.
        /// </summary>
        private void ConsumeUpdateAttention()
        {
            SidebarItemViewModel item = SidebarItems.FirstOrDefault(value => value.Tab == SettingsTab.UpdateFeedback);
            bool hadAttention = item != null && item.HasAttention;
            if (item != null)
            {
                item.HasAttention = false;
            }
            if (!hadAttention)
            {
                Update.SetEntrySource(string.Equals(
                    pendingPageEntrySource,
                    "update_notification",
                    StringComparison.Ordinal) ? "push" : "update_tab");
                return;
            }

            telemetry.Report(
                "update_entry_click",
                new Dictionary<string, object>
                {
                    { "update_type", UpdateTelemetryValues.UpdateType(Update.AutomaticUpdateEnabled) },
                    { "entry_source", "red_dot" }
                });
            Update.SetEntrySource("red_dot");
            AcknowledgeAvailableUpdate();
        }

        /// <summary>
        /// CompareExchange takes the flag only from 0, so a call made while another is queued or
        /// running is dropped rather than queued; the finally block releases the flag even when the
        /// call fails.
        /// </summary>
        private void AcknowledgeAvailableUpdate()
        {
            if (Interlocked.CompareExchange(ref acknowledgeAvailableInFlight, 1, 0) != 0)
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    settingsClient.AcknowledgeAvailableUpdate();
                }
                catch (Exception exception)
                {
                    if (errorSink != null)
                    {
                        errorSink("acknowledge available update failed", exception);
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref acknowledgeAvailableInFlight, 0);
                }
            });
        }

        /// <summary>
        /// update_entry_show is reported only on a change from false to true, so repeated refreshes
        /// that keep the dot on do not report again.
        /// </summary>
        private void SetUpdateAttention(bool value)
        {
            SidebarItemViewModel item = SidebarItems.FirstOrDefault(candidate => candidate.Tab == SettingsTab.UpdateFeedback);
            if (item != null)
            {
                bool shouldReport = value && !item.HasAttention;
                item.HasAttention = value;
                if (shouldReport)
                {
                    telemetry.Report(
                        "update_entry_show",
                        new Dictionary<string, object>
                        {
                            { "update_type", UpdateTelemetryValues.UpdateType(Update.AutomaticUpdateEnabled) },
                            { "entry_source", "red_dot" }
                        });
                }
            }
        }

        /// <summary>
        /// The source is normalized again here, so a raw value can also be passed in.
        /// </summary>
        private void ReportUpdatePageShow(string entrySource)
        {
            telemetry.Report(
                "setting_page_show",
                new Dictionary<string, object> {
                    { "page_type", "update_feedback" },
                    { "entry_source", NormalizeSettingPageEntrySource(entrySource) }
                });
        }

        /// <summary>
        /// Allow-list: listed values pass through unchanged, the one alias maps to
        /// toolwidget_panel, and null or any unknown value becomes popup, so the result is never
        /// null.
        /// </summary>
        private static string NormalizeSettingPageEntrySource(string source)
        {
            switch (source)
            {
                case "popup":
                case "guide":
                case "menu_bar":
                case "update_notification":
                case "statusbar":
                case "popup_guide":
                case "toast_guide":
                case "push":
                case "account_head":
                case "toolwidget_panel":
                case "settings_sidebar": return source;
                case "phrases_clipboard_feature": return "toolwidget_panel";
                default: return "popup";
            }
        }

        /// <summary>
        /// Post queues the work asynchronously; without a context the action runs synchronously on
        /// the calling thread.
        /// </summary>
        private void PostToUi(Action action)
        {
            if (uiContext == null)
            {
                action();
            }
            else
            {
                uiContext.Post(_ => action(), null);
            }
        }
    }
}
