namespace WebLauncher.Localization
{
    /// <summary>
    /// The launcher's own language. Defaults to English until it is set.
    /// </summary>
    public static class LangInfo
    {
        public static Languages Lang { get; set; }

        static LangInfo()
        {
            // Set in the static constructor, so the first read already sees Eng.
            Lang = Languages.Eng;
        }
    }
}
