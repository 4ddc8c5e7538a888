namespace WebLauncher.Updating
{
    /// <summary>
    /// The build's updater-version number.
    /// </summary>
    internal static class GeneratedUpdaterVersion
    {
        /// <summary>
        /// An internal const, compiled into the code that uses it, so a change takes effect only on
        /// a rebuild.
        /// </summary>
        public const int VALUE = 9;
    }
}
