using WebLauncher.DataContractModels;
using WebLauncher.Updating;

namespace WebLauncher.Bridge
{
    /// <summary>
    /// What an update run needs about the launcher: where the game lives and what
    /// server to ask. Live rather than captured, because the folder can change at
    /// runtime.
    /// </summary>
    public interface ILauncherContext
    {
        /// <summary>The folder the game lives in; read it at run start.</summary>
        string SavePath { get; }

        /// <summary>The loaded update feed, or null until it has loaded.</summary>
        UpdateConfig Feed { get; }

        /// <summary>Why the feed is unavailable when <see cref="Feed"/> is null.</summary>
        string FeedError { get; }

        /// <summary>
        /// UpdateModule treats a null Target, or one with an empty ServerBaseUrl, as "feed not
        /// loaded" and refuses start and check with no_feed.
        /// </summary>
        string PatchBaseUrl { get; }
        ServerSelection Selection { get; }
        /// <summary>
        /// SavePath, Target and Router are read afresh for every new pipeline, so a change shows up
        /// at the next run.
        /// </summary>
        UpdateTarget Target { get; }

        /// <summary>The last completed check, or null before the first one.</summary>
        CheckOutcome LastCheck { get; }

        /// <summary>Where the page currently shown comes from.</summary>
        string UiSource { get; }

        /// <summary>
        /// The router the update pipeline downloads through.
        /// </summary>
        CdnRouter Router { get; }
    }
}
