namespace WebLauncher.Updating
{
    /// <summary>
    /// The stage identifiers the updater reports. The numeric values are what a
    /// progress listener receives, and the order is the stage order.
    /// </summary>
    public enum UpdateStage
    {
        /// <summary>
        /// UpdateModule sends the stage to the page by name, so renaming a member changes what the
        /// page receives, not just the number.
        /// </summary>
        Initializing = 0,
        GettingUpdateInfo = 1,
        CreatingFolders = 2,
        CheckingFiles = 3,
        Downloading = 4,
        Copying = 5,
        Downloaded = 6,
        Unpacking = 7,
        Verifying = 8,
        FileFinished = 9,
        DownloadFailed = 10,
        UnpackFailed = 11
    }
}
