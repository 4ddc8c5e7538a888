namespace WebLauncher.Presence
{
    /// <summary>
    /// The values the <c>CloseAction</c> setting may take.
    /// </summary>
    public static class CloseActions
    {
        /// <summary>The default: the process exits.</summary>
        public const string Close = "close";

        /// <summary>The window hides behind the tray icon.</summary>
        public const string Tray = "tray";

        public static bool IsValid(string value)
        {
            return value == Close || value == Tray;
        }

        /// <summary>
        /// <paramref name="value"/> when valid, otherwise <see cref="Close"/>.
        /// A value nothing here understands must not quietly leave the window with
        /// nothing able to close it.
        /// </summary>
        public static string Normalize(string value)
        {
            return IsValid(value) ? value : Close;
        }
    }

    /// <summary>
    /// How a close request of the window is carried out.
    ///
    /// Hiding only makes sense while the tray icon still exists to bring the
    /// window back; otherwise the window exits.
    /// </summary>
    public static class CloseDecision
    {
        public static CloseStep Decide(string closeAction, bool trayAvailable)
        {
            // Tray mode only hides the window while a tray icon exists to bring it back. Without
            // one, or for a null or unknown setting, the window exits.
            if (trayAvailable && CloseActions.Normalize(closeAction) == CloseActions.Tray)
            {
                return CloseStep.HideToTray;
            }

            return CloseStep.Exit;
        }
    }
}
