/*
 * Theme choice: follow the system setting, or force light or dark.
 */
namespace MellaRix.Settings.UI.Themes
{
    public enum ThemePreference
    {
        System,
        Light,
        Dark
    }
}
