/*
 * Answers the settings screen's single state query from what the launcher context already holds.
 * The reply covers the build version, save path, UI source, whether the game is installed, the
 * last update check with the version gate's view, the busy flag, the current server selection and
 * the feed status. Nothing here fetches from the network, so the reply reflects only what the
 * context knows at the moment it is asked.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using WebLauncher.Diagnostics;
using WebLauncher.Updating;

namespace WebLauncher.Bridge.Modules
{
    /// <summary>
    /// Launcher-level state the settings screen needs.
    /// </summary>
    /// <remarks>
    /// The state is reached through <see cref="ILauncherContext"/>, so the module can answer before
    /// the network does.
    /// </remarks>
    public class LauncherModule : IBridgeModule
    {
        private readonly ILauncherContext _context;
        /// <summary>
        /// Called on each state request, so busy reflects the moment of the query.
        /// </summary>
        private readonly Func<bool> _isBusy;

        public string Domain { get { return "launcher"; } }

        /// <summary>The launch gate; null leaves the version out of the update state.</summary>
        public VersionGate Gate { get; set; }

        public LauncherModule(ILauncherContext context, Func<bool> isBusy)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            if (isBusy == null)
            {
                throw new ArgumentNullException("isBusy");
            }
            _context = context;
            _isBusy = isBusy;
        }

        /// <summary>
        /// A null outcome means no check has run yet. checked is then false and the counts are
        /// zero, so the page can tell "not yet checked" apart from "checked and current".
        /// </summary>
        private static UpdateStateView Checked(CheckOutcome outcome)
        {
            return new UpdateStateView
            {
                HasChecked = outcome != null,
                NeedsUpdate = outcome != null && outcome.NeedsUpdate,
                Files = outcome == null ? 0 : outcome.Files,
                Bytes = outcome == null ? 0L : outcome.Bytes,
                Type = outcome == null ? null : outcome.Type.ToString()
            };
        }

        private UpdateStateView WithVersion(UpdateStateView view)
        {
            VersionGate gate = Gate;
            // With no gate, Version stays null and UpdateStateView leaves version out of the JSON
            // entirely.
            view.Version = gate == null ? null : gate.View();
            return view;
        }

        public object Invoke(string action, JObject args)
        {
            // state is the only action. Anything else, null included, falls through to
            // unknown_action.
            if (action == "state")
            {
                return new
                {
                    version = BuildInfo.Display,
                    versionFull = BuildInfo.Full,
                    savePath = _context.SavePath,
                    uiSource = _context.UiSource,

                    // Whether a game is already on disk.
                    installed = InstallProbe.IsInstalled(_context.SavePath, _context.Selection, File.Exists),

                    update = WithVersion(Checked(_context.LastCheck)),
                    busy = _isBusy(),
                    selection = _context.Selection == null ? null : new
                    {
                        serverId = _context.Selection.ServerId,
                        title = _context.Selection.Title,
                        lang = _context.Selection.Lang,
                        dir = _context.Selection.Dir,
                        substituted = _context.Selection.Substituted
                    },

                    feed = new
                    {
                        loaded = _context.Feed != null,
                        updaterTitle = _context.Feed == null ? null : _context.Feed.UpdaterTitle,
                        error = _context.FeedError
                    }
                };
            }

            throw new BridgeException("unknown_action", action);
        }
    }
}
