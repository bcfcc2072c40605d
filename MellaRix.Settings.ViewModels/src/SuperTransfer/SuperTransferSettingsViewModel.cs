/*
 * Drives the transfer settings page: it keeps an account's session snapshot and device list from
 * an ISuperTransferClient and lets the user switch devices on and off. Refreshes go through
 * RunAsync, which can send a request and then polls GetStateAsync until the returned operation ID
 * is no longer pending. Device switches are shown at once, debounced per device and sent through
 * RunSwitchAsync, and FinishSwitch then reconciles the shown value against the server. Both paths
 * share the one-slot rpcGate and a time limit per step. They also share the generation counter,
 * which AccountChanged and Dispose bump so that older work drops its results. State is meant to be
 * touched from the constructing thread, and server snapshots pass through ApplyServerState.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MellaRix.Settings.ViewModels.Base;
using MellaRix.Settings.ViewModels.Track;

namespace MellaRix.Settings.ViewModels.SuperTransfer
{
    public sealed class SuperTransferSettingsViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Toggles of one device that arrive within this window collapse into a single request; a
        /// zero debounce sends without delay.
        /// </summary>
        private static readonly TimeSpan DefaultSwitchDebounce = TimeSpan.FromMilliseconds(300);
        /// <summary>
        /// Poll spacing while a switch waits for its operation, shorter than the 500 ms that
        /// refresh runs use.
        /// </summary>
        private static readonly TimeSpan SwitchPollInterval = TimeSpan.FromMilliseconds(50);

        /// <summary>
        /// Captured at construction; VerifyContext compares against it, so the instance has to be
        /// created on the thread that later calls it.
        /// </summary>
        private readonly int ownerThreadId = Thread.CurrentThread.ManagedThreadId;
        private readonly ISuperTransferClient client;
        /// <summary>
        /// One slot shared by RunAsync and RunSwitchAsync, so a refresh and a device switch never
        /// talk to the client at the same time.
        /// </summary>
        private readonly SemaphoreSlim rpcGate = new SemaphoreSlim(1, 1);
        private readonly Action<string, string> trackSink;
        private readonly Func<string> entrySource;
        private readonly TimeSpan operationTimeout;
        private readonly TimeSpan switchDebounce;
        /// <summary>
        /// Last request started through AwaitRequestAsync; RunAsync refuses to start while it is
        /// still running, even after a timeout abandoned it.
        /// </summary>
        private Task outstandingRequest;
        private IReadOnlyList<SuperTransferDevice> devices = new List<SuperTransferDevice>().AsReadOnly();
        private SuperTransferSnapshot snapshot;
        private bool busy;
        private bool accountReady;
        private string errorCode = string.Empty;
        private string pendingOperationId = string.Empty;
        private string enableAfterLoginSession;
        /// <summary>
        /// Per device, the value the user last chose that the server has not yet settled;
        /// ApplyServerState shows it in place of the server value.
        /// </summary>
        private readonly Dictionary<string, bool> desiredStates = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Per device, the enabled value the server last reported; failed or stale switches fall
        /// back to it.
        /// </summary>
        private readonly Dictionary<string, bool> confirmedStates = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Per-device counter bumped on every toggle, so a debounced send can tell whether a newer
        /// toggle superseded it.
        /// </summary>
        private readonly Dictionary<string, int> switchGenerations = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, CancellationTokenSource> switchDebounces = new Dictionary<string, CancellationTokenSource>(StringComparer.Ordinal);
        /// <summary>
        /// Devices whose switch request has been sent but not finished; further toggles only update
        /// desiredStates until FinishSwitch runs.
        /// </summary>
        private readonly HashSet<string> switchInFlight = new HashSet<string>(StringComparer.Ordinal);
        private bool disposed;
        /// <summary>
        /// Account generation, bumped by AccountChanged and Dispose; async work captures it and
        /// discards its results once it no longer matches.
        /// </summary>
        private int generation;
        /// <summary>
        /// Zero or one, set with Interlocked so that only one RunAsync proceeds at a time.
        /// </summary>
        private int inFlight;

        /// <summary>
        /// Uses a 30 second step limit and the default debounce, with no tracking sink.
        /// </summary>
        public SuperTransferSettingsViewModel(ISuperTransferClient client)
            : this(client, TimeSpan.FromSeconds(30))
        {
        }

        public SuperTransferSettingsViewModel(
            ISuperTransferClient client,
            Action<string, string> trackSink,
            Func<string> entrySource)
            : this(client, TimeSpan.FromSeconds(30), DefaultSwitchDebounce, trackSink, entrySource)
        {
        }

        internal SuperTransferSettingsViewModel(ISuperTransferClient client, TimeSpan operationTimeout)
            : this(client, operationTimeout, DefaultSwitchDebounce)
        {
        }

        internal SuperTransferSettingsViewModel(ISuperTransferClient client, TimeSpan operationTimeout, TimeSpan switchDebounce)
            : this(client, operationTimeout, switchDebounce, null, null)
        {
        }

        /// <summary>
        /// Rejects a null client, a zero or negative operation timeout and a negative debounce;
        /// trackSink and entrySource may be null.
        /// </summary>
        internal SuperTransferSettingsViewModel(
            ISuperTransferClient client,
            TimeSpan operationTimeout,
            TimeSpan switchDebounce,
            Action<string, string> trackSink,
            Func<string> entrySource)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            if (operationTimeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(operationTimeout));
            }

            if (switchDebounce < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(switchDebounce));
            }

            this.operationTimeout = operationTimeout;
            this.switchDebounce = switchDebounce;
            this.trackSink = trackSink;
            this.entrySource = entrySource;
        }

        public IReadOnlyList<SuperTransferDevice> Devices => devices;
        public bool IsBusy => busy;
        public string ErrorCode => errorCode;
        public string PendingOperationId => pendingOperationId;
        /// <summary>
        /// True before AccountChanged(true), or when the last snapshot says the session is signed
        /// out; a null snapshot after the account is ready shows no prompt.
        /// </summary>
        public bool ShowLoginPrompt => !accountReady || (snapshot != null && !snapshot.IsLoggedIn);
        /// <summary>
        /// The three hints below need a signed-in snapshot and split on the device count: exactly
        /// one, more than one, or none.
        /// </summary>
        public bool ShowSingleDeviceHint => snapshot != null && snapshot.IsLoggedIn && devices.Count == 1;
        public bool ShowAddDeviceHint => snapshot != null && snapshot.IsLoggedIn && devices.Count > 1;
        public bool NeedsDeviceRefresh => snapshot != null && snapshot.IsLoggedIn && devices.Count == 0;
        /// <summary>
        /// The first device flagged as current; null while the list is empty or no device is
        /// flagged.
        /// </summary>
        public SuperTransferDevice CurrentDevice => devices.FirstOrDefault(item => item.IsCurrentDevice);
        public bool CurrentDeviceEnabled => CurrentDevice != null && CurrentDevice.IsEnabled;
        public bool CanToggleCurrentDevice => snapshot != null && snapshot.IsLoggedIn && CurrentDevice != null && CurrentDevice.IsSupported;

        /// <summary>
        /// Does nothing while no current device is listed; otherwise SetDeviceEnabledAsync's rules
        /// apply.
        /// </summary>
        public Task SetCurrentDeviceEnabledAsync(bool enabled)
        {
            VerifyContext();
            SuperTransferDevice current = CurrentDevice;
            return current == null ? Task.CompletedTask : SetDeviceEnabledAsync(current.DeviceId, enabled);
        }

        /// <summary>
        /// Remembers the session so the current device is switched on once a snapshot for that
        /// session arrives, then starts a refresh to obtain one. The call is ignored when disposed,
        /// when the account is not ready, or when the ID is empty.
        /// </summary>
        public void EnableCurrentDeviceAfterLogin(string sessionId)
        {
            VerifyContext();
            if (disposed || !accountReady || string.IsNullOrEmpty(sessionId))
            {
                return;
            }

            enableAfterLoginSession = sessionId;
            // Applies at once when the current snapshot already matches the session.
            ApplyLoginEnable();
            _ = RefreshStateAsync();
        }

        /// <summary>
        /// Called from EnableCurrentDeviceAfterLogin and after each ApplyServerState. It fires only
        /// when the snapshot is signed in, carries the awaited session ID, and the current device
        /// can be toggled.
        /// </summary>
        private void ApplyLoginEnable()
        {
            if (enableAfterLoginSession == null ||
                snapshot == null ||
                !snapshot.IsLoggedIn ||
                snapshot.SessionId != enableAfterLoginSession ||
                !CanToggleCurrentDevice)
            {
                return;
            }

            // Cleared before switching, so later snapshots of the same session do not enable the
            // device again, for example after the user turns it off.
            enableAfterLoginSession = null;
            _ = SetCurrentDeviceEnabledAsync(true);
        }

        public Action<string, string> TrackSink => trackSink;

        public void TrackLoginClick()
        {
            SettingSwitchTracker.Report(
                trackSink,
                "crosscopy",
                "login",
                string.Empty,
                string.Empty,
                string.Empty,
                CurrentEntrySource());
        }

        public void TrackLoginHelpClick()
        {
            SettingSwitchTracker.Report(
                trackSink,
                "crosscopy",
                "login_help",
                string.Empty,
                string.Empty,
                string.Empty,
                CurrentEntrySource());
        }

        /// <summary>
        /// Reports the device's present state and the requested one as "1" or "0", with its mapped
        /// type and OS name; a null device is ignored.
        /// </summary>
        public void TrackDeviceSwitchClick(SuperTransferDevice device, bool targetEnabled)
        {
            if (device == null)
            {
                return;
            }

            SettingSwitchTracker.Report(
                trackSink,
                "crosscopy",
                "device_switch",
                string.Empty,
                device.IsEnabled ? "1" : "0",
                targetEnabled ? "1" : "0",
                CurrentEntrySource(),
                SuperTransferDeviceMapping.DeviceType(device.Platform),
                SuperTransferDeviceMapping.OsName(device.Platform));
        }

        /// <summary>
        /// Builds a JSON-style object of supported devices whose platform maps to a type, keyed by
        /// a running index. Example: two such devices, the first enabled, give keys "0" and "1"
        /// with status 1 and 0, enabledDeviceCount 2 and openedDeviceCount 1. An empty list gives
        /// "{}" with 0 and 0.
        /// </summary>
        public string BuildDeviceStateSummary(out int enabledDeviceCount, out int openedDeviceCount)
        {
            StringBuilder state = new StringBuilder("{");
            int bound = 0;
            int opened = 0;
            foreach (SuperTransferDevice device in devices)
            {
                string type = SuperTransferDeviceMapping.DeviceType(device.Platform);
                // Skipped devices do not use up an index, so the keys stay consecutive.
                if (!device.IsSupported || type == null)
                {
                    continue;
                }
                if (bound > 0)
                {
                    state.Append(",");
                }
                state.Append("\"").Append(bound).Append("\":")
                     .Append("{\"type\":\"").Append(type).Append("\"")
                     .Append(",\"os_name\":\"").Append(SettingSwitchTracker.Escape(SuperTransferDeviceMapping.OsName(device.Platform))).Append("\"")
                     .Append(",\"status\":").Append(device.IsEnabled ? 1 : 0).Append("}");
                bound++;
                if (device.IsEnabled)
                {
                    opened++;
                }
            }
            state.Append("}");
            enabledDeviceCount = bound;
            openedDeviceCount = opened;
            return state.ToString();
        }

        private string CurrentEntrySource()
        {
            // Null when no entry source delegate was supplied.
            return entrySource == null ? null : entrySource();
        }

        /// <summary>
        /// Clears everything tied to the previous account and bumps generation, so running
        /// refreshes and switches discard their results; it does not start a refresh.
        /// </summary>
        public void AccountChanged(bool isLoggedIn)
        {
            VerifyContext();
            if (disposed)
            {
                return;
            }

            generation++;
            accountReady = isLoggedIn;
            enableAfterLoginSession = null;
            snapshot = null;
            devices = new List<SuperTransferDevice>().AsReadOnly();
            pendingOperationId = string.Empty;
            errorCode = string.Empty;
            ResetSwitchState();
            NotifyState();
        }

        /// <summary>
        /// With no action, RunAsync only polls. Its loop ends after the first snapshot unless an
        /// operation ID is still pending from an earlier run.
        /// </summary>
        public Task RefreshStateAsync()
        {
            VerifyContext();
            return RunAsync(null);
        }

        public Task RefreshDevicesAsync()
        {
            VerifyContext();
            if (disposed || snapshot == null || !snapshot.IsLoggedIn)
            {
                return Task.CompletedTask;
            }

            // Read now, so the request targets the session the user saw even if the snapshot
            // changes before RunAsync gets the gate.
            string sessionId = snapshot.SessionId;
            return RunAsync(() => client.RefreshDevicesAsync(sessionId));
        }

        /// <summary>
        /// Shows the new value at once and records it as desired. The request is sent after the
        /// debounce, so the returned task completes without waiting for the server. It is a no-op
        /// when signed out, when the ID is unknown, when the value already shows, or when an
        /// unsupported device would be enabled; disabling an unsupported device is allowed.
        /// </summary>
        public Task SetDeviceEnabledAsync(string deviceId, bool enabled)
        {
            VerifyContext();
            if (disposed || snapshot == null || !snapshot.IsLoggedIn)
            {
                return Task.CompletedTask;
            }

            SuperTransferDevice device = devices.FirstOrDefault(item => item.DeviceId == deviceId);
            if (device == null || (enabled && !device.IsSupported) || device.IsEnabled == enabled)
            {
                return Task.CompletedTask;
            }

            device.IsEnabled = enabled;
            if (device.IsCurrentDevice)
            {
                // A device's IsEnabled change does not raise this view model's derived property,
                // so it is raised here.
                OnPropertyChanged(nameof(CurrentDeviceEnabled));
            }

            desiredStates[deviceId] = enabled;
            int version = BumpSwitchGeneration(deviceId);
            // A request for this device is already out; FinishSwitch compares the desired value
            // with what it sent and schedules a follow-up if they differ.
            if (switchInFlight.Contains(deviceId))
            {
                return Task.CompletedTask;
            }

            ScheduleSwitchDebounce(deviceId, version);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Shared body of the refresh methods. It optionally sends action to get an operation ID,
        /// then polls GetStateAsync until that operation leaves "pending", the session changes or
        /// time runs out. Results are applied only while generation still matches the value read at
        /// the start.
        /// </summary>
        private async Task RunAsync(Func<Task<string>> action)
        {
            // Returns silently if disposed, if no account is ready, if an abandoned request is
            // still running, or if another run holds inFlight.
            if (disposed || !accountReady || (outstandingRequest != null && !outstandingRequest.IsCompleted) || Interlocked.CompareExchange(ref inFlight, 1, 0) != 0)
            {
                return;
            }

            int version = generation;
            busy = true;
            NotifyState();
            try
            {
                // A fresh stopwatch gives the gate wait its own full timeout; the operation's
                // clock starts only after the gate is held.
                if (!await AcquireGateAsync(Stopwatch.StartNew()))
                {
                    throw new Ipc.SettingsRpcException("operation_timeout", "Super transfer gate timed out");
                }

                Stopwatch elapsed = Stopwatch.StartNew();
                errorCode = string.Empty;
                NotifyState();
                try
                {
                    if (action != null)
                    {
                        string operationId = await AwaitRequestAsync(action, elapsed);
                        // A result that arrives after an account change or disposal is dropped
                        // here, and the finally still releases the gate.
                        if (!IsCurrent(version))
                        {
                            return;
                        }

                        if (string.IsNullOrWhiteSpace(operationId))
                        {
                            throw new Ipc.SettingsRpcException("invalid_response", "Missing super transfer operation ID");
                        }

                        pendingOperationId = operationId;
                        NotifyState();
                    }

                    while (IsCurrent(version))
                    {
                        SuperTransferSnapshot observed = await AwaitRequestAsync(client.GetStateAsync, elapsed);
                        if (!IsCurrent(version))
                        {
                            return;
                        }

                        // Computed before ApplyServerState replaces snapshot. A different session
                        // while an operation is pending means that operation no longer applies.
                        bool sessionChanged = observed != null && snapshot != null && pendingOperationId.Length > 0 && observed.SessionId != snapshot.SessionId;
                        ApplyServerState(observed);
                        if (sessionChanged)
                        {
                            pendingOperationId = string.Empty;
                            errorCode = "session_changed";
                            return;
                        }

                        // There is no operation to wait for, as in a plain refresh, so one
                        // snapshot is enough.
                        if (pendingOperationId.Length == 0)
                        {
                            return;
                        }

                        // A finished operation with status "failed" sets its error code, or
                        // "operation_failed" when that code is empty. Any other status clears
                        // errorCode, overriding what ApplyServerState copied.
                        if (observed.OperationId == pendingOperationId && observed.OperationStatus != "pending")
                        {
                            errorCode = observed.OperationStatus == "failed"
                                ? (observed.ErrorCode.Length == 0 ? "operation_failed" : observed.ErrorCode)
                                : string.Empty;
                            pendingOperationId = string.Empty;
                            return;
                        }

                        TimeSpan remaining = Remaining(elapsed);
                        // Waits 500 ms or whatever is left of the timeout. With 200 ms left it
                        // waits 200 ms, and the next AwaitRequestAsync then throws
                        // operation_timeout.
                        await Task.Delay(remaining < TimeSpan.FromMilliseconds(500) ? remaining : TimeSpan.FromMilliseconds(500));
                    }
                }
                finally
                {
                    rpcGate.Release();
                }
            }
            catch (Ipc.SettingsRpcException exception)
            {
                // Errors from a superseded generation are dropped, so they cannot overwrite the
                // new account's state.
                if (IsCurrent(version))
                {
                    errorCode = exception.Code;
                }
            }
            catch (Exception)
            {
                if (IsCurrent(version))
                {
                    // Any other failure, including one thrown by the client, is shown as
                    // service_unavailable.
                    errorCode = "service_unavailable";
                }
            }
            finally
            {
                // Runs on every path, including early returns and timeouts, so the next refresh
                // can start.
                busy = false;
                Interlocked.Exchange(ref inFlight, 0);
                if (!disposed)
                {
                    NotifyState();
                }
            }
        }

        /// <summary>
        /// Starts request and waits for it or for the remaining time, whichever ends first. It
        /// throws operation_timeout when time runs out, or when the result arrives after the limit.
        /// The first Remaining call throws before the request starts if no time is left.
        /// </summary>
        private async Task<T> AwaitRequestAsync<T>(Func<Task<T>> request, Stopwatch elapsed)
        {
            Remaining(elapsed);
            Task<T> pending = request();
            // Kept so RunAsync does not start another run while an abandoned request is still
            // running.
            outstandingRequest = pending;
            using (CancellationTokenSource delayCancellation = new CancellationTokenSource())
            {
                try
                {
                    Task completed = await Task.WhenAny(pending, Task.Delay(Remaining(elapsed), delayCancellation.Token));
                    if (!ReferenceEquals(completed, pending))
                    {
                        throw new Ipc.SettingsRpcException("operation_timeout", "Super transfer operation timed out");
                    }

                    T value = await pending;
                    Remaining(elapsed);
                    return value;
                }
                finally
                {
                    delayCancellation.Cancel();
                    // A request still running after a timeout gets a continuation that reads its
                    // exception if it faults, so the fault does not surface as an unobserved task
                    // exception.
                    if (!pending.IsCompleted)
                    {
                        _ = pending.ContinueWith(
                            t => { _ = t.Exception; },
                            CancellationToken.None,
                            TaskContinuationOptions.NotOnRanToCompletion
                                | TaskContinuationOptions.NotOnCanceled
                                | TaskContinuationOptions.ExecuteSynchronously,
                            TaskScheduler.Default);
                    }
                    else if (pending.IsFaulted)
                    {
                        _ = pending.Exception;
                    }
                }
            }
        }

        /// <summary>
        /// Time left of operationTimeout on this stopwatch; it throws operation_timeout at zero or
        /// below instead of returning a non-positive span. Example: a 30 s limit with 29.7 s
        /// elapsed gives 300 ms.
        /// </summary>
        private TimeSpan Remaining(Stopwatch elapsed)
        {
            TimeSpan remaining = operationTimeout - elapsed.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                throw new Ipc.SettingsRpcException("operation_timeout", "Super transfer operation timed out");
            }

            return remaining;
        }

        private bool IsCurrent(int version)
        {
            // False after disposal, or once AccountChanged has bumped generation past version.
            return !disposed && generation == version;
        }

        /// <summary>
        /// Waits for rpcGate for at most the remaining time. It returns false on timeout instead of
        /// throwing, and throws operation_timeout if no time is left at all.
        /// </summary>
        private async Task<bool> AcquireGateAsync(Stopwatch elapsed)
        {
            TimeSpan remaining = Remaining(elapsed);
            using (CancellationTokenSource cts = new CancellationTokenSource(remaining))
            {
                try
                {
                    await rpcGate.WaitAsync(cts.Token);
                    return true;
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Makes a server snapshot current: it records each device's server value in
        /// confirmedStates and shows the desired value wherever one is pending. Throws
        /// invalid_response on null.
        /// </summary>
        private void ApplyServerState(SuperTransferSnapshot state)
        {
            if (state == null)
            {
                throw new Ipc.SettingsRpcException("invalid_response", "Missing super transfer state");
            }

            // When the session matches and the devices match in the same order on every field but
            // IsEnabled, the existing device objects are kept and updated in place. Any difference
            // replaces the list.
            bool sameSession = snapshot != null &&
                snapshot.SessionId == state.SessionId &&
                devices.Count == state.Devices.Count &&
                devices.Zip(state.Devices, (current, incoming) =>
                    current.DeviceId == incoming.DeviceId &&
                    current.Name == incoming.Name &&
                    current.Platform == incoming.Platform &&
                    current.IsCurrentDevice == incoming.IsCurrentDevice &&
                    current.IsSupported == incoming.IsSupported &&
                    current.IsLast == incoming.IsLast).All(equal => equal);

            snapshot = state;
            for (int index = 0; index < state.Devices.Count; index++)
            {
                SuperTransferDevice incoming = state.Devices[index];
                // Recorded even while a desired value is shown, so a failed switch can revert to
                // what the server reported.
                confirmedStates[incoming.DeviceId] = incoming.IsEnabled;
                bool shown = desiredStates.TryGetValue(incoming.DeviceId, out bool desired)
                    ? desired
                    : incoming.IsEnabled;
                if (sameSession)
                {
                    // Matching by index holds because sameSession checked equal counts and IDs in
                    // order.
                    devices[index].IsEnabled = shown;
                }
                else
                {
                    // The incoming objects become the list, so their IsEnabled is set to the
                    // displayed value first.
                    incoming.IsEnabled = shown;
                }
            }

            if (!sameSession)
            {
                devices = state.Devices;
            }

            // The server's error code replaces any local one; callers that need their own code set
            // it after this call.
            errorCode = state.ErrorCode;
            ApplyLoginEnable();
            NotifyState();
        }

        /// <summary>
        /// Cancels pending debounces and forgets all per-device switch state. Requests already sent
        /// are not cancelled, but both callers bump generation first, so those requests drop their
        /// results.
        /// </summary>
        private void ResetSwitchState()
        {
            foreach (CancellationTokenSource cts in switchDebounces.Values)
            {
                cts.Cancel();
            }

            switchDebounces.Clear();
            switchInFlight.Clear();
            switchGenerations.Clear();
            desiredStates.Clear();
            confirmedStates.Clear();
        }

        /// <summary>
        /// Per-device counter that starts at 1 for a device's first toggle.
        /// </summary>
        private int BumpSwitchGeneration(string deviceId)
        {
            int value = (switchGenerations.TryGetValue(deviceId, out int current) ? current : 0) + 1;
            switchGenerations[deviceId] = value;
            return value;
        }

        /// <summary>
        /// Replaces any pending debounce for the device and starts a new one, tied to this toggle
        /// version and the current account generation.
        /// </summary>
        private void ScheduleSwitchDebounce(string deviceId, int version)
        {
            CancelSwitchDebounce(deviceId);
            CancellationTokenSource cts = new CancellationTokenSource();
            switchDebounces[deviceId] = cts;
            int account = generation;
            _ = DebounceAndSendAsync(deviceId, version, account, cts);
        }

        private void CancelSwitchDebounce(string deviceId)
        {
            if (switchDebounces.TryGetValue(deviceId, out CancellationTokenSource pending))
            {
                switchDebounces.Remove(deviceId);
                pending.Cancel();
            }
        }

        /// <summary>
        /// Waits out the debounce, then sends the switch; cancellation from a newer toggle or a
        /// reset ends it quietly.
        /// </summary>
        private async Task DebounceAndSendAsync(string deviceId, int version, int account, CancellationTokenSource cts)
        {
            try
            {
                if (switchDebounce > TimeSpan.Zero)
                {
                    await Task.Delay(switchDebounce, cts.Token);
                }

                if (disposed || account != generation)
                {
                    return;
                }

                // Removes the entry only if it is still this one, so a newer debounce stored under
                // the same ID is left alone.
                if (switchDebounces.TryGetValue(deviceId, out CancellationTokenSource current) &&
                    ReferenceEquals(current, cts))
                {
                    switchDebounces.Remove(deviceId);
                }

                await BeginSwitchRequestAsync(deviceId, version, account);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                // If the account is unchanged, an unexpected failure reverts the device and
                // reports service_unavailable. It uses the confirmed value, or else the opposite
                // of the desired value; for example, desired true with nothing confirmed shows
                // false.
                if (disposed || account != generation)
                {
                    return;
                }

                switchInFlight.Remove(deviceId);
                bool hasDesired = desiredStates.TryGetValue(deviceId, out bool desired);
                desiredStates.Remove(deviceId);
                bool shown = confirmedStates.TryGetValue(deviceId, out bool kept)
                    ? kept
                    : hasDesired && !desired;
                SetDeviceEnabledState(deviceId, shown);
                errorCode = "service_unavailable";
                NotifyState();
            }
        }

        /// <summary>
        /// Sends only if the account is unchanged, this toggle is still the latest for the device,
        /// nothing is in flight for it, the snapshot is signed in and a desired value remains.
        /// </summary>
        private async Task BeginSwitchRequestAsync(string deviceId, int version, int account)
        {
            if (disposed || account != generation)
            {
                return;
            }

            if (!switchGenerations.TryGetValue(deviceId, out int current) || current != version)
            {
                return;
            }

            if (switchInFlight.Contains(deviceId))
            {
                return;
            }

            if (snapshot == null || !snapshot.IsLoggedIn)
            {
                return;
            }

            if (!desiredStates.TryGetValue(deviceId, out bool target))
            {
                return;
            }

            string sessionId = snapshot.SessionId;
            // Marked before the await, so toggles made during the request only update the desired
            // value.
            switchInFlight.Add(deviceId);
            SwitchOutcome outcome;
            try
            {
                // Exceptions become failed outcomes, so FinishSwitch settles the device unless the
                // account changed meanwhile.
                outcome = await RunSwitchAsync(sessionId, deviceId, target);
            }
            catch (Ipc.SettingsRpcException exception)
            {
                outcome = SwitchOutcome.Failed(exception.Code);
            }
            catch (Exception)
            {
                outcome = SwitchOutcome.Failed("service_unavailable");
            }

            // After disposal or an account change the switch state was already reset, so the
            // outcome is dropped.
            if (disposed || account != generation)
            {
                return;
            }

            FinishSwitch(deviceId, target, outcome);
        }

        /// <summary>
        /// Sends the switch and polls state every 50 ms until the returned operation is no longer
        /// pending, within one operationTimeout measured after the gate is held. It returns an
        /// outcome instead of throwing for timeouts, an empty ID, a null or other-session snapshot,
        /// and server-side failures.
        /// </summary>
        private async Task<SwitchOutcome> RunSwitchAsync(string sessionId, string deviceId, bool target)
        {
            int account = generation;
            if (!await AcquireGateAsync(Stopwatch.StartNew()))
            {
                return SwitchOutcome.Failed("operation_timeout");
            }

            Stopwatch elapsed = Stopwatch.StartNew();
            try
            {
                Task<string> sendTask = client.SetDeviceEnabledAsync(sessionId, deviceId, target);
                TimeSpan sendRemaining = operationTimeout - elapsed.Elapsed;
                if (sendRemaining <= TimeSpan.Zero)
                {
                    return SwitchOutcome.Failed("operation_timeout");
                }

                // A send that times out is abandoned without being cancelled; the finally still
                // releases the gate.
                if (!ReferenceEquals(await Task.WhenAny(sendTask, Task.Delay(sendRemaining)), sendTask))
                {
                    return SwitchOutcome.Failed("operation_timeout");
                }

                string operationId = await sendTask;
                if (string.IsNullOrWhiteSpace(operationId))
                {
                    return SwitchOutcome.Failed("invalid_response");
                }

                while (true)
                {
                    if (disposed || account != generation)
                    {
                        return SwitchOutcome.Cancelled();
                    }

                    TimeSpan pollRemaining = operationTimeout - elapsed.Elapsed;
                    if (pollRemaining <= TimeSpan.Zero)
                    {
                        return SwitchOutcome.Failed("operation_timeout");
                    }

                    Task<SuperTransferSnapshot> stateTask = client.GetStateAsync();
                    if (!ReferenceEquals(await Task.WhenAny(stateTask, Task.Delay(pollRemaining)), stateTask))
                    {
                        return SwitchOutcome.Failed("operation_timeout");
                    }

                    SuperTransferSnapshot observed = await stateTask;
                    if (disposed || account != generation)
                    {
                        return SwitchOutcome.Cancelled();
                    }
                    if (observed == null)
                    {
                        return SwitchOutcome.Failed("invalid_response");
                    }

                    // Checked before ApplyServerState, so a snapshot from another session never
                    // replaces the list here.
                    if (snapshot != null && observed.SessionId != snapshot.SessionId)
                    {
                        return SwitchOutcome.SessionChanged();
                    }

                    // Applying each poll keeps the list current and refreshes the confirmedStates
                    // entry read below.
                    ApplyServerState(observed);
                    if (observed.OperationId == operationId && observed.OperationStatus != "pending")
                    {
                        if (observed.OperationStatus == "failed")
                        {
                            return SwitchOutcome.Failed(observed.ErrorCode.Length == 0 ? "operation_failed" : observed.ErrorCode);
                        }

                        // Reports the server's value for the device when known, which can differ
                        // from target; otherwise it assumes target took effect.
                        return SwitchOutcome.Succeeded(confirmedStates.TryGetValue(deviceId, out bool confirmed) ? confirmed : target);
                    }

                    TimeSpan remaining = operationTimeout - elapsed.Elapsed;
                    if (remaining <= TimeSpan.Zero)
                    {
                        return SwitchOutcome.Failed("operation_timeout");
                    }

                    // Waits 50 ms, or less if less time is left.
                    await Task.Delay(remaining < SwitchPollInterval ? remaining : SwitchPollInterval);
                }
            }
            finally
            {
                rpcGate.Release();
            }
        }

        /// <summary>
        /// Settles a finished switch. It clears the in-flight mark first so that a follow-up can be
        /// scheduled; an aborted outcome changes nothing else.
        /// </summary>
        private void FinishSwitch(string deviceId, bool target, SwitchOutcome outcome)
        {
            switchInFlight.Remove(deviceId);
            if (disposed || outcome.IsAborted)
            {
                return;
            }

            // The session changed during the switch, so the desired value is dropped and the
            // device shows its confirmed value, or the opposite of target when none is known.
            if (outcome.IsStale)
            {
                desiredStates.Remove(deviceId);
                bool shown = confirmedStates.TryGetValue(deviceId, out bool confirmed)
                    ? confirmed
                    : !target;
                SetDeviceEnabledState(deviceId, shown);
                errorCode = "session_changed";
                NotifyState();
                return;
            }

            if (outcome.IsSuccess)
            {
                confirmedStates[deviceId] = outcome.ConfirmedValue;
            }

            // The user toggled again while the request ran. Example: enabling was sent and the
            // user switched off before it finished, so desired false differs from target true. A
            // new debounced send for false is then scheduled with the latest version, and the
            // shown value stays as the user set it.
            if (desiredStates.TryGetValue(deviceId, out bool desired) && desired != target)
            {
                int version = switchGenerations.TryGetValue(deviceId, out int currentGeneration)
                    ? currentGeneration
                    : 0;
                ScheduleSwitchDebounce(deviceId, version);
                return;
            }

            // Otherwise the request settles the device. Success shows the server-confirmed value
            // and clears the error; failure reverts to the confirmed value, or to !target when
            // none is known.
            if (outcome.IsSuccess)
            {
                SetDeviceEnabledState(deviceId, outcome.ConfirmedValue);
                errorCode = string.Empty;
            }
            else
            {
                bool shown = confirmedStates.TryGetValue(deviceId, out bool confirmed)
                    ? confirmed
                    : !target;
                SetDeviceEnabledState(deviceId, shown);
                // A failed outcome without a code reports operation_failed.
                errorCode = outcome.Code ?? "operation_failed";
            }

            desiredStates.Remove(deviceId);
            NotifyState();
        }

        /// <summary>
        /// Ignored when the device is no longer in the list.
        /// </summary>
        private void SetDeviceEnabledState(string deviceId, bool enabled)
        {
            SuperTransferDevice device = devices.FirstOrDefault(item => item.DeviceId == deviceId);
            if (device != null)
            {
                device.IsEnabled = enabled;
            }
        }

        /// <summary>
        /// Every derived property reads snapshot or devices, so all of them are raised together
        /// whenever either changes.
        /// </summary>
        private void NotifyState()
        {
            OnPropertyChanged(nameof(Devices));
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(ErrorCode));
            OnPropertyChanged(nameof(PendingOperationId));
            OnPropertyChanged(nameof(ShowLoginPrompt));
            OnPropertyChanged(nameof(ShowSingleDeviceHint));
            OnPropertyChanged(nameof(ShowAddDeviceHint));
            OnPropertyChanged(nameof(NeedsDeviceRefresh));
            OnPropertyChanged(nameof(CurrentDevice));
            OnPropertyChanged(nameof(CurrentDeviceEnabled));
            OnPropertyChanged(nameof(CanToggleCurrentDevice));
        }

        /// <summary>
        /// Throws when called from any thread other than the one that constructed the instance; the
        /// state-changing public methods call it first.
        /// </summary>
        private void VerifyContext()
        {
            if (Thread.CurrentThread.ManagedThreadId != ownerThreadId)
            {
                throw new InvalidOperationException("Super transfer state must be accessed on its owning context");
            }
        }

        /// <summary>
        /// Bumps generation so running work stops applying results, then cancels debounces and
        /// empties the list; repeated calls do nothing.
        /// </summary>
        public void Dispose()
        {
            VerifyContext();
            if (disposed)
            {
                return;
            }

            disposed = true;
            generation++;
            ResetSwitchState();
            snapshot = null;
            devices = new List<SuperTransferDevice>().AsReadOnly();
            pendingOperationId = string.Empty;
            NotifyState();
        }

        /// <summary>
        /// Result of one switch request. Each factory sets at most one of success, aborted or
        /// stale; Failed leaves all three false and carries only the code.
        /// </summary>
        private struct SwitchOutcome
        {
            public bool IsSuccess;
            public bool IsAborted;
            public bool IsStale;
            public bool ConfirmedValue;
            public string Code;

            public static SwitchOutcome Succeeded(bool confirmed)
            {
                return new SwitchOutcome { IsSuccess = true, ConfirmedValue = confirmed };
            }

            public static SwitchOutcome Failed(string errorCode)
            {
                return new SwitchOutcome { Code = errorCode };
            }

            public static SwitchOutcome Cancelled()
            {
                return new SwitchOutcome { IsAborted = true };
            }

            public static SwitchOutcome SessionChanged()
            {
                return new SwitchOutcome { IsStale = true };
            }
        }
    }
}
