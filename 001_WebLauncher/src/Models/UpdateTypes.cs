namespace WebLauncher.Models
{
    /// <summary>What kind of run the launcher asks the updater for.</summary>
    public enum UpdateTypes
    {
        /// <summary>
        /// Quick is what start and check use when the page gives no type.
        /// </summary>
        Quick,
        Full
    }
}
