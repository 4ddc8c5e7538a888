using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WebLauncher.Game;
using WebLauncher.Updating;

namespace WebLauncher.Bridge.Modules
{
    /// <summary>
    /// Starts the game.
    /// </summary>
    /// <remarks>
    /// Starting the process itself is left to <see cref="GameLauncher"/>.
    /// </remarks>
    public class GameModule : IBridgeModule
    {
        private readonly ILauncherContext _context;
        private readonly AccountsModule _accounts;
        /// <summary>
        /// The last process started. Each successful start replaces it.
        /// </summary>
        private Process _game;

        public string Domain { get { return "game"; } }

        /// <summary>The launch gate; null disables the check.</summary>
        public VersionGate Gate { get; set; }

        /// <summary>
        /// Asks whether the manifest should be re-read before the gate is read.
        /// </summary>
        public Func<bool> RefreshBeforeStart { get; set; }

        /// <summary>Called on a background thread when <see cref="RefreshBeforeStart"/> says to.</summary>
        public Action Refresh { get; set; }

        /// <summary>How long to wait for the refresh before deciding on what is already known.</summary>
        public int RefreshWaitMilliseconds { get; set; }

        /// <summary>Whether the launched game is still running.</summary>
        public bool IsGameRunning
        {
            get
            {
                // Read once so a concurrent start cannot swap the process between the null test
                // and HasExited. Any error from the process counts as not running.
                Process game = _game;
                try
                {
                    return game != null && !game.HasExited;
                }
                catch
                {
                    return false;
                }
            }
        }

        public GameModule(ILauncherContext context, AccountsModule accounts)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            if (accounts == null)
            {
                throw new ArgumentNullException("accounts");
            }
            _context = context;
            _accounts = accounts;

            // The default bounded wait for the refresh is 8 seconds.
            RefreshWaitMilliseconds = 8000;
        }

        public object Invoke(string action, JObject args)
        {
            if (action == "start")
            {
                return Start(args);
            }
            throw new BridgeException("unknown_action", action);
        }

        private object Start(JObject args)
        {
            if (_context.Feed == null)
            {
                throw new BridgeException("no_feed", "the update feed has not loaded");
            }

            // Optional: the game may be started without choosing an account.
            JToken idToken = args["accountId"];
            // An accountId that is not an integer is ignored and counts as no account, not as an
            // error.
            bool hasAccount = idToken != null && idToken.Type == JTokenType.Integer;
            if (hasAccount)
            {
                // Checked before anything starts, so a bad id fails early. The account is selected
                // only after the launch succeeds.
                _accounts.RequireAccount((int)idToken);
            }

            ServerSelection selection = _context.Selection;
            if (selection == null)
            {
                throw new BridgeException("no_server", "no server is available to start");
            }

            // Read the version gate before the game is allowed to start, so an outdated client is
            // stopped with an explanation.
            //
            // When asked to, the manifest is re-read first, waiting a bounded time for it.
            VersionGate gate = Gate;
            if (gate != null)
            {
                // Copied to locals so a property changed mid-start cannot mix an old test with a
                // new action.
                Func<bool> refreshBeforeStart = RefreshBeforeStart;
                Action refresh = Refresh;
                if (refreshBeforeStart != null && refreshBeforeStart() && refresh != null)
                {
                    // Run on a background thread so the wait can time out. After a timeout the
                    // refresh keeps running.
                    Task pending = Task.Factory.StartNew(refresh);
                    try
                    {
                        // The clamp turns a negative setting into a zero wait. Passing -1 to Wait
                        // would wait forever.
                        if (!pending.Wait(Math.Max(0, RefreshWaitMilliseconds)))
                        {
                            Diagnostics.Log.Warn("version: the refresh before start took too long; deciding on the last known status");
                        }
                    }
                    catch (AggregateException error)
                    {
                        // Wait rethrows the refresh's failure wrapped in an AggregateException.
                        // Start then goes on with the last known status.
                        Diagnostics.Log.Warn("version: the refresh before start failed: " + error.GetBaseException().Message);
                    }
                }

                // Read only after the refresh, so a status it brought in is the one used.
                if (!gate.AllowsLaunch)
                {
                    // The message names the cause: an unknown status is not the same as an outdated client.
                    if (gate.Status == PatchVersionStatus.Unknown)
                    {
                        throw new BridgeException("version_unknown", "the update server could not be reached to check the client version");
                    }
                    throw new BridgeException("update_required", "this install needs an update before it can start");
                }
            }

            try
            {
                _game = new GameLauncher(_context.SavePath, selection.ExeRelativePath).Start();
            }
            catch
            {
                // The game did not start; drop the gate before passing the error on.
                if (gate != null)
                {
                    // Drop runs only when the launch itself failed. A refused gate throws earlier
                    // and never gets here.
                    gate.Drop();
                }
                throw;
            }

            // Selection follows what actually launched.
            if (hasAccount)
            {
                // The account is selected only once the game has actually started.
                _accounts.Select((int)idToken);
            }

            return new { started = true };
        }
    }
}
