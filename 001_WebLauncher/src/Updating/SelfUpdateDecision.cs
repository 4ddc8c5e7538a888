namespace WebLauncher.Updating
{
    /// <summary>
    /// The launcher's self-update decision.
    /// </summary>
    public enum SelfUpdateDecision
    {
        /// <summary>Nothing newer than the running build.</summary>
        UpToDate,
        /// <summary>The update address is not secure and is refused.</summary>
        InsecureAddress,
        /// <summary>Download and apply the update.</summary>
        Proceed
    }
}
