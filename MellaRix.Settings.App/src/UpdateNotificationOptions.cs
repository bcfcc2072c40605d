/*
 * Builds the content of an update notification from command-line arguments and a JSON state file.
 * TryLoad needs a --notification-state path and a positive --notification-version-code, checks the
 * file size, parses it with MiniJson, and requires schema 1 and a candidate whose version_code
 * equals the argument before reading candidate.push_message. Any failed check gives false with a
 * short error code, and listed I/O, format and argument exceptions become an error code as well. A
 * successful result also records whether automatic updates are enabled in the settings config
 * file, which counts as true unless it says otherwise.
 */
using MellaRix.Settings.App.Ipc;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.Shell;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace MellaRix.Settings.App
{
    internal sealed class UpdateNotificationOptions
    {
        internal string Title { get; private set; }
        internal string Subtitle { get; private set; }
        internal string Body { get; private set; }
        internal string JumpTitle { get; private set; }
        internal string JumpUrl { get; private set; }
        internal long TargetVersionCode { get; private set; }
        internal bool AutomaticUpdateEnabled { get; private set; }
        /// <summary>
        /// Infinite unless set elsewhere; TryLoad does not assign it.
        /// </summary>
        internal TimeSpan DisplayDuration { get; private set; } = Timeout.InfiniteTimeSpan;

        /// <summary>
        /// For a manual trigger the label is fixed, so the button always shows; otherwise it
        /// depends on jump_title.
        /// </summary>
        internal bool ShowPrimaryButton { get { return !string.IsNullOrWhiteSpace(JumpTitle); } }
        internal SettingsTab PrimaryTarget { get { return SettingsNavigation.ResolvePushTarget(JumpUrl); } }

        internal static bool TryLoad(string[] args, out UpdateNotificationOptions options, out string error)
        {
            options = null;
            error = null;
            string statePath = ReadValue(args, "--notification-state");
            string versionText = ReadValue(args, "--notification-version-code");
            long versionCode;
            if (string.IsNullOrWhiteSpace(statePath) ||
                !long.TryParse(versionText, NumberStyles.None, CultureInfo.InvariantCulture, out versionCode) ||
                versionCode <= 0)
            {
                error = "notification_arguments_invalid";
                return false;
            }
            try
            {
                FileInfo fileInfo = new FileInfo(statePath);
                // Accepts 1 to 1048576 bytes, so an empty or missing file is rejected before it is
                // read.
                if (!fileInfo.Exists || fileInfo.Length <= 0 || fileInfo.Length > 1024 * 1024)
                {
                    error = "notification_state_size_invalid";
                    return false;
                }
                // A root that is not a JSON object becomes null and fails the schema check below.
                Dictionary<string, object> root = MiniJson.Parse(File.ReadAllText(statePath, Encoding.UTF8)) as Dictionary<string, object>;
                long schema;
                if (root == null || !TryGetLong(root, "schema", out schema) || schema != 1)
                {
                    error = "notification_state_mismatch";
                    return false;
                }
                Dictionary<string, object> candidate;
                long stateVersion;
                if (!TryGetObject(root, "candidate", out candidate) ||
                    !TryGetLong(candidate, "version_code", out stateVersion) ||
                    stateVersion != versionCode)
                {
                    error = "notification_state_mismatch";
                    return false;
                }
                Dictionary<string, object> pushMessage;
                if (!TryGetObject(candidate, "push_message", out pushMessage))
                {
                    error = "notification_state_mismatch";
                    return false;
                }
                // GetString yields an empty string for absent or non-string values, so Trim never
                // sees null.
                string title = GetString(pushMessage, "title").Trim();
                if (title.Length == 0)
                {
                    error = "notification_title_missing";
                    return false;
                }
                // A manual trigger forces the fixed label whatever jump_title holds; otherwise
                // jump_title is used as given and may be empty.
                string jumpTitle = string.Equals(GetString(root, "trigger").Trim(), "manual", StringComparison.Ordinal)
                    ? "前往更新"
                    : GetString(pushMessage, "jump_title").Trim();
                options = new UpdateNotificationOptions
                {
                    Title = title,
                    Subtitle = GetString(pushMessage, "subtitle").Trim(),
                    Body = NormalizeBody(GetString(pushMessage, "text")),
                    JumpTitle = jumpTitle,
                    JumpUrl = GetString(pushMessage, "jump_url").Trim(),
                    TargetVersionCode = versionCode,
                    AutomaticUpdateEnabled = ReadAutomaticUpdateEnabled()
                };
                return true;
            }
            catch (Exception exception) when (
                exception is System.IO.IOException ||
                exception is UnauthorizedAccessException ||
                exception is ArgumentException ||
                exception is NotSupportedException ||
                exception is System.Security.SecurityException ||
                exception is FormatException ||
                exception is OverflowException)
            {
                error = "notification_state_invalid:" + exception.GetType().Name;
                return false;
            }
        }

        private static string ReadValue(string[] args, string name)
        {
            if (args == null) return null;
            // Stopping at index + 1 < Length ignores a name in the last position, since it has no
            // value; names match case-insensitively and the first match wins.
            for (int index = 0; index + 1 < args.Length; index++)
            {
                if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase)) return args[index + 1];
            }
            return null;
        }

        private static bool TryGetObject(IDictionary<string, object> source, string key, out Dictionary<string, object> value)
        {
            value = null;
            object raw;
            // value stays null when the key is missing or its value is not an object.
            return source.TryGetValue(key, out raw) && (value = raw as Dictionary<string, object>) != null;
        }

        private static bool TryGetLong(IDictionary<string, object> source, string key, out long value)
        {
            value = 0;
            object raw;
            // Only boxed long values pass, so doubles or strings fail; a negative number is stored
            // in value but the method returns false.
            return source.TryGetValue(key, out raw) && raw is long && (value = (long)raw) >= 0;
        }

        private static string GetString(IDictionary<string, object> source, string key)
        {
            object raw;
            return source.TryGetValue(key, out raw) ? raw as string ?? string.Empty : string.Empty;
        }

        private static string NormalizeBody(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // Example: "a\r\nb\rc " becomes "a\nb\nc".
            return value.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        }

        private static bool ReadAutomaticUpdateEnabled()
        {
            try
            {
                string path = ConfigFileWatcher.GetConfigFilePath();
                // A missing config file counts as automatic updates enabled.
                if (!File.Exists(path)) return true;
                string json = File.ReadAllText(path, Encoding.UTF8);
                Dictionary<string, object> root = MiniJson.Parse(json) as Dictionary<string, object>;
                Dictionary<string, object> update;
                if (root != null && TryGetObject(root, "update", out update))
                {
                    object value;
                    // Only a JSON boolean is used; a string such as "false" falls through to the
                    // default of true.
                    if (update.TryGetValue("automaticUpdateEnabled", out value) && value is bool)
                    {
                        return (bool)value;
                    }
                }
            }
            catch
            {
            }
            // Reached on a missing section, a non-boolean value or any exception while reading,
            // all of which give true.
            return true;
        }
    }
}
