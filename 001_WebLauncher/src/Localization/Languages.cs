namespace WebLauncher.Localization
{
    /// <summary>
    /// The languages the player can choose. The numeric values follow the
    /// declaration order and must not be reordered.
    /// </summary>
    public enum Languages
    {
        /// <summary>
        /// Values count from 0 in this order. Add new languages only at the end.
        /// </summary>
        Rus, Eng, Span, Port, Cor, Chi
    }
}
