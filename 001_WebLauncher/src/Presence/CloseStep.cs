namespace WebLauncher.Presence
{
    /// <summary>What one Close should do.</summary>
    public enum CloseStep
    {
        /// <summary>Close the window.</summary>
        Exit,
        /// <summary>Put the window away to the tray.</summary>
        HideToTray
    }
}
