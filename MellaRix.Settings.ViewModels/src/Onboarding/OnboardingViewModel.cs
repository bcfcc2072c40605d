/*
 * Drives a two-page first-run guide: the first page records a voice-output shortcut, and the
 * second lets the user try voice input and switch microphones. OnboardingViewModel builds both
 * page models and passes its own Next, Back and Complete methods in as callbacks, so page commands
 * come back to it for navigation, saving the shortcut and finishing. All three models share one
 * ISettingsClient and send settings as nested dictionary patches through ApplyPatch. They report
 * telemetry through an optional sink as hand-built JSON strings assembled from the
 * OnboardingTelemetry constants. Completion runs at most once per container, and reasserting the
 * tryout state keeps at most one background send pending.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MellaRix.Settings.ViewModels.Base;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.Shortcut;
using MellaRix.Settings.ViewModels.Voice;

namespace MellaRix.Settings.ViewModels.Onboarding
{
    /// <summary>
    /// 首次引导埋点事件常量。
    /// </summary>
    public static class OnboardingTelemetry
    {
        /// <summary>
        /// Event names go in the first argument of the track sink; the Prop, Step, Click, Button
        /// and Reason groups below supply the keys and values of the JSON second argument.
        /// </summary>
        public const string EventInstallPageShow = "install_page_show";
        public const string EventGuidePageShow = "guidepage_show";
        public const string EventGuidePageClick = "guidepage_click";
        public const string EventOperationFailResult = "guidepage_operation_fail_result";

        public const string PropFirstInstall = "first_install";
        public const string PropGuideStep = "guide_step";
        public const string PropClickItem = "click_item";
        public const string PropButtonType = "button_type";
        public const string PropReason = "reason";

        public const string StepShortcut = "shortcut";
        public const string StepVoiceTrial = "voice_trial";
        public const string StepMicrophonePanel = "microphone_panel";

        public const string ClickShortcutInput = "shortcut_input";
        public const string ClickNextStep = "next_step";
        public const string ClickBack = "back";
        public const string ClickChangeMicrophone = "change_microphone";
        public const string ClickSelectMicrophone = "select_microphone";
        public const string ClickGoCustomize = "go_customize";
        public const string ClickClose = "close";

        public const string ButtonChange = "change";
        public const string ButtonVoiceInput = "voice_input";

        public const string ReasonExceedKeyLimit = "exceed_key_limit";
        public const string ReasonExceedNonmodifierLimit = "exceed_nonmodifier_limit";
        public const string ReasonOccupiedBySystem = "occupied_by_system";
        public const string ReasonOccupiedByOtherOp = "occupied_by_other_op";
        public const string ReasonOccupiedByOtherApp = "occupied_by_other_app";
        public const string ReasonVoiceRecognizeFail = "voice_recognize_fail";

        /// <summary>
        /// 快捷键校验失败 reason → 埋点 reason 枚举
        /// （无对应值的 reason 返回空串，不采集）。
        /// </summary>
        public static string MapShortcutFailReason(string reason)
        {
            // Several validator reasons can share one telemetry value: for example, both
            // "too_many_keys" and "missing_modifier" become "exceed_key_limit", and system and
            // input-method-switch conflicts both become "occupied_by_system".
            switch (reason)
            {
                case "too_many_keys":
                case "missing_modifier":
                    return ReasonExceedKeyLimit;
                case "too_many_normal_keys":
                    return ReasonExceedNonmodifierLimit;
                case "conflict_system":
                case "conflict_ime_switch":
                    return ReasonOccupiedBySystem;
                case "conflict_internal":
                    return ReasonOccupiedByOtherOp;
                case "conflict_other_app":
                    return ReasonOccupiedByOtherApp;
                // Any other reason, including null, gives an empty string, which
                // ReportShortcutFail treats as a signal to send nothing.
                default:
                    return string.Empty;
            }
        }
    }

    /// <summary>
    /// 首次引导页容器：组合「设置语音输出快捷键」页
    /// （<see cref="ShortcutSetupViewModel"/>）与「试一试并体验」页
    /// （<see cref="VoiceTryoutViewModel"/>），管理当前页与上一步/下一步导航、
    /// 快捷键持久化，以及两页埋点事件。
    /// </summary>
    public sealed class OnboardingViewModel : ObservableObject
    {
        private readonly ISettingsClient client;
        private readonly Action<string, Exception> errorSink;
        private readonly Action<string, string> trackSink;
        private readonly Action onComplete;
        /// <summary>
        /// Set from 0 to 1 atomically by Complete and never reset, so the completion steps run once
        /// for the lifetime of this instance.
        /// </summary>
        private int completeStarted;
        /// <summary>
        /// Backing field for CurrentPage; the constructor leaves it at its default and only Next
        /// and Back assign it. TrackGuidePageClick reads it to choose the step name.
        /// </summary>
        private OnboardingPage currentPage;

        /// <summary>
        /// 创建引导容器。
        /// </summary>
        /// <param name="client">设置客户端（IPC 注入）。</param>
        /// <param name="errorSink">错误日志回调，可为 null。</param>
        /// <param name="trackSink">
        /// 常规埋点发送回调，参数 (eventName, propertiesJson)，可为 null。
        /// </param>
        /// <param name="onComplete">完成引导回调（可为 null）。</param>
        public OnboardingViewModel(ISettingsClient client,
                                   Action<string, Exception> errorSink,
                                   Action<string, string> trackSink,
                                   Action onComplete)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.errorSink = errorSink;
            this.trackSink = trackSink;
            this.onComplete = onComplete;

            // The pages never navigate themselves: page 1 calls Next when its next command runs,
            // and page 2 calls Back or Complete, so all page switching and completion stays in
            // this class.
            ShortcutSetup = new ShortcutSetupViewModel(client, errorSink, trackSink, Next);
            VoiceTryout = new VoiceTryoutViewModel(client, errorSink, trackSink, Back, Complete);

            // The first page is reported as shown here because the CurrentPage setter never
            // tracks; Next and Back send their own show events after switching.
            TrackGuidePageShow(OnboardingTelemetry.StepShortcut);
        }

        /// <summary>第 1 页：设置语音输出快捷键。</summary>
        public ShortcutSetupViewModel ShortcutSetup { get; }

        /// <summary>第 2 页：试一试并体验。</summary>
        public VoiceTryoutViewModel VoiceTryout { get; }

        /// <summary>当前页。</summary>
        public OnboardingPage CurrentPage
        {
            get { return currentPage; }
            private set
            {
                // The three derived properties have no backing fields, so they are announced here,
                // and only when SetProperty reports an actual change.
                if (SetProperty(ref currentPage, value))
                {
                    OnPropertyChanged(nameof(IsShortcutSetupPage));
                    OnPropertyChanged(nameof(IsVoiceTryoutPage));
                    OnPropertyChanged(nameof(CurrentPageContent));
                }
            }
        }

        /// <summary>供 Content 显式绑定的当前页 ViewModel。</summary>
        public object CurrentPageContent
        {
            // Any value other than ShortcutSetup yields the tryout page model.
            get { return currentPage == OnboardingPage.ShortcutSetup ? (object)ShortcutSetup : VoiceTryout; }
        }

        /// <summary>当前是否为第 1 页（视图绑定用）。</summary>
        public bool IsShortcutSetupPage
        {
            get { return currentPage == OnboardingPage.ShortcutSetup; }
        }

        /// <summary>当前是否为第 2 页（视图绑定用）。</summary>
        public bool IsVoiceTryoutPage
        {
            get { return currentPage == OnboardingPage.VoiceTryout; }
        }

        /// <summary>
        /// 窗口重新激活时，若处于第 2 页则再次断言语音试用态。
        /// </summary>
        public void ReassertVoiceTryoutActive()
        {
            // Does nothing on page 1; on page 2 it calls the client synchronously through
            // SetPageActive(true), which leaves the picker alone because only a false argument
            // closes it.
            if (IsVoiceTryoutPage)
            {
                VoiceTryout.SetPageActive(true);
            }
        }

        /// <summary>
        /// 异步再次断言引导语音试用态（发送前再次确认仍处于第 2 页）。
        /// </summary>
        public void ReassertVoiceTryoutActiveAsync()
        {
            if (IsVoiceTryoutPage)
            {
                // The lambda is evaluated later on a background thread, so switching back to page
                // 1 before the send cancels it; calls made while a send is pending are dropped.
                VoiceTryout.ReassertActiveAsync(() => IsVoiceTryoutPage);
            }
        }

        private void Next()
        {
            ShortcutComboModel combo = ShortcutSetup.ShortcutValue;
            // No shortcut means no click event, no save and no page change; NextCommand's
            // can-execute already excludes a null value.
            if (combo == null)
            {
                return;
            }

            // Tracked before CurrentPage changes so the event carries the shortcut step, not
            // voice_trial.
            TrackGuidePageClick(OnboardingTelemetry.ClickNextStep);
            // Saving needs no validation error and a well-formed combo, but the page advances
            // either way, so page 2 can show a shortcut that was not saved.
            if (!ShortcutSetup.HasError && combo.IsWellFormed)
            {
                PersistShortcut(combo);
            }

            // Page 2 is prepared before the switch, with its shortcut label updated and its tryout
            // text cleared so a return visit starts empty; after the switch and the show event,
            // the microphone list is fetched again.
            VoiceTryout.SetShortcutText(combo);
            VoiceTryout.TryoutText = string.Empty;
            CurrentPage = OnboardingPage.VoiceTryout;
            TrackGuidePageShow(OnboardingTelemetry.StepVoiceTrial);
            VoiceTryout.RefreshMicrophones();
        }

        private void Back()
        {
            TrackGuidePageClick(OnboardingTelemetry.ClickBack);
            CurrentPage = OnboardingPage.ShortcutSetup;
            TrackGuidePageShow(OnboardingTelemetry.StepShortcut);
        }

        private void PersistShortcut(ShortcutComboModel combo)
        {
            try
            {
                // Builds the patch { voice: { voiceLongPressShortcut: { keyCode, modifierFlags },
                // voiceLongPressShortcutMode: "null" } } and sends it in one ApplyPatch call; the
                // mode value is the four-letter string, not a null reference.
                Dictionary<string, object> shortcut = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "keyCode", combo.ToBindingKeyCode() },
                    { "modifierFlags", combo.ToBindingModifierFlags() }
                };
                Dictionary<string, object> voice = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "voiceLongPressShortcut", shortcut },
                    { "voiceLongPressShortcutMode", "null" }
                };
                Dictionary<string, object> patch = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "voice", voice }
                };
                client.ApplyPatch(patch);
            }
            catch (Exception ex)
            {
                // Failures are only logged; Next continues to the tryout page regardless.
                errorSink?.Invoke("persist voice long-press shortcut failed", ex);
            }
        }

        /// <summary>
        /// 完成引导（只执行一次）：上报 guidepage_click，向客户端发送 completeOnboarding，
        /// 随后调用 onComplete 回调。
        /// </summary>
        /// <param name="clickItem">要上报的 click_item；为空时不上报。</param>
        public void Complete(string clickItem)
        {
            // The first caller swaps 0 for 1 and proceeds; every later call, from any thread, sees
            // 1 and returns without tracking or calling the client again.
            if (Interlocked.Exchange(ref completeStarted, 1) != 0)
            {
                return;
            }

            // An empty or null clickItem is skipped inside TrackGuidePageClick, so completion can
            // run without a click event.
            TrackGuidePageClick(clickItem);
            try
            {
                client.CompleteOnboarding();
            }
            catch (Exception ex)
            {
                errorSink?.Invoke("settings.completeOnboarding failed", ex);
            }

            // Runs even when CompleteOnboarding threw, so the host callback still fires after a
            // failed backend call.
            onComplete?.Invoke();
        }

        private void TrackGuidePageShow(string step)
        {
            if (trackSink == null)
            {
                return;
            }

            // For step "voice_trial" this sends the string {"guide_step":"voice_trial"}.
            trackSink(OnboardingTelemetry.EventGuidePageShow, "{\"" + OnboardingTelemetry.PropGuideStep + "\":\"" + step + "\"}");
        }

        private void TrackGuidePageClick(string clickItem)
        {
            if (trackSink == null || string.IsNullOrEmpty(clickItem))
            {
                return;
            }

            // The step follows the page at call time: Back calls this while still on page 2,
            // giving {"guide_step":"voice_trial","click_item":"back"}.
            string step = currentPage == OnboardingPage.ShortcutSetup ? OnboardingTelemetry.StepShortcut : OnboardingTelemetry.StepVoiceTrial;
            trackSink(OnboardingTelemetry.EventGuidePageClick, "{\"" + OnboardingTelemetry.PropGuideStep + "\":\"" + step + "\",\"" + OnboardingTelemetry.PropClickItem + "\":\"" + clickItem + "\"}");
        }
    }

    /// <summary>
    /// 首次引导第 1 页「设置语音输出快捷键」ViewModel：校验规则复用
    /// LocalShortcutValidator，冲突检测复用 ShortcutConflictDetector。
    /// </summary>
    public sealed class ShortcutSetupViewModel : ObservableObject
    {
        private readonly ISettingsClient client;
        private readonly Action<string, Exception> errorSink;
        private readonly Action<string, string> trackSink;
        private readonly Action nextRequested;
        private readonly RelayCommand nextCommand;
        private ShortcutComboModel shortcutValue;
        private bool hasError;
        /// <summary>
        /// Dedupe key of the last fail event sent; a fail with the same key is not sent again until
        /// a passing or empty validation clears it.
        /// </summary>
        private string lastShortcutFailKey;
        /// <summary>
        /// Shortcut pairs used by enabled input methods, handed to the conflict detector; null when
        /// the last load failed, which makes GetOtherShortcuts retry.
        /// </summary>
        private List<Tuple<int, int>> cachedOtherShortcuts;

        /// <summary>
        /// 创建第 1 页 ViewModel。
        /// </summary>
        /// <param name="client">设置客户端（IPC 注入）。</param>
        /// <param name="errorSink">错误日志回调，可为 null。</param>
        /// <param name="trackSink">
        /// 常规埋点发送回调（click_item=shortcut_input、
        /// guidepage_operation_fail_result），可为 null。
        /// </param>
        /// <param name="nextRequested">点击「下一步」时回调（切换页、持久化快捷键由容器处理）。</param>
        public ShortcutSetupViewModel(ISettingsClient client,
                                      Action<string, Exception> errorSink,
                                      Action<string, string> trackSink,
                                      Action nextRequested)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.errorSink = errorSink;
            this.trackSink = trackSink;
            this.nextRequested = nextRequested;

            // Starts with the default combo selected, so NextCommand can execute immediately
            // unless HasError is set.
            DefaultValue = ShortcutComboModel.CreateRightAlt();
            shortcutValue = DefaultValue;
            Validator = ValidateShortcut;
            // Can-execute is re-queried only when the ShortcutValue or HasError setters change
            // their value and call RaiseCanExecuteChanged.
            nextCommand = new RelayCommand(() => nextRequested?.Invoke(), () => shortcutValue != null && !hasError);
            // Loaded once up front; a failed load leaves null and is retried on the next
            // validation.
            cachedOtherShortcuts = LoadOtherShortcuts();
        }

        /// <summary>引导页语音输出快捷键默认值（右 Alt）。</summary>
        public ShortcutComboModel DefaultValue { get; }

        /// <summary>IPC 客户端（供录制控件使用）。</summary>
        public ISettingsClient Client
        {
            get { return client; }
        }

        /// <summary>录制控件占位文案。</summary>
        public string PlaceholderText
        {
            get { return "请按下快捷键..."; }
        }

        /// <summary>快捷键校验委托。</summary>
        public Func<ShortcutComboModel, ShortcutValidationResult> Validator { get; }

        /// <summary>下一步命令（快捷键非空且无错误时可执行）。</summary>
        public ICommand NextCommand
        {
            get { return nextCommand; }
        }

        /// <summary>第 1 页快捷键。</summary>
        public ShortcutComboModel ShortcutValue
        {
            get { return shortcutValue; }
            set
            {
                if (SetProperty(ref shortcutValue, value))
                {
                    nextCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>快捷键是否校验失败/冲突（屏蔽「下一步」）。</summary>
        public bool HasError
        {
            get { return hasError; }
            set
            {
                if (SetProperty(ref hasError, value))
                {
                    nextCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>快捷键录制框获得焦点（进入录制）上报 guidepage_click shortcut_input。</summary>
        public void ReportShortcutInputClick()
        {
            // Always reports the shortcut step with click item shortcut_input, with no dedupe, so
            // each call sends an event.
            trackSink?.Invoke(OnboardingTelemetry.EventGuidePageClick,
                "{\"" + OnboardingTelemetry.PropGuideStep + "\":\"" + OnboardingTelemetry.StepShortcut + "\",\""
              + OnboardingTelemetry.PropClickItem + "\":\"" + OnboardingTelemetry.ClickShortcutInput + "\"}");
        }

        /// <summary>
        /// 捕获层返回会话错误时上报
        /// guidepage_operation_fail_result（button_type=change）。
        /// </summary>
        public void ReportShortcutSessionError(string reason, ShortcutComboModel combo)
        {
            // The reason goes through the same mapping and dedupe as validator failures, so only
            // reasons known to MapShortcutFailReason produce an event.
            ReportShortcutFail(reason, combo);
        }

        private ShortcutValidationResult ValidateShortcut(ShortcutComboModel combo)
        {
            // Empty input passes and clears the dedupe key, so a failure for the same combo after
            // the field was cleared is reported again.
            if (combo == null || combo.IsEmpty)
            {
                lastShortcutFailKey = null;
                return ShortcutValidationResult.Pass();
            }

            // Rule failures are returned as they are; the conflict check below only runs for
            // combos that pass the local rules.
            ShortcutValidationResult rule = LocalShortcutValidator.ValidateRules(combo);
            if (!rule.Ok)
            {
                ReportShortcutFail(rule.Reason, combo);
                return rule;
            }

            int flags = combo.ToBindingModifierFlags();
            int keyCode = combo.ToBindingKeyCode();
            // Conflicts are checked against the binding form of the combo (modifier flags plus key
            // code) and the cached input-method shortcuts.
            ShortcutConflictKind conflict = ShortcutConflictDetector.DetectConflict(
                flags, keyCode, GetOtherShortcuts());
            switch (conflict)
            {
                // Each conflict kind maps to a reason string that MapShortcutFailReason knows;
                // both system kinds share conflict_system.
                case ShortcutConflictKind.SystemReserved:
                case ShortcutConflictKind.SystemOccupied:
                    ReportShortcutFail("conflict_system", combo);
                    return LocalShortcutValidator.Fail("conflict_system");
                case ShortcutConflictKind.ImeSwitch:
                    ReportShortcutFail("conflict_ime_switch", combo);
                    return LocalShortcutValidator.Fail("conflict_ime_switch");
                case ShortcutConflictKind.Internal:
                    ReportShortcutFail("conflict_internal", combo);
                    return LocalShortcutValidator.Fail("conflict_internal");
                case ShortcutConflictKind.OtherAppOccupied:
                    ReportShortcutFail("conflict_other_app", combo);
                    return LocalShortcutValidator.Fail("conflict_other_app");
                // No conflict: passes and clears the dedupe key.
                default:
                    lastShortcutFailKey = null;
                    return ShortcutValidationResult.Pass();
            }
        }

        private void ReportShortcutFail(string reason, ShortcutComboModel combo)
        {
            if (trackSink == null)
            {
                return;
            }

            // Reasons with no telemetry value stop here without touching lastShortcutFailKey.
            string mapped = OnboardingTelemetry.MapShortcutFailReason(reason);
            if (mapped.Length == 0)
            {
                return;
            }

            // Non-empty combos are keyed by display text alone, so the same combo failing again
            // for a different reason is not reported; empty combos include the reason in the key.
            string key = combo == null || combo.IsEmpty ? "<empty>|" + reason : combo.ToDisplayText();
            // Example: entering a combo that fails, then entering it again without a pass in
            // between, sends one event.
            if (key == lastShortcutFailKey)
            {
                return;
            }

            lastShortcutFailKey = key;
            trackSink(OnboardingTelemetry.EventOperationFailResult,
                "{\"" + OnboardingTelemetry.PropGuideStep + "\":\"" + OnboardingTelemetry.StepShortcut + "\",\""
              + OnboardingTelemetry.PropButtonType + "\":\"" + OnboardingTelemetry.ButtonChange + "\",\""
              + OnboardingTelemetry.PropReason + "\":\"" + mapped + "\"}");
        }

        /// <summary>
        /// 取已启用输入法的快捷键集合（缓存为空时重新加载）。
        /// </summary>
        private IEnumerable<Tuple<int, int>> GetOtherShortcuts()
        {
            // Retries only after a failed load; once a list is cached it is reused for the life of
            // this page model.
            if (cachedOtherShortcuts == null)
            {
                cachedOtherShortcuts = LoadOtherShortcuts();
            }

            // If loading failed again, conflict detection sees no other shortcuts instead of
            // throwing.
            return cachedOtherShortcuts ?? Enumerable.Empty<Tuple<int, int>>();
        }

        private List<Tuple<int, int>> LoadOtherShortcuts()
        {
            try
            {
                // Any exception from the snapshot or its parsing is logged and turned into null.
                IDictionary<string, object> snapshot = client.GetSnapshot();
                return EnabledImeShortcuts.CollectFromSnapshot(snapshot);
            }
            catch (Exception ex)
            {
                errorSink?.Invoke("settings.getSnapshot for shortcut conflict check failed", ex);
                return null;
            }
        }
    }

    /// <summary>
    /// 首次引导第 2 页「试一试并体验」ViewModel（体验试用文案、快捷键只读显示、
    /// 麦克风选择与音量测量）。
    /// </summary>
    public sealed class VoiceTryoutViewModel : ObservableObject, IMicrophonePickerHost
    {
        private readonly ISettingsClient client;
        private readonly Action<string, Exception> errorSink;
        private readonly Action<string, string> trackSink;
        private readonly Action backRequested;
        private readonly Action<string> completeRequested;
        private string shortcutDisplayText = "右 Alt";
        private string tryoutText = string.Empty;
        private bool isMicrophonePickerOpen;
        /// <summary>
        /// True only while RefreshMicrophones rebuilds the list; the SelectedMicrophone setter then
        /// skips the settings patch, the click event and meter switching.
        /// </summary>
        private bool suppressMicrophonePatch;
        private MicrophoneItemViewModel selectedMicrophone;
        /// <summary>
        /// Holds 0 or 1; ReassertActiveAsync sets it before scheduling the send, and it is cleared
        /// when the send finishes.
        /// </summary>
        private int reassertInFlight;

        /// <summary>麦克风音量测量会话（由 <see cref="MicMeterSession"/> 实现）。</summary>
        private readonly MicMeterSession micMeter;

        /// <summary>
        /// 创建第 2 页 ViewModel。
        /// </summary>
        /// <param name="client">设置客户端（IPC 注入）。</param>
        /// <param name="errorSink">错误日志回调，可为 null。</param>
        /// <param name="trackSink">
        /// 常规埋点发送回调（guidepage_click change_microphone/select_microphone），可为 null。
        /// </param>
        /// <param name="backRequested">点击「返回」时回调。</param>
        /// <param name="completeRequested">
        /// 点击「进入自定义语音输入」时回调，参数为要上报的 click_item（go_customize）。
        /// </param>
        public VoiceTryoutViewModel(ISettingsClient client,
                                    Action<string, Exception> errorSink,
                                    Action<string, string> trackSink,
                                    Action backRequested,
                                    Action<string> completeRequested)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.errorSink = errorSink;
            this.trackSink = trackSink;
            this.backRequested = backRequested;
            this.completeRequested = completeRequested;
            // The meter session gets lambdas instead of values, so it reads the current selection
            // and picker state whenever it needs them.
            micMeter = new MicMeterSession(client, errorSink, () => SelectedMicrophone, () => isMicrophonePickerOpen);

            Microphones = new System.Collections.ObjectModel.ObservableCollection<MicrophoneItemViewModel>();
            OpenMicrophonePickerCommand = new RelayCommand(() =>
            {
                // Opening the picker is tracked under the voice_trial step, while selecting an
                // item is tracked under microphone_panel.
                ReportGuidePageClick(OnboardingTelemetry.StepVoiceTrial, OnboardingTelemetry.ClickChangeMicrophone);
                IsMicrophonePickerOpen = true;
            });
            CloseMicrophonePickerCommand = new RelayCommand(() => IsMicrophonePickerOpen = false);
            BackCommand = new RelayCommand(() => backRequested?.Invoke());
            CompleteCommand = new RelayCommand(() => completeRequested?.Invoke(OnboardingTelemetry.ClickGoCustomize));
        }

        /// <summary>麦克风候选（名称 + 默认标记）。</summary>
        public System.Collections.ObjectModel.ObservableCollection<MicrophoneItemViewModel> Microphones { get; }

        /// <summary>打开麦克风候选框命令（上报 change_microphone）。</summary>
        public ICommand OpenMicrophonePickerCommand { get; }

        /// <summary>关闭麦克风候选框命令。</summary>
        public ICommand CloseMicrophonePickerCommand { get; }

        /// <summary>返回命令。</summary>
        public ICommand BackCommand { get; }

        /// <summary>「进入自定义语音输入」完成命令。</summary>
        public ICommand CompleteCommand { get; }

        /// <summary>体验用语音提示文案。</summary>
        public string ExampleText
        {
            get { return "明天一起去鼓浪屿吧，这是个 5A 级景区，我们去看全国唯一的钢琴博物馆。"; }
        }

        /// <summary>快捷键只读显示文案（从第 1 页取）。</summary>
        public string ShortcutDisplayText
        {
            get { return shortcutDisplayText; }
            private set { SetProperty(ref shortcutDisplayText, value); }
        }

        /// <summary>「试一试」文字输入区内容。</summary>
        public string TryoutText
        {
            get { return tryoutText; }
            set { SetProperty(ref tryoutText, value); }
        }

        /// <summary>麦克风候选框是否打开。</summary>
        public bool IsMicrophonePickerOpen
        {
            get { return isMicrophonePickerOpen; }
            set
            {
                if (!SetProperty(ref isMicrophonePickerOpen, value))
                {
                    return;
                }

                if (value)
                {
                    // Opening starts measurement on the selected device id, or on an empty id when
                    // nothing is selected.
                    micMeter.Open(SelectedMicrophone == null ? string.Empty : SelectedMicrophone.Id);
                }
                else
                {
                    // Closing zeroes every item's level before stopping the meter, so no stale
                    // level shows the next time the picker opens.
                    foreach (MicrophoneItemViewModel item in Microphones)
                    {
                        item.Amplitude = 0;
                    }

                    micMeter.Close();
                }
            }
        }

        /// <summary>当前选中麦克风（名称 + 音量）。</summary>
        public MicrophoneItemViewModel SelectedMicrophone
        {
            get { return selectedMicrophone; }
            set
            {
                MicrophoneItemViewModel previous = selectedMicrophone;
                // Setting the same item again does nothing, so no patch or event is repeated.
                if (Equals(previous, value))
                {
                    return;
                }

                // During a rebuild, clearing the selection has no side effects.
                if (suppressMicrophonePatch && value == null)
                {
                    // 列表重建期间置空只更新字段，不发送补丁也不切换测量。
                    SetProperty(ref selectedMicrophone, value);
                    return;
                }

                // The meter switches only for user-driven changes while the picker is open;
                // BeginSwitch comes before the selection changes and CommitSwitch after, with the
                // new id.
                bool switchCapture = isMicrophonePickerOpen && !suppressMicrophonePatch;
                if (switchCapture)
                {
                    micMeter.BeginSwitch();
                }

                if (previous != null)
                {
                    previous.Amplitude = 0;
                }

                if (value != null)
                {
                    // 切换瞬间先清零新项，避免展示残留的音量值。
                    value.Amplitude = 0;
                }

                SetProperty(ref selectedMicrophone, value);

                // A user choice saves the device id and sends a select_microphone click;
                // selections made during a rebuild do neither.
                if (!suppressMicrophonePatch && value != null)
                {
                    SendMicrophonePatch(value.Id);
                    ReportGuidePageClick(OnboardingTelemetry.StepMicrophonePanel, OnboardingTelemetry.ClickSelectMicrophone);
                }

                if (switchCapture)
                {
                    // Clearing the selection commits the switch with an empty id.
                    micMeter.CommitSwitch(value == null ? string.Empty : value.Id);
                }
            }
        }

        /// <summary>由引导容器从第 1 页快捷键下发显示文案。</summary>
        public void SetShortcutText(ShortcutComboModel combo)
        {
            // A null combo falls back to the same default label the field starts with.
            ShortcutDisplayText = combo == null ? "右 Alt" : combo.ToDisplayText();
        }

        /// <summary>
        /// 设置语音试用引导第 2 页激活态；失活时关闭麦克风候选框。
        /// </summary>
        public void SetPageActive(bool active)
        {
            // Deactivation closes the picker first, which stops the meter, and then tells the
            // client; activation leaves the picker as it is.
            if (!active)
            {
                IsMicrophonePickerOpen = false;
            }

            client.SetVoiceTryoutActive(active);
        }

        /// <summary>
        /// 在后台再次断言 setVoiceTryoutActive(true)；同一时间只有一次在途。
        /// </summary>
        /// <param name="canSend">
        /// 非空时在后台实际发送前再次检查（如引导仍在第 2 页）。
        /// </param>
        public void ReassertActiveAsync(Func<bool> canSend)
        {
            // Only one send is pending at a time: a call made while the flag is 1 returns at once
            // and is not queued.
            if (Interlocked.Exchange(ref reassertInFlight, 1) != 0)
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    // canSend is checked on the worker thread right before sending; a null
                    // predicate always sends.
                    if (canSend == null || canSend())
                    {
                        client.SetVoiceTryoutActive(true);
                    }
                }
                catch (Exception ex)
                {
                    errorSink?.Invoke("settings.setVoiceTryoutActive failed", ex);
                }
                finally
                {
                    // The flag is cleared in finally so a throwing send still allows later
                    // reasserts; the exception is passed to the error sink.
                    Volatile.Write(ref reassertInFlight, 0);
                }
            });
        }

        private void ReportGuidePageClick(string step, string clickItem)
        {
            if (trackSink == null)
            {
                return;
            }

            trackSink(OnboardingTelemetry.EventGuidePageClick,
                "{\"" + OnboardingTelemetry.PropGuideStep + "\":\"" + step + "\",\"" + OnboardingTelemetry.PropClickItem + "\":\"" + clickItem + "\"}");
        }

        /// <summary>
        /// 主动请求 settings.getMicrophoneList 并重建麦克风候选列表。
        /// </summary>
        public void RefreshMicrophones()
        {
            MicrophoneListResult result;
            try
            {
                result = client.GetMicrophoneList();
            }
            catch (Exception ex)
            {
                // A failed fetch is logged and leaves the current list and selection as they were.
                errorSink?.Invoke("settings.getMicrophoneList failed", ex);
                return;
            }

            MicrophoneItemViewModel prevSelected = SelectedMicrophone;
            string prevId = prevSelected == null ? null : prevSelected.Id;
            double prevAmp = prevSelected == null ? 0 : prevSelected.Amplitude;
            // The target is the device whose id equals the reported selected id, else the first
            // device, else null for an empty list; the same choice is repeated below on the
            // rebuilt items.
            MicrophoneInfo target = result.Devices.FirstOrDefault(device =>
                    device.Id == result.SelectedMicrophoneId) ??
                result.Devices.FirstOrDefault();
            string targetId = target == null ? null : target.Id;
            // Ordinal compare that allows nulls: for example, previous "A" and target "A" means no
            // change, so the meter keeps running and the old level is copied onto the new item.
            bool deviceChanged = !string.Equals(prevId, targetId, StringComparison.Ordinal);
            // The meter switches only when the picker is open, the device really changes and the
            // meter session reports support.
            bool switchCapture = isMicrophonePickerOpen && deviceChanged && !micMeter.Unsupported;
            if (switchCapture)
            {
                micMeter.BeginSwitch();
                if (prevSelected != null)
                {
                    prevSelected.Amplitude = 0;
                }
            }

            // While this flag is set, any selection change during the rebuild updates the field
            // only, without saving the device id or sending a click event; finally resets it even
            // if rebuilding throws.
            suppressMicrophonePatch = true;
            try
            {
                Microphones.Clear();
                foreach (MicrophoneInfo device in result.Devices)
                {
                    // New item objects are created on each refresh, so the old items' levels are
                    // lost unless copied back below.
                    Microphones.Add(new MicrophoneItemViewModel(device.Id, device.Name, device.IsDefault));
                }

                MicrophoneItemViewModel selected = Microphones.FirstOrDefault(m =>
                        m.Id == result.SelectedMicrophoneId) ??
                    Microphones.FirstOrDefault();
                SelectedMicrophone = selected;
                // Same device: the new item's level, just zeroed by the setter, is replaced with
                // the previous level so the display does not drop to zero.
                if (!deviceChanged && selected != null)
                {
                    selected.Amplitude = prevAmp;
                }
            }
            finally
            {
                suppressMicrophonePatch = false;
            }

            // Commits the meter switch with the final selection, after suppression has ended.
            if (switchCapture)
            {
                MicrophoneItemViewModel sel = SelectedMicrophone;
                micMeter.CommitSwitch(sel == null ? string.Empty : sel.Id);
            }
        }

        private void SendMicrophonePatch(string id)
        {
            // Sends { voice: { selectedMicrophoneId: id } }; failures are only logged, so the
            // local selection stays even when saving failed.
            Dictionary<string, object> voice = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "selectedMicrophoneId", id }
            };

            Dictionary<string, object> patch = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "voice", voice }
            };

            try
            {
                client.ApplyPatch(patch);
            }
            catch (Exception ex)
            {
                errorSink?.Invoke("settings.update selectedMicrophoneId failed", ex);
            }
        }
    }
}
