/*
 * Stand-in for the input method's settings center, the process that serves the pipe
 * MellaRix\settings-rpc. It keeps its state in a JSON file (settings sections, microphones,
 * update candidate, clipboard history, common phrases, super-transfer account and devices) and
 * answers every method the settings program's SettingsRpcClient sends. Frames are an int32
 * little-endian length and UTF-8 JSON, one request per connection. No microphone, download,
 * cloud sync or account is real: levels, progress and device operations are computed here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MellaRix.Settings.Stubs
{
    /// <summary>
    /// Serves the settings pipe until disposed. All requests run one at a time on the state, which
    /// is saved back to the state file whenever it changes.
    /// </summary>
    public sealed class SettingsCenterServer : IDisposable
    {
        public const string DefaultPipeName = "MellaRix\\settings-rpc";
        private const int MaxFrameBytes = 104857600;
        private const int PhraseCapacity = 500;
        private const int PhraseMaxLength = 5000;
        private const int InputCodeMaxLength = 16;
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
        private static readonly string[] ShortcutFields = { "voiceShortcut", "voiceLongPressShortcut", "manualTextShortcut" };

        /// <summary>Values a patch may store for the enumerated settings; other values are refused.</summary>
        private static readonly Dictionary<string, string[]> AllowedValues = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "keyboard.keyboardType_v3", new[] { "pinyin", "shuangpin", "wubi" } },
            { "voice.punctuationPostProcessMode", new[] { "keep_all", "remove_trailing", "space_replace" } },
            { "voice.spaceAtNewline", new[] { "1", "2" } },
            { "voice.inputMode", new[] { "realtime", "immersive" } },
            { "appearance.fontLevel", new[] { "1", "2", "3", "4", "5", "6", "7" } },
            { "appearance.themeMode", new[] { "system", "light", "dark" } },
        };

        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly object sync = new object();
        private readonly string pipeName;
        private readonly string stateFilePath;
        private readonly Dictionary<string, object> state;
        private readonly string epochPrefix = Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly Dictionary<string, DateTime> meters = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private NamedPipeServerStream waiting;
        private bool stopped;
        private int clipboardRevision;
        private int phraseRevision;
        private string meterDevice;
        private string recordingCookie;
        private string updatePhase;
        private string updateTrigger = "auto";
        private int updateProgress;
        private bool installWaiting;
        private bool candidateUnread;
        private long announcedVersion;
        private bool changeLogUnread;
        private long completedUtc;
        private string operationId = string.Empty;
        private string operationStatus = string.Empty;
        private string operationError = string.Empty;
        private string operationDevice;
        private bool operationEnabled;
        private bool operationReported;

        private SettingsCenterServer(string pipeName, string stateFilePath)
        {
            this.pipeName = pipeName;
            this.stateFilePath = stateFilePath;
            state = Normalize(json.DeserializeObject(File.ReadAllText(stateFilePath))) as Dictionary<string, object>
                ?? throw new InvalidDataException("State file must hold a JSON object: " + stateFilePath);
            // A newer candidate in the file counts as found by an earlier automatic check.
            updatePhase = NewerCandidate() != null ? "available" : "idle";
            AnnounceCandidate(NewerCandidate());
        }

        /// <summary>
        /// Loads the state file and starts serving the pipe; the pipe accepts connections when this
        /// returns. The file is written back on every change.
        /// </summary>
        public static SettingsCenterServer Start(string pipeName, string stateFilePath)
        {
            var server = new SettingsCenterServer(pipeName, stateFilePath);
            var first = server.Listen();
            Task.Run(() => server.AcceptLoopAsync(first));
            return server;
        }

        /// <summary>Stops accepting connections and frees the pipe name.</summary>
        public void Dispose()
        {
            lock (sync)
            {
                stopped = true;
            }
            // Closing a listening pipe does not wake a wait blocked in accept under Mono, so a
            // last connection ends it; the loop then sees stopped and listens no more.
            try
            {
                using (var wake = new NamedPipeClientStream(".", pipeName))
                {
                    wake.Connect(1000);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is TimeoutException)
            {
            }
            lock (sync)
            {
                waiting?.Dispose();
                waiting = null;
            }
        }

        private NamedPipeServerStream Listen()
        {
            lock (sync)
            {
                if (stopped)
                {
                    return null;
                }
                waiting = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                return waiting;
            }
        }

        /// <summary>
        /// Keeps one instance waiting; each connected instance is served on its own task while the
        /// next one waits.
        /// </summary>
        private async Task AcceptLoopAsync(NamedPipeServerStream pipe)
        {
            while (pipe != null)
            {
                var connected = false;
                try
                {
                    await pipe.WaitForConnectionAsync().ConfigureAwait(false);
                    connected = true;
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is OperationCanceledException)
                {
                    pipe.Dispose();
                }
                var next = Listen();
                if (connected)
                {
                    var served = pipe;
                    _ = Task.Run(() => ServeAsync(served));
                }
                pipe = next;
            }
        }

        private async Task ServeAsync(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                try
                {
                    var header = await ReadExactAsync(pipe, 4).ConfigureAwait(false);
                    if (header.Length < 4)
                    {
                        return;
                    }
                    var length = header[0] | (header[1] << 8) | (header[2] << 16) | (header[3] << 24);
                    if (length <= 0 || length > MaxFrameBytes)
                    {
                        return;
                    }
                    var body = await ReadExactAsync(pipe, length).ConfigureAwait(false);
                    if (body.Length < length)
                    {
                        return;
                    }
                    var reply = Utf8NoBom.GetBytes(Handle(Utf8NoBom.GetString(body)));
                    var frame = new byte[4 + reply.Length];
                    frame[0] = (byte)(reply.Length & 0xFF);
                    frame[1] = (byte)((reply.Length >> 8) & 0xFF);
                    frame[2] = (byte)((reply.Length >> 16) & 0xFF);
                    frame[3] = (byte)((reply.Length >> 24) & 0xFF);
                    Buffer.BlockCopy(reply, 0, frame, 4, reply.Length);
                    await pipe.WriteAsync(frame, 0, frame.Length).ConfigureAwait(false);
                    await pipe.FlushAsync().ConfigureAwait(false);
                    // The reply stays readable until the client closes its end after reading it.
                    await Task.WhenAny(pipe.ReadAsync(new byte[1], 0, 1), Task.Delay(5000)).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    // The client went away; nothing to answer.
                }
            }
        }

        /// <summary>Reads up to count bytes; a shorter array means the client closed early.</summary>
        private static async Task<byte[]> ReadExactAsync(Stream stream, int count)
        {
            var buffer = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                var read = await stream.ReadAsync(buffer, offset, count - offset).ConfigureAwait(false);
                if (read <= 0)
                {
                    return buffer.Take(offset).ToArray();
                }
                offset += read;
            }
            return buffer;
        }

        private string Handle(string requestJson)
        {
            Dictionary<string, object> response;
            string method = string.Empty;
            lock (sync)
            {
                try
                {
                    Dictionary<string, object> request;
                    try
                    {
                        request = Normalize(json.DeserializeObject(requestJson)) as Dictionary<string, object>;
                    }
                    catch (ArgumentException ex)
                    {
                        throw new RpcError("invalid_request", "request is not valid JSON: " + ex.Message);
                    }
                    if (request == null)
                    {
                        throw new RpcError("invalid_request", "request is not an object");
                    }
                    method = Text(request, "method");
                    var payload = request.TryGetValue("payload", out var raw) && raw is Dictionary<string, object> given
                        ? given
                        : new Dictionary<string, object>(StringComparer.Ordinal);
                    response = new Dictionary<string, object> { { "ok", true }, { "payload", Dispatch(method, payload) } };
                }
                catch (RpcError error)
                {
                    response = new Dictionary<string, object>
                    {
                        { "ok", false },
                        { "error", new Dictionary<string, object> { { "code", error.Code }, { "message", error.Message } } },
                    };
                }
                catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException)
                {
                    response = new Dictionary<string, object>
                    {
                        { "ok", false },
                        { "error", new Dictionary<string, object> { { "code", "invalid_request" }, { "message", method + ": " + ex.Message } } },
                    };
                }
                return json.Serialize(response);
            }
        }

        private object Dispatch(string method, Dictionary<string, object> payload)
        {
            switch (method)
            {
                case "settings.get": return SettingsPayload();
                case "settings.update": return UpdateSettings(payload);
                case "settings.getMicrophoneList":
                    return new Dictionary<string, object>
                    {
                        { "selectedMicrophoneId", Text(Section(Settings, "voice"), "selectedMicrophoneId") },
                        { "devices", List(state, "microphones") },
                    };
                case "settings.startMicMeter": return StartMicMeter(Text(payload, "deviceId"));
                case "settings.getMicLevel": return MicLevel();
                case "settings.stopMicMeter":
                    meters.Clear();
                    meterDevice = null;
                    return Ack();
                case "settings.getRuntimeStatus":
                    return new Dictionary<string, object> { { "systemChEnHotkeyIsCtrlSpace", HotkeyIsCtrlSpace() } };
                case "settings.validateShortcut": return ValidateShortcut(payload);
                case "settings.startShortcutRecording":
                    var cookie = Text(payload, "cookie");
                    var started = cookie.Length > 0 && (recordingCookie == null || recordingCookie == cookie);
                    if (started)
                    {
                        recordingCookie = cookie;
                    }
                    return new Dictionary<string, object> { { "ok", started } };
                case "settings.stopShortcutRecording":
                    if (recordingCookie == Text(payload, "cookie"))
                    {
                        recordingCookie = null;
                    }
                    return Ack();
                case "settings.setVoiceTryoutActive":
                    Console.WriteLine("voice tryout active=" + Flag(payload, "active", false));
                    return Ack();
                case "settings.completeOnboarding":
                    state["onboardingCompleted"] = true;
                    Save();
                    return Ack();
                case "update.check": return UpdateCheck();
                case "update.status": return UpdateStatus();
                case "update.install": return UpdateInstall();
                case "update.commit": return UpdateCommit();
                case "update.cancel": return UpdateCancel();
                case "update.acknowledgeAvailable":
                    candidateUnread = false;
                    return Ack();
                case "update.acknowledgeInstalled":
                    changeLogUnread = false;
                    return Ack();
                case "update.reportEntryClick":
                case "crosscopy.reportGuideClick":
                    Console.WriteLine(method + " " + json.Serialize(payload));
                    return Ack();
                case "clipboard.getState": return ClipboardState();
                case "clipboard.fetchPage": return ClipboardPage(payload);
                case "clipboard.delete": return ClipboardDelete(payload);
                case "clipboard.clear":
                    CheckEpoch(payload, ClipboardEpoch(), false);
                    List(state, "clipboardHistory").Clear();
                    clipboardRevision++;
                    Save();
                    return Done();
                case "clipboard.addToPhrases":
                    return AddToPhrases(List(payload, "items").Select(item => Text((Dictionary<string, object>)item, "content")));
                case "clipboard.addAllToPhrases":
                    CheckEpoch(payload, ClipboardEpoch(), true);
                    return AddToPhrases(List(state, "clipboardHistory").Cast<string>().ToList());
                case "commonPhrase.fetchPage": return PhrasePage(payload);
                case "commonPhrase.add": return AddPhrase(payload);
                case "commonPhrase.update": return UpdatePhrase(payload);
                case "commonPhrase.delete": return DeletePhrases(payload);
                case "commonPhrase.clear":
                    CheckEpoch(payload, PhraseEpoch(), true);
                    List(state, "commonPhrases").Clear();
                    PhrasesChanged();
                    return Done();
                case "commonPhrase.previewInputCode":
                    var content = Text(payload, "content");
                    if (content.Trim().Length == 0)
                    {
                        throw new RpcError("blank", "content is blank");
                    }
                    return new Dictionary<string, object> { { "inputCode", InputCodeOf(content) } };
                case "commonPhrase.sync": return PhraseSync(payload);
                case "superTransfer.getState": return SuperTransferState();
                case "superTransfer.refreshDevices": return StartOperation(payload, null, false);
                case "superTransfer.setDeviceEnabled":
                    return StartOperation(payload, Text(payload, "deviceId"), Flag(payload, "enabled", false));
                default:
                    throw new RpcError("unknown_method", "unknown method: " + method);
            }
        }

        private Dictionary<string, object> Settings => Section(state, "settings");

        /// <summary>
        /// The snapshot carries the settings sections; the hotkey flag rides beside it, and the
        /// client folds it into the snapshot.
        /// </summary>
        private Dictionary<string, object> SettingsPayload()
        {
            return new Dictionary<string, object>
            {
                { "snapshot", Settings },
                { "systemChEnHotkeyIsCtrlSpace", HotkeyIsCtrlSpace() },
            };
        }

        private bool HotkeyIsCtrlSpace()
        {
            return Flag(Section(state, "runtime"), "systemChEnHotkeyIsCtrlSpace", false);
        }

        /// <summary>
        /// Checks the whole patch before changing anything, so a refused patch leaves the settings
        /// as they were; then merges it in depth and saves.
        /// </summary>
        private Dictionary<string, object> UpdateSettings(Dictionary<string, object> payload)
        {
            if (!(payload.TryGetValue("patch", out var raw) && raw is Dictionary<string, object> patch))
            {
                throw new RpcError("invalid_request", "patch object is required");
            }
            foreach (var section in patch)
            {
                if (!(Settings.TryGetValue(section.Key, out var current) && current is Dictionary<string, object>))
                {
                    throw new RpcError("invalid", "unknown settings section: " + section.Key);
                }
            }
            CheckPatch(Settings, patch, string.Empty);
            Merge(Settings, patch);
            Save();
            return SettingsPayload();
        }

        private static void CheckPatch(Dictionary<string, object> target, Dictionary<string, object> patch, string path)
        {
            foreach (var pair in patch)
            {
                var key = path + pair.Key;
                target.TryGetValue(pair.Key, out var current);
                if (current is Dictionary<string, object> currentSection && pair.Value is Dictionary<string, object> patchSection)
                {
                    CheckPatch(currentSection, patchSection, key + ".");
                    continue;
                }
                if (current != null && Kind(current) != Kind(pair.Value))
                {
                    throw new RpcError("invalid", key + " must be a " + Kind(current));
                }
                if (AllowedValues.TryGetValue(key, out var allowed)
                    && !allowed.Contains(Convert.ToString(pair.Value, CultureInfo.InvariantCulture)))
                {
                    throw new RpcError("invalid", key + " does not accept " + pair.Value);
                }
            }
        }

        private static string Kind(object value)
        {
            switch (value)
            {
                case null: return "null";
                case bool _: return "boolean";
                case string _: return "string";
                case Dictionary<string, object> _: return "object";
                case IList _: return "list";
                default: return "number";
            }
        }

        private static void Merge(Dictionary<string, object> target, Dictionary<string, object> patch)
        {
            foreach (var pair in patch)
            {
                if (target.TryGetValue(pair.Key, out var current)
                    && current is Dictionary<string, object> currentSection
                    && pair.Value is Dictionary<string, object> patchSection)
                {
                    Merge(currentSection, patchSection);
                }
                else
                {
                    target[pair.Key] = pair.Value;
                }
            }
        }

        /// <summary>
        /// An empty device id meters the selected microphone, else the default one. Each device
        /// keeps the time its meter started, which sets the phase of its level.
        /// </summary>
        private Dictionary<string, object> StartMicMeter(string deviceId)
        {
            var devices = List(state, "microphones").Cast<Dictionary<string, object>>().ToList();
            if (deviceId.Length == 0)
            {
                deviceId = Text(Section(Settings, "voice"), "selectedMicrophoneId");
            }
            var device = devices.FirstOrDefault(d => Text(d, "id") == deviceId)
                ?? devices.FirstOrDefault(d => Flag(d, "isDefault", false));
            if (device == null)
            {
                throw new RpcError("device_not_found", "no such microphone: " + deviceId);
            }
            meterDevice = Text(device, "id");
            meters[meterDevice] = DateTime.UtcNow;
            return Ack();
        }

        /// <summary>A level that swings between 0.05 and 0.75 while the meter runs.</summary>
        private Dictionary<string, object> MicLevel()
        {
            var active = meterDevice != null && meters.ContainsKey(meterDevice);
            var amplitude = 0.0;
            if (active)
            {
                var seconds = (DateTime.UtcNow - meters[meterDevice]).TotalSeconds;
                amplitude = 0.4 + 0.35 * Math.Sin(seconds * 2 * Math.PI * 1.5 + meterDevice.Length);
            }
            return new Dictionary<string, object> { { "active", active }, { "amplitude", amplitude } };
        }

        /// <summary>
        /// Refuses a shortcut that one of the voice bindings other than the one named by purpose
        /// already holds. Modifier names are LCtrl, RAlt and so on (generic Ctrl, Alt, Shift and
        /// Win also work); purpose is the binding field the shortcut is meant for, e.g.
        /// voiceLongPressShortcut.
        /// </summary>
        private Dictionary<string, object> ValidateShortcut(Dictionary<string, object> payload)
        {
            var keyCode = (int)Number(payload, "keyCode");
            var flags = 0;
            foreach (var name in List(payload, "modifiers").Select(m => Convert.ToString(m, CultureInfo.InvariantCulture).ToLowerInvariant()))
            {
                var side = name.StartsWith("l", StringComparison.Ordinal) ? 1 : name.StartsWith("r", StringComparison.Ordinal) ? 2 : 0;
                var index = Array.IndexOf(new[] { "alt", "ctrl", "shift", "win" }, side == 0 ? name : name.Substring(1));
                if (index < 0)
                {
                    throw new RpcError("invalid_request", "unknown modifier: " + name);
                }
                // Generic MOD_ALT/CONTROL/SHIFT/WIN bits are 1, 2, 4, 8; the side bits sit at
                // 0x100 (LCtrl) … 0x8000 (RWin), two per modifier.
                var sideShift = new[] { 10, 8, 12, 14 }[index];
                flags |= (1 << index) | (side << sideShift);
            }
            var voice = Section(Settings, "voice");
            foreach (var field in ShortcutFields.Where(f => f != Text(payload, "purpose")))
            {
                if (voice.TryGetValue(field, out var raw) && raw is Dictionary<string, object> binding
                    && (flags != 0 || keyCode != 0)
                    && SameShortcut(flags, keyCode, (int)Number(binding, "modifierFlags"), (int)Number(binding, "keyCode")))
                {
                    return new Dictionary<string, object>
                    {
                        { "ok", false },
                        { "reason", "conflict_internal" },
                        { "message", "已被其他操作占用，请尝试其他快捷键" },
                    };
                }
            }
            return new Dictionary<string, object> { { "ok", true }, { "reason", string.Empty }, { "message", string.Empty } };
        }

        /// <summary>
        /// Same key and generic modifiers; a side named on both shortcuts must match, while a
        /// generic modifier matches either side.
        /// </summary>
        private static bool SameShortcut(int flagsA, int keyA, int flagsB, int keyB)
        {
            if (keyA != keyB || (flagsA & 0xF) != (flagsB & 0xF))
            {
                return false;
            }
            for (var shift = 8; shift <= 14; shift += 2)
            {
                int sideA = (flagsA >> shift) & 3, sideB = (flagsB >> shift) & 3;
                if (sideA != 0 && sideB != 0 && (sideA & sideB) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        private Dictionary<string, object> UpdateService => Section(state, "updateService");

        private Dictionary<string, object> NewerCandidate()
        {
            return UpdateService.TryGetValue("candidate", out var raw) && raw is Dictionary<string, object> candidate
                && Number(candidate, "version_code") > Number(UpdateService, "currentVersionCode")
                ? candidate
                : null;
        }

        /// <summary>Only a candidate not announced before is marked unread.</summary>
        private void AnnounceCandidate(Dictionary<string, object> candidate)
        {
            if (candidate != null && Number(candidate, "version_code") != announcedVersion)
            {
                announcedVersion = Number(candidate, "version_code");
                candidateUnread = true;
            }
        }

        private Dictionary<string, object> UpdateCheck()
        {
            if (updatePhase == "checking" || updatePhase == "downloading" || updatePhase == "ready_to_install" || updatePhase == "installing")
            {
                return RequestStatus("busy");
            }
            updatePhase = "checking";
            updateTrigger = "manual";
            return RequestStatus("accepted");
        }

        private Dictionary<string, object> UpdateInstall()
        {
            if (updatePhase == "checking" || updatePhase == "downloading" || updatePhase == "installing")
            {
                return RequestStatus("busy");
            }
            if (NewerCandidate() == null || updatePhase == "ready_to_install")
            {
                return RequestStatus("invalid_state");
            }
            updatePhase = "downloading";
            updateTrigger = "manual";
            updateProgress = 0;
            return RequestStatus("accepted");
        }

        private Dictionary<string, object> UpdateCommit()
        {
            if (updatePhase != "ready_to_install")
            {
                return RequestStatus("invalid_state");
            }
            updatePhase = "installing";
            installWaiting = true;
            return RequestStatus("accepted");
        }

        private Dictionary<string, object> UpdateCancel()
        {
            if (updatePhase != "checking" && updatePhase != "downloading" && updatePhase != "ready_to_install" && updatePhase != "installing")
            {
                return RequestStatus("invalid_state");
            }
            updatePhase = NewerCandidate() != null ? "available" : "idle";
            updateProgress = 0;
            installWaiting = false;
            return RequestStatus("accepted");
        }

        private static Dictionary<string, object> RequestStatus(string status)
        {
            return new Dictionary<string, object> { { "status", status } };
        }

        /// <summary>
        /// Each status read reports the phase, then moves the update one step for the next read: a
        /// check ends, a download gains a quarter, an install completes and the candidate becomes
        /// the current version.
        /// </summary>
        private Dictionary<string, object> UpdateStatus()
        {
            var result = new Dictionary<string, object>
            {
                { "phase", updatePhase },
                { "trigger", updateTrigger },
                { "current_version_name", Text(UpdateService, "currentVersionName") },
                { "current_version_code", Number(UpdateService, "currentVersionCode") },
                { "progress_percent", updateProgress },
                { "error_reason", string.Empty },
                { "completed_utc", completedUtc },
                { "candidate_unread", candidateUnread },
                { "change_log_unread", changeLogUnread },
                { "automatic_update_enabled", Flag(Section(Settings, "update"), "automaticUpdateEnabled", true) },
                { "install_mode", UpdateService.TryGetValue("installMode", out var mode) ? mode : "task_package" },
                { "install_confirmation_required", false },
                { "install_waiting", installWaiting },
            };
            if (UpdateService.TryGetValue("candidate", out var known) && known is Dictionary<string, object>)
            {
                result["candidate"] = known;
            }
            var candidate = NewerCandidate();
            if (updatePhase == "checking")
            {
                updatePhase = candidate != null ? "available" : "idle";
                AnnounceCandidate(candidate);
            }
            else if (updatePhase == "downloading" && (updateProgress += 25) >= 100)
            {
                updateProgress = 100;
                updatePhase = "ready_to_install";
            }
            else if (updatePhase == "installing" && candidate != null)
            {
                UpdateService["currentVersionName"] = Text(candidate, "version_name");
                UpdateService["currentVersionCode"] = Number(candidate, "version_code");
                updatePhase = "installed";
                installWaiting = false;
                changeLogUnread = true;
                completedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                Save();
            }
            return new Dictionary<string, object> { { "state", result } };
        }

        private string ClipboardEpoch() => epochPrefix + "-c" + clipboardRevision;

        private string PhraseEpoch() => epochPrefix + "-p" + phraseRevision;

        /// <summary>A stale epoch is refused with unavailable, the code the view models use for it.</summary>
        private static void CheckEpoch(Dictionary<string, object> payload, string current, bool required)
        {
            if ((required || payload.ContainsKey("dictionaryEpoch")) && Text(payload, "dictionaryEpoch") != current)
            {
                throw new RpcError("unavailable", "dictionary epoch changed");
            }
        }

        private Dictionary<string, object> ClipboardState()
        {
            var history = List(state, "clipboardHistory");
            return new Dictionary<string, object>
            {
                { "loaded", true },
                { "enabled", Flag(Section(Settings, "clipboard"), "historyEnabled", true) },
                { "totalCount", history.Count },
                { "head", history.Count > 0 ? history[0] : string.Empty },
                { "dictionaryEpoch", ClipboardEpoch() },
            };
        }

        private Dictionary<string, object> ClipboardPage(Dictionary<string, object> payload)
        {
            var history = List(state, "clipboardHistory");
            return new Dictionary<string, object>
            {
                { "items", Page(history, payload).Select(content => new Dictionary<string, object> { { "content", content } }).ToList() },
                { "totalCount", history.Count },
                { "loaded", true },
                { "dictionaryEpoch", ClipboardEpoch() },
            };
        }

        private Dictionary<string, object> ClipboardDelete(Dictionary<string, object> payload)
        {
            var contents = new HashSet<string>(
                List(payload, "items").Select(item => Text((Dictionary<string, object>)item, "content")),
                StringComparer.Ordinal);
            if (List(state, "clipboardHistory").RemoveAll(content => contents.Contains((string)content)) > 0)
            {
                clipboardRevision++;
                Save();
            }
            return Done();
        }

        /// <summary>
        /// Adds the contents on top of the phrase list with computed input codes. Blank, too long
        /// and already present contents are skipped; a batch that would pass the capacity is
        /// refused whole.
        /// </summary>
        private Dictionary<string, object> AddToPhrases(IEnumerable<string> contents)
        {
            var phrases = List(state, "commonPhrases");
            var present = new HashSet<string>(phrases.Select(p => Text((Dictionary<string, object>)p, "content")), StringComparer.Ordinal);
            var added = new List<object>();
            var skipped = 0;
            foreach (var content in contents)
            {
                if (content.Trim().Length == 0 || content.Length > PhraseMaxLength || !present.Add(content))
                {
                    skipped++;
                    continue;
                }
                added.Add(Phrase(content, InputCodeOf(content)));
            }
            if (phrases.Count + added.Count > PhraseCapacity)
            {
                throw new RpcError("capacity", "common phrase list is full");
            }
            if (added.Count > 0)
            {
                phrases.InsertRange(0, added);
                PhrasesChanged();
            }
            var result = Done();
            result["addedCount"] = added.Count;
            result["skippedCount"] = skipped;
            return result;
        }

        private Dictionary<string, object> PhrasePage(Dictionary<string, object> payload)
        {
            var phrases = List(state, "commonPhrases");
            return new Dictionary<string, object>
            {
                {
                    "items",
                    Page(phrases, payload).Cast<Dictionary<string, object>>().Select(p => new Dictionary<string, object>
                    {
                        { "content", Text(p, "content") },
                        { "input", Text(p, "inputCode") },
                    }).ToList()
                },
                { "totalCount", phrases.Count },
                { "dictionaryEpoch", PhraseEpoch() },
            };
        }

        private Dictionary<string, object> AddPhrase(Dictionary<string, object> payload)
        {
            var content = Text(payload, "content");
            var inputCode = CheckPhrase(content, Text(payload, "inputCode"), -1);
            List(state, "commonPhrases").Insert(0, Phrase(content, inputCode));
            PhrasesChanged();
            return Done();
        }

        private Dictionary<string, object> UpdatePhrase(Dictionary<string, object> payload)
        {
            var phrases = List(state, "commonPhrases");
            var index = phrases.FindIndex(p => SamePhrase(p, Text(payload, "oldContent"), Text(payload, "oldInputCode")));
            if (index < 0)
            {
                throw new RpcError("not_found", "no such common phrase");
            }
            var content = Text(payload, "content");
            phrases[index] = Phrase(content, CheckPhrase(content, Text(payload, "inputCode"), index));
            PhrasesChanged();
            return Done();
        }

        private Dictionary<string, object> DeletePhrases(Dictionary<string, object> payload)
        {
            var items = List(payload, "items").Cast<Dictionary<string, object>>().ToList();
            if (List(state, "commonPhrases").RemoveAll(p => items.Any(item => SamePhrase(p, Text(item, "content"), Text(item, "inputCode")))) > 0)
            {
                PhrasesChanged();
            }
            return Done();
        }

        /// <summary>
        /// Applies the phrase rules (blank, tooLong, badInputCode, duplicate, capacity) and returns
        /// the input code to store: the given one, or one computed from the content.
        /// </summary>
        private string CheckPhrase(string content, string inputCode, int replacing)
        {
            var phrases = List(state, "commonPhrases");
            if (content.Trim().Length == 0)
            {
                throw new RpcError("blank", "content is blank");
            }
            if (content.Length > PhraseMaxLength)
            {
                throw new RpcError("tooLong", "content is longer than " + PhraseMaxLength);
            }
            if (inputCode.Length > InputCodeMaxLength || inputCode.Any(c => !(c >= 'a' && c <= 'z') && !(c >= 'A' && c <= 'Z')))
            {
                throw new RpcError("badInputCode", "input code takes up to " + InputCodeMaxLength + " ASCII letters");
            }
            for (var i = 0; i < phrases.Count; i++)
            {
                if (i != replacing && Text((Dictionary<string, object>)phrases[i], "content") == content)
                {
                    throw new RpcError("duplicate", "common phrase already exists");
                }
            }
            if (replacing < 0 && phrases.Count >= PhraseCapacity)
            {
                throw new RpcError("capacity", "common phrase list is full");
            }
            return inputCode.Length > 0 ? inputCode : InputCodeOf(content);
        }

        /// <summary>
        /// The first character of each run of ASCII letters, lower-cased, at most sixteen:
        /// "Best regards 2024" gives "br". Content without such runs gives an empty code.
        /// </summary>
        private static string InputCodeOf(string content)
        {
            var code = new StringBuilder();
            var inWord = false;
            foreach (var c in content)
            {
                var wordChar = c < 128 && char.IsLetter(c);
                if (wordChar && !inWord && code.Length < InputCodeMaxLength)
                {
                    code.Append(char.ToLowerInvariant(c));
                }
                inWord = wordChar;
            }
            return code.ToString();
        }

        private static Dictionary<string, object> Phrase(string content, string inputCode)
        {
            return new Dictionary<string, object> { { "content", content }, { "inputCode", inputCode } };
        }

        private static bool SamePhrase(object phrase, string content, string inputCode)
        {
            var entry = (Dictionary<string, object>)phrase;
            return Text(entry, "content") == content && Text(entry, "inputCode") == inputCode;
        }

        private void PhrasesChanged()
        {
            phraseRevision++;
            Save();
        }

        /// <summary>
        /// Sync hints are only logged, since no cloud exists; validate_snapshot compares the
        /// epoch with the current phrase list.
        /// </summary>
        private Dictionary<string, object> PhraseSync(Dictionary<string, object> payload)
        {
            var action = Text(payload, "action");
            switch (action)
            {
                case "validate_snapshot":
                    return new Dictionary<string, object> { { "current", Text(payload, "dictionaryEpoch") == PhraseEpoch() } };
                case "visibility":
                case "refresh":
                case "close":
                    Console.WriteLine("common phrase sync " + action + (action == "visibility" ? " visible=" + Flag(payload, "visible", false) : string.Empty));
                    return Done();
                default:
                    throw new RpcError("invalid_request", "unknown sync action: " + action);
            }
        }

        private Dictionary<string, object> SuperTransfer => Section(state, "superTransfer");

        /// <summary>
        /// A pending operation is reported once as pending and completes on the next read; the
        /// state then shows it as succeeded or failed.
        /// </summary>
        private Dictionary<string, object> SuperTransferState()
        {
            if (operationStatus == "pending")
            {
                if (operationReported)
                {
                    CompleteOperation();
                }
                operationReported = true;
            }
            var loggedIn = Flag(SuperTransfer, "loggedIn", false);
            var result = new Dictionary<string, object>
            {
                { "loggedIn", loggedIn },
                { "sessionId", loggedIn ? Text(SuperTransfer, "sessionId") : string.Empty },
                { "available", Flag(SuperTransfer, "available", true) },
                { "refreshing", operationStatus == "pending" && operationDevice == null },
                { "operationId", operationId },
                { "operationStatus", operationStatus },
                { "errorCode", operationError },
                { "devices", loggedIn ? List(SuperTransfer, "devices") : new List<object>() },
            };
            // A dictionary cleanup of the account store, as the state file records it.
            if (SuperTransfer.ContainsKey("cleanupId"))
            {
                result["cleanupId"] = Text(SuperTransfer, "cleanupId");
                result["cleanupIsolated"] = Flag(SuperTransfer, "cleanupIsolated", false);
            }
            return result;
        }

        /// <summary>
        /// Starts a device refresh (deviceId null) or a device switch for the logged-in session; a
        /// still pending operation completes first.
        /// </summary>
        private Dictionary<string, object> StartOperation(Dictionary<string, object> payload, string deviceId, bool enabled)
        {
            if (!Flag(SuperTransfer, "loggedIn", false))
            {
                throw new RpcError("not_logged_in", "super transfer needs a logged-in account");
            }
            if (Text(payload, "sessionId") != Text(SuperTransfer, "sessionId"))
            {
                throw new RpcError("session_changed", "session is no longer current");
            }
            if (operationStatus == "pending")
            {
                CompleteOperation();
            }
            operationId = Guid.NewGuid().ToString("N");
            operationStatus = "pending";
            operationError = string.Empty;
            operationDevice = deviceId;
            operationEnabled = enabled;
            operationReported = false;
            return new Dictionary<string, object> { { "operationId", operationId } };
        }

        private void CompleteOperation()
        {
            operationStatus = "succeeded";
            if (operationDevice == null)
            {
                return;
            }
            var device = List(SuperTransfer, "devices").Cast<Dictionary<string, object>>()
                .FirstOrDefault(d => Text(d, "deviceId") == operationDevice);
            if (device == null || (operationEnabled && !Flag(device, "supported", false)))
            {
                operationStatus = "failed";
                operationError = device == null ? "device_not_found" : "device_unsupported";
                return;
            }
            device["enabled"] = operationEnabled;
            Save();
        }

        private static IEnumerable<object> Page(List<object> source, Dictionary<string, object> payload)
        {
            return source.Skip((int)Number(payload, "offset")).Take((int)Number(payload, "size"));
        }

        private static Dictionary<string, object> Ack() => new Dictionary<string, object>();

        private static Dictionary<string, object> Done() => new Dictionary<string, object> { { "ok", true } };

        private void Save()
        {
            File.WriteAllText(stateFilePath, json.Serialize(state), Utf8NoBom);
        }

        /// <summary>Turns the serializer's arrays into lists, so the state can change in place.</summary>
        private static object Normalize(object value)
        {
            if (value is Dictionary<string, object> dict)
            {
                foreach (var key in dict.Keys.ToList())
                {
                    dict[key] = Normalize(dict[key]);
                }
                return dict;
            }
            if (value is IList list)
            {
                return list.Cast<object>().Select(Normalize).ToList();
            }
            return value;
        }

        private static Dictionary<string, object> Section(Dictionary<string, object> parent, string name)
        {
            if (!(parent.TryGetValue(name, out var raw) && raw is Dictionary<string, object> section))
            {
                parent[name] = section = new Dictionary<string, object>(StringComparer.Ordinal);
            }
            return section;
        }

        private static List<object> List(Dictionary<string, object> parent, string name)
        {
            if (!(parent.TryGetValue(name, out var raw) && raw is List<object> list))
            {
                parent[name] = list = new List<object>();
            }
            return list;
        }

        private static string Text(Dictionary<string, object> source, string key)
        {
            return source.TryGetValue(key, out var raw) && raw is string text ? text : string.Empty;
        }

        private static bool Flag(Dictionary<string, object> source, string key, bool fallback)
        {
            return source.TryGetValue(key, out var raw) && raw is bool flag ? flag : fallback;
        }

        private static long Number(Dictionary<string, object> source, string key)
        {
            return source.TryGetValue(key, out var raw) && raw != null ? Convert.ToInt64(raw, CultureInfo.InvariantCulture) : 0;
        }

        private sealed class RpcError : Exception
        {
            public RpcError(string code, string message)
                : base(message)
            {
                Code = code;
            }

            public string Code { get; }
        }
    }
}
