namespace WebLauncher.Updating
{
    /// <summary>
    /// What the startup apply step does with a staged launcher update, decided from the
    /// marker alone.
    /// </summary>
    public enum LauncherUpdateStep
    {
        /// <summary>No marker: start the launcher as usual.</summary>
        StartNormally,

        /// <summary>Apply the staged files.</summary>
        Apply,

        /// <summary>
        /// Throw the marker and the staging folder away and start normally - the version is
        /// not newer, or the update has already been tried enough times.
        /// </summary>
        DiscardAndStart
    }

    /// <summary>
    /// Decide is pure and reads only the marker's numbers, so every outcome can be checked without
    /// touching disk.
    /// </summary>
    public static class LauncherUpdatePlan
    {
        /// <summary>
        /// After this many applies that still left the marker in place, the update is put aside
        /// rather than retried forever.
        /// </summary>
        public const int MaxAttempts = 3;

        /// <summary>
        /// <paramref name="currentVersion"/> is the running launcher's version; a marker at or
        /// below it is stale.
        /// </summary>
        public static LauncherUpdateStep Decide(bool markerPresent, int markerVersion,
            int currentVersion, int attempts)
        {
            if (!markerPresent)
            {
                return LauncherUpdateStep.StartNormally;
            }
            // Staleness is checked before attempts, so an old version is discarded whatever its
            // count.
            if (markerVersion <= currentVersion)
            {
                return LauncherUpdateStep.DiscardAndStart;
            }
            // Apply raises the count before each try, so counts 0, 1 and 2 apply and 3 discards:
            // at most three tries.
            if (attempts >= MaxAttempts)
            {
                return LauncherUpdateStep.DiscardAndStart;
            }
            return LauncherUpdateStep.Apply;
        }
    }
}
