/*
 * Translates between settings tabs and the tokens, display names and command-line arguments that
 * select them, and starts a new settings process on a given tab. Incoming arguments are scanned
 * for --open-tab or its update/about shortcuts and for --highlight-item. Only known values are
 * accepted, matched case-insensitively and returned in canonical form. ResolvePushTarget routes a
 * push URL to a feature tab only when its version code equals the installed version read once from
 * version.dat; every other case lands on the update and feedback tab.
 */
using System;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Security;
using System.Text;
using System.Collections.Generic;
using MellaRix.Settings.ViewModels.Shell;

namespace MellaRix.Settings.App
{
    internal static class SettingsNavigation
    {
        internal const string OpenTabArgument = "--open-tab";
        internal const string HighlightItemArgument = "--highlight-item";
        internal const string HighlightItemSmartText = "smart_text";
        internal const string HighlightItemGlobalVoice = "global_voice";
        /// <summary>
        /// Matched ordinally and case-sensitively; whatever follows it must be the bare version
        /// code.
        /// </summary>
        private const string UpdateVersionUrlPrefix = "exampleapp://update_to_version_code=";
        // Resolved once at type initialization, so for the rest of the session
        // ResolvePushTarget() answers the same way regardless of what an
        // in-place upgrade has written since launch.
        private static readonly long CurrentVersionCode = ReadCurrentVersionCode();
        /// <summary>
        /// Declared after CurrentVersionCode because static initializers run in textual order and
        /// CreateFeatureTabByVersionCode reads that field.
        /// </summary>
        private static readonly IDictionary<long, SettingsTab> FeatureTabByVersionCode = CreateFeatureTabByVersionCode();

        internal static bool TryParseTab(string token, out SettingsTab tab)
        {
            // Trimmed and matched case-insensitively, so " Super-Transfer " yields SuperTransfer;
            // on failure tab is set to Voice.
            if (token != null && TabByToken.TryGetValue(token.Trim(), out tab))
            {
                return true;
            }

            tab = SettingsTab.Voice;
            return false;
        }

        /// <summary>
        /// Emits the underscore spelling, which TabByToken maps back, so ToToken and TryParseTab
        /// round-trip; Voice and any unlisted value both give "voice".
        /// </summary>
        internal static string ToToken(SettingsTab tab)
        {
            switch (tab)
            {
                case SettingsTab.KeyboardInput:
                    return "keyboard";
                case SettingsTab.Appearance:
                    return "appearance";
                case SettingsTab.Mobile:
                    return "mobile";
                case SettingsTab.SuperTransfer:
                    return "super_transfer";
                case SettingsTab.CommonPhrases:
                    return "common_phrases";
                case SettingsTab.Clipboard:
                    return "clipboard";
                case SettingsTab.UpdateAndFeedback:
                    return "update_feedback";
                default:
                    return "voice";
            }
        }

        /// <summary>
        /// Unlisted values fall back to the voice label, mirroring ToToken.
        /// </summary>
        internal static string ToDisplayName(SettingsTab tab)
        {
            switch (tab)
            {
                case SettingsTab.KeyboardInput:
                    return "键盘输入";
                case SettingsTab.Appearance:
                    return "外观";
                case SettingsTab.Mobile:
                    return "手机版";
                case SettingsTab.SuperTransfer:
                    return "超级互传";
                case SettingsTab.CommonPhrases:
                    return "常用语";
                case SettingsTab.Clipboard:
                    return "剪贴板";
                case SettingsTab.UpdateAndFeedback:
                    return "更新和反馈";
                default:
                    return "语音输入";
            }
        }

        internal static bool TryParseOpenTab(string[] args, out SettingsTab tab)
        {
            tab = SettingsTab.Voice;
            if (args == null)
            {
                return false;
            }

            // The first matching flag decides: with "--about" before "--open-tab mobile" the
            // result is UpdateAndFeedback. An --open-tab that ends the list has no value and is
            // skipped, and an unknown value returns false without scanning further.
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (string.Equals(arg, OpenTabArgument, StringComparison.OrdinalIgnoreCase) &&
                    i + 1 < args.Length)
                {
                    return TryParseTab(args[i + 1], out tab);
                }

                if (string.Equals(arg, "--update-feedback", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(arg, "--about", StringComparison.OrdinalIgnoreCase))
                {
                    tab = SettingsTab.UpdateAndFeedback;
                    return true;
                }
            }

            return false;
        }

        internal static bool TryParseHighlightItem(string[] args, out string item)
        {
            item = null;
            if (args == null)
            {
                return false;
            }

            // Accepts "--highlight-item value" and "--highlight-item=value"; the first occurrence
            // decides even if its value is not a known item.
            for (int i = 0; i < args.Length; i++)
            {
                string value = null;
                if (string.Equals(args[i], HighlightItemArgument, StringComparison.OrdinalIgnoreCase) &&
                    i + 1 < args.Length)
                {
                    value = args[i + 1];
                }
                else if (args[i].StartsWith(HighlightItemArgument + "=", StringComparison.OrdinalIgnoreCase))
                {
                    // Skips the flag and the "=", so "--highlight-item= Global_Voice" yields "
                    // Global_Voice", which normalization trims and canonicalizes.
                    value = args[i].Substring(HighlightItemArgument.Length + 1);
                }

                if (value != null)
                {
                    return TryNormalizeHighlightItem(value, out item);
                }
            }

            return false;
        }

        internal static bool TryNormalizeHighlightItem(string rawValue, out string item)
        {
            // Null input fails both comparisons and returns false; a match returns the lower-case
            // constant, not the caller's spelling.
            var normalized = rawValue == null ? null : rawValue.Trim();
            if (string.Equals(normalized, HighlightItemSmartText, StringComparison.OrdinalIgnoreCase))
            {
                item = HighlightItemSmartText;
                return true;
            }

            if (string.Equals(normalized, HighlightItemGlobalVoice, StringComparison.OrdinalIgnoreCase))
            {
                item = HighlightItemGlobalVoice;
                return true;
            }

            item = null;
            return false;
        }

        /// <summary>
        /// 解析推送 jump_url 里的 version_code。ResolvePushTarget 只在它恰好
        /// 指向当前版本时路由到新功能页，其余一律落到更新和反馈页。
        /// </summary>
        internal static bool TryParseUpdateVersionUrl(string rawUrl, out long versionCode)
        {
            versionCode = 0;
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return false;
            }

            var value = rawUrl.Trim();
            if (!value.StartsWith(UpdateVersionUrlPrefix, StringComparison.Ordinal))
            {
                return false;
            }

            // NumberStyles.None allows digits only, with no sign, spaces or separators. Zero and
            // values too large for a long are rejected, so "…=1020304" gives 1020304.
            return long.TryParse(
                       value.Substring(UpdateVersionUrlPrefix.Length),
                       NumberStyles.None,
                       CultureInfo.InvariantCulture,
                       out versionCode) &&
                   versionCode > 0;
        }

        internal static SettingsTab ResolvePushTarget(string jumpUrl)
        {
            long versionCode;
            SettingsTab feature;
            // CurrentVersionCode is 0 when version.dat is missing or unreadable, so no push can
            // reach the feature tab in that case.
            if (TryParseUpdateVersionUrl(jumpUrl, out versionCode) &&
                CurrentVersionCode > 0 &&
                versionCode == CurrentVersionCode &&
                FeatureTabByVersionCode.TryGetValue(versionCode, out feature))
            {
                return feature;
            }

            return SettingsTab.UpdateAndFeedback;
        }

        private static IDictionary<long, SettingsTab> CreateFeatureTabByVersionCode()
        {
            var map = new Dictionary<long, SettingsTab>();
            // The map holds at most this one entry, so ResolvePushTarget can only return
            // KeyboardInput or UpdateAndFeedback.
            if (CurrentVersionCode > 0)
            {
                map.Add(CurrentVersionCode, SettingsTab.KeyboardInput);
            }
            return map;
        }

        private static long ReadCurrentVersionCode()
        {
            try
            {
                // version.dat is looked for beside the executing assembly; a missing directory or
                // file, or content that does not parse, yields 0.
                var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(directory))
                {
                    return 0;
                }

                var versionPath = Path.Combine(directory, "version.dat");
                if (!File.Exists(versionPath))
                {
                    return 0;
                }

                long versionCode;
                return TryParseVersionCode(File.ReadAllText(versionPath).Trim(), out versionCode)
                    ? versionCode
                    : 0;
            }
            catch (Exception ex) when (
                ex is IOException ||
                ex is UnauthorizedAccessException ||
                ex is ArgumentException ||
                ex is NotSupportedException ||
                ex is SecurityException)
            {
                // File-access and path errors also give 0, the same result as a missing file.
                return 0;
            }
        }

        internal static bool TryParseVersionCode(string version, out long versionCode)
        {
            versionCode = 0;
            if (string.IsNullOrWhiteSpace(version))
            {
                return false;
            }

            // Requires exactly four dot-separated parts; spaces inside a part fail the digit-only
            // parse.
            var parts = version.Trim().Split('.');
            if (parts.Length != 4)
            {
                return false;
            }

            var values = new int[4];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(
                        parts[i],
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out values[i]) ||
                    values[i] < 0 ||
                    values[i] > 99)
                {
                    return false;
                }
            }

            versionCode =
                values[0] * 1000000L +
                values[1] * 10000L +
                values[2] * 100L +
                values[3];
            return true;
        }

        internal static void Launch(SettingsTab tab, string entrySource)
        {
            var currentExe = Process.GetCurrentProcess().MainModule.FileName;
            var appDir = Path.GetDirectoryName(currentExe) ?? string.Empty;
            // For an executable at root\a\b\app.exe this checks
            // root\bootstrap\SettingsLauncher.exe; if it is absent, the current executable is
            // started again instead.
            var launcherCandidate = Path.GetFullPath(Path.Combine(appDir, "..", "..", "bootstrap", "SettingsLauncher.exe"));
            var fileName = File.Exists(launcherCandidate) ? launcherCandidate : currentExe;
            // Only the entry source is quoted, since ToToken never returns spaces; a blank source
            // is reported as "menu_bar".
            var arguments = OpenTabArgument + " " + ToToken(tab) + " --entry-source " + QuoteArgument(string.IsNullOrWhiteSpace(entrySource) ? "menu_bar" : entrySource);
            Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                UseShellExecute = true,
            });
        }

        private static string QuoteArgument(string value)
        {
            // Values with no space, tab, newline, vertical tab or quote are passed through
            // unquoted.
            if (value.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return value;
            }

            var builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (var c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                // A backslash run before a quote becomes 2n+1 backslashes so the quote stays
                // literal: say "hi" becomes "say \"hi\"". Before any other character the run is
                // kept as it is.
                builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                builder.Append(c);
                backslashes = 0;
            }

            // Trailing backslashes are doubled so they do not escape the closing quote: a dir\
            // becomes "a dir\\".
            builder.Append('\\', backslashes * 2);
            return builder.Append('"').ToString();
        }

        /// <summary>
        /// Case-insensitive, and it accepts hyphen spellings and "about" in addition to the tokens
        /// ToToken emits.
        /// </summary>
        private static readonly IDictionary<string, SettingsTab> TabByToken = new Dictionary<string, SettingsTab>(StringComparer.OrdinalIgnoreCase)
        {
            { "voice", SettingsTab.Voice },
            { "keyboard", SettingsTab.KeyboardInput },
            { "appearance", SettingsTab.Appearance },
            { "mobile", SettingsTab.Mobile },
            { "super_transfer", SettingsTab.SuperTransfer },
            { "super-transfer", SettingsTab.SuperTransfer },
            { "common_phrases", SettingsTab.CommonPhrases },
            { "common-phrases", SettingsTab.CommonPhrases },
            { "clipboard", SettingsTab.Clipboard },
            { "update_feedback", SettingsTab.UpdateAndFeedback },
            { "update-feedback", SettingsTab.UpdateAndFeedback },
            { "about", SettingsTab.UpdateAndFeedback }
        };

    }
}
