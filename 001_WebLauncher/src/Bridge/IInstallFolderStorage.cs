namespace WebLauncher.Bridge
{
    /// <summary>
    /// Where the launcher keeps the folder the game lives in, as one string.
    /// </summary>
    public interface IInstallFolderStorage
    {
        /// <summary>
        /// Persist the folder. The caller validates that it exists before calling
        /// this.
        /// </summary>
        void Write(string folder);

        /// <summary>
        /// The folder the launcher currently resolves, which may differ from the
        /// one last written.
        /// </summary>
        string Resolve();
    }
}
