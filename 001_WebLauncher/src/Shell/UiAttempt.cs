namespace WebLauncher.Shell
{
    /// <summary>One navigation target the shell can be sent to.</summary>
    public enum UiAttempt
    {
        /// <summary>No navigation - the shell's base document is what it starts on.</summary>
        Splash,
        /// <summary>
        /// Splash is the only member that does not navigate.
        /// </summary>
        Remote,
        Local,
        Fallback,
        /// <summary>The plan's name for the splash: nothing has been tried yet.</summary>
        None = Splash
    }
}
