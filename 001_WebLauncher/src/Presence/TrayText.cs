using WebLauncher.Localization;

namespace WebLauncher.Presence
{
    /// <summary>
    /// What the tray icon says, kept as values rather than built inline where
    /// the Windows Forms objects are created, so it can be tested on its own.
    /// </summary>
    public static class TrayText
    {
        /// <summary>
        /// NotifyIcon.Text accepts at most 63 characters; past that the
        /// property setter throws.
        /// </summary>
        private const int TooltipLimit = 63;

        private const string FallbackTitle = "GARLAVIK";

        public static string Open(Languages lang)
        {
            // Any language other than Rus gets English.
            return lang == Languages.Rus ? "Открыть лаунчер" : "Open launcher";
        }

        public static string Exit(Languages lang)
        {
            return lang == Languages.Rus ? "Закрыть лаунчер" : "Close launcher";
        }

        /// <summary>
        /// Clamped, and falls back when the title is absent.
        /// </summary>
        public static string Tooltip(string title)
        {
            // Whitespace-only counts as absent. A 70-character title keeps its first 63
            // characters.
            var clean = (title ?? string.Empty).Trim();
            if (clean.Length == 0)
            {
                return FallbackTitle;
            }

            if (clean.Length <= TooltipLimit)
            {
                return clean;
            }

            return clean.Substring(0, TooltipLimit);
        }
    }
}
