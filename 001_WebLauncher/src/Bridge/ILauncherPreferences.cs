namespace WebLauncher.Bridge
{
    /// <summary>
    /// The launcher's own user preferences, exposed to the bridge's <c>settings</c>
    /// domain.
    /// </summary>
    public interface ILauncherPreferences
    {
        /// <summary>Download speed limit in megabytes per second; 0 means unlimited.</summary>
        int SpeedLimitMbps { get; set; }

        /// <summary>
        /// Parallel download connections, 1-32.
        /// </summary>
        int DownloadThreads { get; set; }

        /// <summary>Whether the launcher checks for updates in the background.</summary>
        bool BackgroundCheck { get; set; }

        /// <summary>What the window's close chrome does - "close" or "tray".</summary>
        string CloseAction { get; set; }

        /// <summary>
        /// Whether the launcher starts at logon, and into which surface - "off",
        /// "tray" or "window".
        /// </summary>
        string Autostart { get; set; }

        /// <summary>Flush the in-memory settings to the backing store.</summary>
        void Save();
    }
}
