// Stand-in for the Actipro Themes manager (ThemeManager, CommonThemeName). The stand-in controls
// are drawn in the plain WPF look, so the current theme is only kept by name.
namespace ActiproSoftware.Windows.Themes
{
    public enum CommonThemeName
    {
        Office2010Black,
    }

    public static class ThemeManager
    {
        /// <summary>
        /// The name of the current theme, application-wide.
        /// </summary>
        public static string CurrentTheme { get; set; }
    }
}
