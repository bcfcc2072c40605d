using System;
using System.Windows;
using Microsoft.Win32;

namespace MellaRix.Settings.UI.Themes
{
    /// <summary>
    /// Applies the light or dark theme dictionary to Application.Current.Resources and tells
    /// listeners through ThemeChanged. System follows the Windows app theme, also when it changes
    /// while the program runs.
    /// </summary>
    public static class ThemeManager
    {
        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private static ThemePreference preference = ThemePreference.System;
        private static ResourceDictionary applied;
        private static bool subscribedToSystemChanges;

        /// <summary>
        /// Raised on the UI thread after the new dictionary is merged.
        /// </summary>
        public static event EventHandler ThemeChanged;

        public static bool IsDark { get; private set; }

        /// <summary>
        /// Reads "system", "light" or "dark"; anything else means System.
        /// </summary>
        public static ThemePreference ParsePreference(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "light":
                    return ThemePreference.Light;
                case "dark":
                    return ThemePreference.Dark;
                default:
                    return ThemePreference.System;
            }
        }

        public static void SetPreference(ThemePreference value)
        {
            preference = value;
            if (!subscribedToSystemChanges)
            {
                subscribedToSystemChanges = true;
                SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            }
            Apply();
        }

        private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            // The app theme switch arrives as a General change; only System follows it.
            if (e.Category != UserPreferenceCategory.General || preference != ThemePreference.System)
            {
                return;
            }
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (preference == ThemePreference.System)
                {
                    Apply();
                }
            }));
        }

        private static void Apply()
        {
            bool dark = preference == ThemePreference.Dark ||
                (preference == ThemePreference.System && SystemUsesDarkTheme());
            // Choosing a preference that resolves to the theme already shown switches nothing.
            if (applied != null && dark == IsDark)
            {
                return;
            }
            Application application = Application.Current;
            if (application != null)
            {
                var dictionary = new ResourceDictionary
                {
                    Source = new Uri("/MellaRix.Settings.UI;component/Themes/" + (dark ? "Dark" : "Light") + ".xaml", UriKind.Relative)
                };
                // The old theme goes out and the new one comes in as one swap of the merged list,
                // so DynamicResource users repaint once.
                int index = applied == null ? -1 : application.Resources.MergedDictionaries.IndexOf(applied);
                if (index >= 0)
                {
                    application.Resources.MergedDictionaries[index] = dictionary;
                }
                else
                {
                    application.Resources.MergedDictionaries.Add(dictionary);
                }
                applied = dictionary;
            }
            IsDark = dark;
            ThemeChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// AppsUseLightTheme = 0 means dark; a missing value (older Windows) means light.
        /// </summary>
        private static bool SystemUsesDarkTheme()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(PersonalizeKey, false))
                {
                    return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
