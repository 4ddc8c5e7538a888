namespace WebLauncher.Presence
{
    /// <summary>What to do about a launcher instance that is already running.</summary>
    public enum InstanceStep
    {
        /// <summary>Go ahead and start.</summary>
        Run,
        /// <summary>Ask the running launcher to come to the front, then step aside.</summary>
        SignalAndExit,
        /// <summary>Step aside with nothing else to show.</summary>
        ExitQuietly,
        /// <summary>Go ahead and start anyway.</summary>
        RunAnyway
    }
}
