namespace WebLauncher.Updating
{
    /// <summary>
    /// What the updater needs from its host: aggregate progress, the stages it
    /// announces (UpdateStage), errors, and mirror changes.
    /// </summary>
    public interface IUpdateProgress
    {
        /// <summary>
        /// Each progress value pairs with its Max. UpdateModule turns the pair into value divided
        /// by max, clamped to 0..1.
        /// </summary>
        double OverallProgress { get; set; }
        double OverallMax { get; set; }
        double FileProgress { get; set; }
        double FileMax { get; set; }
        /// <summary>
        /// Set from the run's worker thread and read from others. UpdateModule keeps them tear-free
        /// with Interlocked.
        /// </summary>
        long BytesDone { get; set; }
        long BytesTotal { get; set; }
        string Speed { get; set; }

        bool IsDownloading { get; set; }

        bool IsUnpacking { get; set; }

        /// <summary>
        /// UpdateModule sends this to the page at once as update/stage, unlike the coalesced
        /// progress values.
        /// </summary>
        void SetStage(UpdateStage stage, string fileName);
        void SetFileStage(UpdateStage stage, string fileName, int percent);
        void ClearFileStage();
        void ReportError(UpdateStage stage, string fileName, System.Exception error);

        /// <summary>Downloads now come from another mirror.</summary>
        void ReportMirrorChanged(string mirrorId);

        /// <summary>A mirror looks throttled and the run is staying on it.</summary>
        void ReportThrottled(string mirrorId, bool pinned);

        /// <summary>Blocks while the run is paused.</summary>
        void WaitWhilePaused();
    }
}
