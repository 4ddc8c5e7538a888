namespace WebLauncher.Shell
{
    /// <summary>
    /// How one navigation of the launcher's web view ended.
    /// </summary>
    public enum NavigationOutcome
    {
        /// <summary>
        /// Succeeded is the zero value, so an unset outcome reads as success.
        /// </summary>
        Succeeded,
        Failed,
        TimedOut,
        /// <summary>The host's name for a page that loaded and is shown.</summary>
        Shown = Succeeded
    }
}
