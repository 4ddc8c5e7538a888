namespace WebLauncher.Updating
{
    /// <summary>
    /// How the locally held patch version relates to the server's current
    /// version - four states.
    /// </summary>
    public enum PatchVersionStatus
    {
        /// <summary>The local stored value has not been established yet.</summary>
        Unknown,
        /// <summary>The local value and the server's version are equal.</summary>
        Current,
        /// <summary>The server states a different version than the one held locally.</summary>
        Outdated,
        /// <summary>The server's version is unavailable.</summary>
        Offline
    }
}
