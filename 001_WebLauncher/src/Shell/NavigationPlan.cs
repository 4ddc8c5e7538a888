namespace WebLauncher.Shell
{
    /// <summary>
    /// What the web shell does when a page fails to load.
    /// </summary>
    public enum NavigationStep
    {
        /// <summary>The page loaded; nothing to do.</summary>
        Done,
        /// <summary>Start the remote UI.</summary>
        TryRemote,
        /// <summary>The remote UI failed; serve the UI embedded in the launcher's own files.</summary>
        ServeLocally,
        /// <summary>The local UI failed; show the built-in diagnostic page.</summary>
        ShowFallback,
        /// <summary>Everything failed; tell the player and close.</summary>
        GiveUp
    }

    /// <summary>
    /// The order the UI sources are tried in: the remote UI first, then the
    /// local one. A successful navigation ends the plan whichever source
    /// served it.
    /// </summary>
    public static class NavigationPlan
    {
        public static NavigationStep Decide(UiAttempt attempt, NavigationOutcome outcome)
        {
            // The first decision always starts the remote UI, whatever outcome is passed in.
            if (attempt == UiAttempt.None)
                return NavigationStep.TryRemote;
            // Success ends the plan whichever source served the page.
            if (outcome == NavigationOutcome.Succeeded)
                return NavigationStep.Done;

            switch (attempt)
            {
                case UiAttempt.Remote: return NavigationStep.ServeLocally;
                case UiAttempt.Local: return NavigationStep.ShowFallback;
                // A failure of any other attempt, the fallback page included, ends in GiveUp.
                default: return NavigationStep.GiveUp;
            }
        }
    }
}
