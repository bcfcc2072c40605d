/*
 * Defines the exception and result types exchanged with the settings center, plus two static
 * helpers that interpret service values. The result classes start their strings as empty and their
 * lists as new instances, so a default-constructed result can be read without null checks.
 * UpdateInstallModePolicy maps the raw install_mode value to the enum, and SettingsErrorMapper
 * turns an exception's Code into page text.
 */
using System;
using System.Collections.Generic;

namespace MellaRix.Settings.ViewModels.Ipc
{
    /// <summary>
    /// A failed settings-center call; Code is the service or transport error code and is never
    /// null.
    /// </summary>
    public sealed class SettingsRpcException : Exception
    {
        public SettingsRpcException(string code, string message)
            : this(code, message, null)
        {
        }

        public SettingsRpcException(string code, string message, Exception innerException)
            : base(message, innerException)
        {
            // A null code is stored as an empty string, which matches no case in
            // SettingsErrorMapper and so yields the caller's fallback text.
            Code = code ?? string.Empty;
        }

        public string Code { get; }
    }

    public sealed class MicrophoneInfo
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
    }

    public sealed class MicrophoneListResult
    {
        /// <summary>
        /// Get-only and created here, so the list is never null and callers fill it rather than
        /// replace it.
        /// </summary>
        public List<MicrophoneInfo> Devices { get; } = new List<MicrophoneInfo>();
        public string SelectedMicrophoneId { get; set; } = string.Empty;
    }

    /// <summary>
    /// The update service's state as the update page reads it; the page edits it in place after
    /// accepted requests.
    /// </summary>
    public sealed class UpdateStatusSnapshot
    {
        public UpdateUiPhase Phase { get; set; }
        public string Trigger { get; set; } = string.Empty;
        public int ProgressPercent { get; set; }
        public string ErrorReason { get; set; } = string.Empty;
        public long TargetVersionCode { get; set; }
        public long CurrentVersionCode { get; set; }
        public string TargetVersionName { get; set; } = string.Empty;
        public string CurrentVersionName { get; set; } = string.Empty;
        public string ChangeLog { get; set; } = string.Empty;
        public bool ChangeLogUnread { get; set; }
        public bool CandidateUnread { get; set; }
        public UpdateInstallMode InstallMode { get; set; }
        public bool InstallWaiting { get; set; }
        public bool InstallConfirmationRequired { get; set; }
        public bool FallbackManualInstallAllowed { get; set; }
        public bool FallbackInstallerReady { get; set; }
        /// <summary>
        /// Unlike the other flags this defaults to true, so a snapshot whose field is never set
        /// reports automatic updates as enabled.
        /// </summary>
        public bool AutomaticUpdateEnabled { get; set; } = true;
        public long CompletedUtc { get; set; }
    }

    public sealed class RuntimeStatusResult
    {
        public bool SystemChEnHotkeyIsCtrlSpace { get; set; }
    }

    public sealed class MicLevelResult
    {
        public bool Active { get; set; }
        public double Amplitude { get; set; }
    }

    public sealed class ShortcutValidationResult
    {
        public ShortcutValidationResult(bool ok, string reason, string message)
        {
            Ok = ok;
            Reason = reason ?? string.Empty;
            Message = message ?? string.Empty;
        }

        public bool Ok { get; }
        public string Reason { get; }
        public string Message { get; }

        public static ShortcutValidationResult Pass()
        {
            return new ShortcutValidationResult(true, string.Empty, string.Empty);
        }
    }

    public static class UpdateInstallModePolicy
    {
        /// <summary>
        /// Reads install_mode as its snake-case name or its numeric value; a missing or
        /// unrecognised value means the service offers no install (Unknown).
        /// </summary>
        public static UpdateInstallMode ParseServiceValue(bool present, object raw)
        {
            // When present is false, raw is not inspected at all.
            if (!present)
            {
                return UpdateInstallMode.Unknown;
            }
            // Constant patterns on an object match the boxed type exactly: a boxed long 1 or int 1
            // gives InstallerExe, but a boxed double 1.0 or the string "1" falls through to
            // Unknown.
            switch (raw)
            {
                case "installer_exe":
                case 1L:
                case 1:
                    return UpdateInstallMode.InstallerExe;
                case "task_package":
                case 2L:
                case 2:
                    return UpdateInstallMode.TaskPackage;
                default:
                    return UpdateInstallMode.Unknown;
            }
        }
    }

    /// <summary>
    /// Turns a failed settings call into the text a page shows.
    /// </summary>
    public static class SettingsErrorMapper
    {
        public static string ToUserMessage(Exception error, string fallback)
        {
            // A null error or any exception that is not a SettingsRpcException gives a null code
            // and returns the fallback; codes match case-sensitively, so "Timeout" also returns
            // the fallback.
            switch ((error as SettingsRpcException)?.Code)
            {
                case "unavailable":
                case "service_unavailable":
                case "access_denied":
                case "timeout":
                case "operation_timeout":
                    // Availability, permission and timeout codes all share the same retry message.
                    return "服务不可用，请重试";
                case "invalid":
                    return "内容不符合规则";
                default:
                    return fallback;
            }
        }
    }
}
