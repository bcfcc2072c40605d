/*
 * Keeps three appearance settings: a font level clamped to 1..7, a theme mode normalised to
 * system, light or dark, and a status-bar switch. Each user change is sent as a one-field patch
 * through the settings client. After a patch succeeds, the returned snapshot is read back through
 * LoadFrom. LoadFrom raises suppressPatch, so its own property assignments neither send patches
 * nor report tracking events. A failed patch is shown through LastError and the error sink, while
 * the local value keeps the change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MellaRix.Settings.ViewModels.Base;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.Track;

namespace MellaRix.Settings.ViewModels.Appearance
{
    /// <summary>
    /// 外观设置：字号档位、主题模式与状态栏显示开关，
    /// 通过 settings.update 写入设置中心。
    /// </summary>
    public sealed class AppearanceSettingsViewModel : ObservableObject
    {
        private readonly ISettingsClient client;
        private readonly Action<string, Exception> errorSink;
        private readonly Action<string, string> trackAction;
        /// <summary>
        /// True while LoadFrom applies a snapshot; setters then skip both the patch and the
        /// tracking report.
        /// </summary>
        private bool suppressPatch;

        /// <summary>字号档位范围。</summary>
        public const int MinFontLevel = 1;
        public const int MaxFontLevel = 7;
        public const int DefaultFontLevel = 3;

        private int fontLevel = DefaultFontLevel;
        public int FontLevel
        {
            get => fontLevel;
            set
            {
                // Example: 9 becomes 7 and 0 becomes 1; a value that clamps to the current level
                // changes nothing and sends nothing.
                var clamped = Math.Max(MinFontLevel, Math.Min(MaxFontLevel, value));
                var before = fontLevel;
                if (SetProperty(ref fontLevel, clamped))
                {
                    // Runs before the tracking report, so the echoed snapshot has already been
                    // applied when the report is made.
                    SendPatch("appearance", "fontLevel", fontLevel);
                    // Levels are reported with an A prefix; going from 3 to 5 reports A3 and A5.
                    if (!suppressPatch) SettingSwitchTracker.Report(trackAction, "appearance", "appearance_size", string.Empty, "A" + before, "A" + clamped);
                }
            }
        }

        private bool showStatus = true;
        public bool ShowStatus
        {
            get => showStatus;
            set
            {
                if (SetProperty(ref showStatus, value))
                {
                    SendPatch("status_bar", "enabled", value);
                    // The previous value is the inverse of the new one, because the setter only
                    // gets here on a real change.
                    if (!suppressPatch) SettingSwitchTracker.Report(trackAction, "appearance", "statusbar_display", string.Empty, BoolState(!value), BoolState(value));
                }
            }
        }
        private static string BoolState(bool value) => value ? "1" : "0";

        /// <summary>主题模式取值。</summary>
        public const string ModeSystem = "system";
        public const string ModeLight = "light";
        public const string ModeDark = "dark";

        private string themeMode = ModeSystem;
        public string ThemeMode
        {
            get => themeMode;
            set
            {
                // Case-insensitive: LIGHT becomes light, while null or any unknown text falls back
                // to system.
                var normalized = NormalizeMode(value);
                var before = themeMode;
                if (SetProperty(ref themeMode, normalized))
                {
                    SendPatch("appearance", "themeMode", normalized);
                    if (!suppressPatch) SettingSwitchTracker.Report(trackAction, "appearance", "theme_mode", string.Empty, before, normalized);
                    RaiseModeDerived();
                }
            }
        }

        /// <summary>主题模式的展示文案。</summary>
        public string ThemeModeDisplayName
        {
            get
            {
                // Any value other than light or dark shows the system label.
                switch (themeMode)
                {
                    case ModeLight: return "浅色模式";
                    case ModeDark: return "深色模式";
                    default: return "跟随系统";
                }
            }
        }

        /// <summary>各主题模式的选中态。</summary>
        public bool IsSystemMode => themeMode == ModeSystem;
        public bool IsLightMode => themeMode == ModeLight;
        public bool IsDarkMode => themeMode == ModeDark;

        private static string NormalizeMode(string value)
        {
            if (string.Equals(value, ModeLight, StringComparison.OrdinalIgnoreCase)) return ModeLight;
            if (string.Equals(value, ModeDark, StringComparison.OrdinalIgnoreCase)) return ModeDark;
            return ModeSystem;
        }

        private void RaiseModeDerived()
        {
            OnPropertyChanged(nameof(ThemeModeDisplayName));
            OnPropertyChanged(nameof(IsSystemMode));
            OnPropertyChanged(nameof(IsLightMode));
            OnPropertyChanged(nameof(IsDarkMode));
        }

        public AppearanceSettingsViewModel(
            ISettingsClient client,
            Action<string, Exception> errorSink = null,
            Action<string, string> trackAction = null)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.errorSink = errorSink;
            this.trackAction = trackAction;
        }

        /// <summary>
        /// Empty after a successful patch; holds the exception message after a failed one.
        /// </summary>
        private string lastError = string.Empty;
        public string LastError
        {
            get => lastError;
            private set => SetProperty(ref lastError, value);
        }

        /// <summary>从设置快照应用 appearance / status_bar 分片（不回写）。</summary>
        public void LoadFrom(IDictionary<string, object> snapshot)
        {
            // A null snapshot, including a null patch reply, leaves every value unchanged.
            if (snapshot == null) return;
            suppressPatch = true;
            try
            {
                // Missing sections or fields keep the current values; present fields go through
                // the normal setters, so change notifications still fire.
                if (ReadDict(snapshot, "appearance") is IDictionary<string, object> app)
                {
                    FontLevel = ReadInt(app, "fontLevel", fontLevel);
                    ThemeMode = ReadString(app, "themeMode", themeMode);
                }
                if (ReadDict(snapshot, "status_bar") is IDictionary<string, object> sb)
                {
                    ShowStatus = ReadBool(sb, "enabled", showStatus);
                }
            }
            finally
            {
                // Reset in finally so that a throwing setter cannot leave patches switched off.
                suppressPatch = false;
            }
        }

        private void SendPatch(string section, string field, object value)
        {
            if (suppressPatch) return;
            var inner = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { field, value }
            };
            var patch = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { section, inner }
            };
            try
            {
                var updated = client.ApplyPatch(patch);
                LastError = string.Empty;
                // Applies the server's view; if it differs from the value just sent, the property
                // is overwritten without another patch.
                LoadFrom(updated);
            }
            catch (Exception ex)
            {
                LastError = ex.Message ?? "settings.update failed";
                errorSink?.Invoke("settings.update failed", ex);
            }
        }

        private static IDictionary<string, object> ReadDict(
            IDictionary<string, object> src, string key)
        {
            if (src.TryGetValue(key, out var v) && v is IDictionary<string, object> d)
                return d;
            return null;
        }

        private static int ReadInt(IDictionary<string, object> src, string key, int fallback)
        {
            if (src.TryGetValue(key, out var v) && v != null)
            {
                // Uses the invariant culture: the string "5" or a long 5 gives 5, while "abc" or
                // an out-of-range number falls back.
                try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch { }
            }
            return fallback;
        }

        private static string ReadString(IDictionary<string, object> src, string key, string fallback)
        {
            if (src.TryGetValue(key, out var v) && v != null)
                return Convert.ToString(v, CultureInfo.InvariantCulture);
            return fallback;
        }

        private static bool ReadBool(IDictionary<string, object> src, string key, bool fallback)
        {
            if (src.TryGetValue(key, out var v) && v != null)
            {
                // Accepts booleans, "true"/"false" strings in any case, and numbers where non-zero
                // is true; anything else falls back.
                try { return Convert.ToBoolean(v, CultureInfo.InvariantCulture); } catch { }
            }
            return fallback;
        }

    }
}
