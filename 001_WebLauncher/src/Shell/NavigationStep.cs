namespace WebLauncher.Shell
{
    /// <summary>What the shell should do about a fallback attempt that just ended.</summary>
    public enum NavigationStep
    {
        /// <summary>
        /// Done is the zero value and so the default of an unset step.
        /// </summary>
        Done,
        TryRemote,
        ServeLocally,
        ShowFallback,
        GiveUp
    }
}
