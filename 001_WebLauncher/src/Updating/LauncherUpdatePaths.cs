namespace WebLauncher.Updating
{
    /// <summary>
    /// Where the launcher's own update is staged inside the install folder.
    /// </summary>
    public static class LauncherUpdatePaths
    {
        /// <summary>
        /// Relative to the install folder, with Windows separators. The staging folder, marker and
        /// placed files all sit under UpdateFolder.
        /// </summary>
        public const string UpdateFolder = @"launcher\update";
        public const string StagingFolder = @"launcher\update\staging";
        public const string MarkerFile = @"launcher\update\ready";
        public const string PlacedFile = @"launcher\update\placed";
    }
}
