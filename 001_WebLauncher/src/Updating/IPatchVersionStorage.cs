namespace WebLauncher.Updating
{
    /// <summary>
    /// Storage for the game's patch-version string.
    /// </summary>
    public interface IPatchVersionStorage
    {
        /// <summary>The stored value, or null when nothing has been recorded yet.</summary>
        string Read();

        /// <summary>
        /// Replaces the stored string. A later Read returns what was written.
        /// </summary>
        void Write(string value);
    }
}
