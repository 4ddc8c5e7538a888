namespace WebLauncher.Bridge
{
    /// <summary>
    /// Where the launcher keeps the saved accounts, as one opaque serialized
    /// string. Write replaces the whole value.
    /// </summary>
    public interface IAccountsStorage
    {
        /// <summary>
        /// Returns the whole opaque string last written. Parsing it is the caller's job.
        /// </summary>
        string Read();
        void Write(string serialized);
    }
}
