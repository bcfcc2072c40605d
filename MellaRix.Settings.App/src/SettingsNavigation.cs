/*
 * Maps settings tabs to and from the short tokens used on the command line, reads the open-tab and
 * highlight switches, decides which tab an update push link opens, and starts a new settings
 * process on a chosen tab. A push link opens the Keyboard tab only when its version code equals
 * the client's own, which is read once from a version.dat beside the assembly and packed from four
 * two-digit parts. Every other link, and every missing or unreadable version, lands on the Update
 * tab. Launch writes the same --open-tab token that TryParseOpenTab reads back, so each token
 * ToToken returns must stay a key of TabByToken.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using MellaRix.Settings.ViewModels.Shell;

namespace MellaRix.Settings.App
{
    internal static class SettingsNavigation
    {
        internal const string OpenTabArgument = "--open-tab";
        internal const string HighlightItemArgument = "--highlight-item";
        internal const string EntrySourceArgument = "--entry-source";
        internal const string HighlightItemSmartText = "smart_text";
        internal const string HighlightItemGlobalVoice = "global_voice";
        private const string UpdateVersionUrlPrefix = "snssdk<APP_ID>://update_to_version_code=";
        /// <summary>
        /// Zero means the client version is unknown. Static initializers run in textual order, and
        /// FeatureTabByVersionCode further down depends on this value already being set.
        /// </summary>
        private static readonly long CurrentVersionCode = ReadCurrentVersionCode();

        /// <summary>
        /// The token is trimmed and matched without regard to case, hyphen aliases included, so "
        /// Super-Transfer " gives SuperTransfer. A null or unknown token returns false with tab set
        /// to Voice.
        /// </summary>
        internal static bool TryParseTab(string token,
            out SettingsTab tab)
        {
            if (token != null && TabByToken.TryGetValue(token.Trim(),
                out tab))
            {
                return true;
            }
            tab = SettingsTab.Voice;
            return false;
        }

        /// <summary>
        /// Produces the canonical underscore token; Voice and any value not listed fall to "voice".
        /// Each result is a key of TabByToken, so tokens written by Launch parse back to the same
        /// tab.
        /// </summary>
        internal static string ToToken(SettingsTab tab)
        {
            switch (tab)
            {
                case SettingsTab.Keyboard: return "keyboard";
                case SettingsTab.SmartText: return "text_organize";
                case SettingsTab.Appearance: return "appearance";
                case SettingsTab.Mobile: return "mobile";
                case SettingsTab.SuperTransfer: return "super_transfer";
                case SettingsTab.CommonPhrases: return "common_phrases";
                case SettingsTab.Clipboard: return "clipboard";
                case SettingsTab.UpdateFeedback: return "update_feedback";
                default: return "voice";
            }
        }

        internal static string ToDisplayName(SettingsTab tab)
        {
            switch (tab)
            {
                case SettingsTab.Keyboard: return "键盘输入";
                case SettingsTab.SmartText: return "智能整理";
                case SettingsTab.Appearance: return "外观";
                case SettingsTab.Mobile: return "手机版";
                case SettingsTab.SuperTransfer: return "超级互传";
                case SettingsTab.CommonPhrases: return "常用语";
                case SettingsTab.Clipboard: return "剪贴板";
                case SettingsTab.UpdateFeedback: return "更新和反馈";
                default: return "语音输入";
            }
        }

        /// <summary>
        /// The first recognised switch wins: an --open-tab followed by a value returns that value's
        /// parse result immediately, even when it fails, and --update-feedback or --about picks
        /// Update. For example, "--about --open-tab keyboard" opens Update. An --open-tab in last
        /// position has no value and is passed over.
        /// </summary>
        internal static bool TryParseOpenTab(string[] args,
            out SettingsTab tab)
        {
            tab = SettingsTab.Voice;
            if (args == null)
            {
                return false;
            }
            for (int index = 0; index < args.Length; index++)
            {
                string token = args[index];
                if (String.Equals(token, OpenTabArgument,
                    StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length)
                {
                    return TryParseTab(args[index + 1], out tab);
                }
                if (String.Equals(token, "--update-feedback",
                    StringComparison.OrdinalIgnoreCase) || String.Equals(token,
                    "--about", StringComparison.OrdinalIgnoreCase))
                {
                    tab = SettingsTab.UpdateFeedback;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Accepts both "--highlight-item value" and "--highlight-item=value". The first occurrence
        /// decides the result even when its value is not a known item, and a bare switch in last
        /// position yields no value and is passed over.
        /// </summary>
        internal static bool TryParseHighlightItem(string[] args,
            out string item)
        {
            item = null;
            if (args == null)
            {
                return false;
            }

            for (int index = 0; index < args.Length; index++)
            {
                string value = null;
                if (String.Equals(args[index], HighlightItemArgument,
                    StringComparison.OrdinalIgnoreCase)
                    && index + 1 < args.Length)
                {
                    value = args[index + 1];
                }
                else if (args[index].StartsWith(
                    HighlightItemArgument + "=",
                    StringComparison.OrdinalIgnoreCase))
                {
                    value = args[index].Substring(
                        HighlightItemArgument.Length + 1);
                }

                if (value != null)
                {
                    return TryNormalizeHighlightItem(value, out item);
                }
            }
            return false;
        }

        /// <summary>
        /// The value after the first --entry-source, as Launch writes it. Without one, false and a
        /// null source, which the shell treats as "popup".
        /// </summary>
        internal static bool TryParseEntrySource(string[] args,
            out string entrySource)
        {
            entrySource = null;
            for (int index = 0; args != null && index + 1 < args.Length; index++)
            {
                if (String.Equals(args[index], EntrySourceArgument,
                    StringComparison.OrdinalIgnoreCase))
                {
                    entrySource = args[index + 1];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Trims and compares without regard to case, then returns the canonical constant; for
        /// example, " Smart_Text " becomes "smart_text". Null, blank or unknown values give false
        /// and a null item.
        /// </summary>
        internal static bool TryNormalizeHighlightItem(string rawValue,
            out string item)
        {
            string value = rawValue == null ? null : rawValue.Trim();
            if (String.Equals(value, HighlightItemSmartText,
                StringComparison.OrdinalIgnoreCase))
            {
                item = HighlightItemSmartText;
                return true;
            }
            if (String.Equals(value, HighlightItemGlobalVoice,
                StringComparison.OrdinalIgnoreCase))
            {
                item = HighlightItemGlobalVoice;
                return true;
            }
            item = null;
            return false;
        }

        internal static bool TryParseUpdateVersionUrl(string rawUrl,
            out long versionCode)
        {
            versionCode = 0;
            if (String.IsNullOrWhiteSpace(rawUrl))
            {
                return false;
            }

            // The prefix match is ordinal and case-sensitive. The rest has to be plain digits,
            // since NumberStyles.None rejects signs, spaces and separators, and the result has to
            // be positive: prefix + "1020304" gives 1020304, while prefix + "0" or prefix + "-5"
            // fails.
            string url = rawUrl.Trim();
            if (!url.StartsWith(UpdateVersionUrlPrefix,
                StringComparison.Ordinal))
            {
                return false;
            }

            return Int64.TryParse(
                url.Substring(UpdateVersionUrlPrefix.Length),
                NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out versionCode) && versionCode > 0;
        }

        /// <summary>
        /// Falls back to Update unless the link's code parses, the client version is known, and the
        /// two are equal. Because the map holds only the current code, a match always resolves to
        /// Keyboard.
        /// </summary>
        internal static SettingsTab ResolvePushTarget(string jumpUrl)
        {
            long versionCode;
            SettingsTab tab;
            if (TryParseUpdateVersionUrl(jumpUrl, out versionCode)
                && CurrentVersionCode > 0
                && versionCode == CurrentVersionCode
                && FeatureTabByVersionCode.TryGetValue(versionCode, out tab))
            {
                return tab;
            }
            return SettingsTab.UpdateFeedback;
        }

        /// <summary>
        /// Holds at most one entry, and none when the client version is unknown, so an unknown
        /// version never matches a push link.
        /// </summary>
        private static IDictionary<long, SettingsTab> CreateFeatureTabByVersionCode()
        {
            var map = new Dictionary<long, SettingsTab>();
            if (CurrentVersionCode > 0)
            {
                // A push for the current client version opens Keyboard.
                map.Add(CurrentVersionCode, SettingsTab.Keyboard);
            }
            return map;
        }

        /// <summary>
        /// The file is looked for beside the executing assembly. A missing directory, a missing
        /// file, malformed text, or any of the listed I/O and permission errors all give 0.
        /// </summary>
        private static long ReadCurrentVersionCode()
        {
            try
            {
                string directory = Path.GetDirectoryName(
                    Assembly.GetExecutingAssembly().Location);
                if (String.IsNullOrEmpty(directory))
                {
                    return 0;
                }
                string path = Path.Combine(directory, "version.dat");
                if (!File.Exists(path))
                {
                    return 0;
                }
                long versionCode;
                return TryParseVersionCode(File.ReadAllText(path).Trim(),
                    out versionCode) ? versionCode : 0;
            }
            catch (Exception exception) when (exception is IOException
                || exception is UnauthorizedAccessException
                || exception is ArgumentException
                || exception is NotSupportedException
                || exception is System.Security.SecurityException)
            {
                // Without client version metadata a push simply opens
                // the update pane.
                return 0;
            }
        }

        internal static bool TryParseVersionCode(string version,
            out long versionCode)
        {
            versionCode = 0;
            if (String.IsNullOrWhiteSpace(version))
            {
                return false;
            }
            string[] parts = version.Trim().Split('.');
            if (parts.Length != 4)
            {
                return false;
            }
            var values = new int[4];
            for (int index = 0; index < parts.Length; index++)
            {
                if (!Int32.TryParse(parts[index], NumberStyles.None,
                    CultureInfo.InvariantCulture, out values[index])
                    || values[index] < 0
                    || values[index] > 99)
                {
                    return false;
                }
            }
            versionCode = values[0] * 1000000L + values[1] * 10000L
                + values[2] * 100L + values[3];
            return true;
        }

        internal static void Launch(SettingsTab tab, string entrySource)
        {
            string setterPath = Process.GetCurrentProcess()
                .MainModule.FileName;
            string installRoot = Path.GetDirectoryName(setterPath)
                ?? String.Empty;
            // A bootstrap launcher two directories above the install folder takes precedence; when
            // it is absent, the current executable starts itself again.
            string bootstrapSetter = Path.GetFullPath(Path.Combine(
                installRoot, "..", "..", "bootstrap",
                "SettingsLauncher.exe"));
            string target = File.Exists(bootstrapSetter) ? bootstrapSetter : setterPath;
            // This produces, for example, "--open-tab keyboard --entry-source menu_bar". The tab
            // token never contains spaces, so only the entry source needs quoting, and a null or
            // blank entry source becomes "menu_bar".
            using (Process.Start(new ProcessStartInfo
            {
                FileName = target,
                Arguments = OpenTabArgument + " " + ToToken(tab)
                    + " --entry-source "
                    + QuoteArgument(String.IsNullOrWhiteSpace(entrySource)
                        ? "menu_bar" : entrySource),
                UseShellExecute = true
            })) { }
        }

        // Keeps a value a single command-line argument.
        private static string QuoteArgument(string value)
        {
            // A value with no space, tab or quote is passed as is.
            if (value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return value;
            }
            // Backslashes that precede a quote are doubled and the quote itself escaped, so say
            // "hi" becomes "say \"hi\"" once wrapped below.
            string escaped = Regex.Replace(value, @"(\\*)""", "$1$1\\\"");
            // Trailing backslashes are doubled because the closing quote follows them; for
            // example, a b\ becomes "a b\\".
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        private static readonly IDictionary<long, SettingsTab>
            FeatureTabByVersionCode = CreateFeatureTabByVersionCode();

        /// <summary>
        /// Case-insensitive, with hyphenated aliases plus "smart_text" and "about" mapping onto the
        /// canonical tabs that ToToken names.
        /// </summary>
        private static readonly IDictionary<string, SettingsTab>
            TabByToken = new Dictionary<string, SettingsTab>(
                StringComparer.OrdinalIgnoreCase)
        {
            { "voice", SettingsTab.Voice },
            { "keyboard", SettingsTab.Keyboard },
            { "text_organize", SettingsTab.SmartText },
            { "text-organize", SettingsTab.SmartText },
            { "smart_text", SettingsTab.SmartText },
            { "appearance", SettingsTab.Appearance },
            { "mobile", SettingsTab.Mobile },
            { "super_transfer", SettingsTab.SuperTransfer },
            { "super-transfer", SettingsTab.SuperTransfer },
            { "common_phrases", SettingsTab.CommonPhrases },
            { "common-phrases", SettingsTab.CommonPhrases },
            { "clipboard", SettingsTab.Clipboard },
            { "update_feedback", SettingsTab.UpdateFeedback },
            { "update-feedback", SettingsTab.UpdateFeedback },
            { "about", SettingsTab.UpdateFeedback }
        };
    }
}
