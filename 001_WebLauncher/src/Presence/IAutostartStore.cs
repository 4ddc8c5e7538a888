namespace WebLauncher.Presence
{
    /// <summary>
    /// Where the launcher asks Windows to start it at logon. The seam keeps the
    /// autostart behaviour checkable without writing the machine's registry.
    /// </summary>
    public interface IAutostartStore
    {
        /// <summary>The command the launcher is currently started with at logon, or null when there is none.</summary>
        string Read();

        /// <summary>Start <c>command</c> at logon.</summary>
        void Write(string command);

        /// <summary>Remove the launcher's entry.</summary>
        void Delete();
    }
}
