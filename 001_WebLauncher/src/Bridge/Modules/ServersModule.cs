/*
 * Exposes the feed's servers and locales to the page and accepts a new choice of server and
 * locale. List turns ServerCatalog's servers into plain rows with their locales and a panel id,
 * which is either a positive number or null. It returns these alongside the context's current
 * selection. Select is refused while busy or before the feed loads. It resolves the request
 * through ServerCatalog, rejects any substituted result, and hands the resolved ids to the save
 * callback.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using WebLauncher.Updating;

namespace WebLauncher.Bridge.Modules
{
    /// <summary>
    /// The server and locale pickers and the choice behind them.
    /// </summary>
    /// <remarks>
    /// The feed is the source of the servers and locales, and <c>list</c> is all a page needs to
    /// render whatever it declares.
    /// </remarks>
    public class ServersModule : IBridgeModule
    {
        private readonly ILauncherContext _context;
        private readonly Func<bool> _isBusy;
        /// <summary>
        /// Receives the resolved server id and language, not the raw request, so only values the
        /// feed declares are saved.
        /// </summary>
        private readonly Action<string, string> _save;

        public string Domain { get { return "servers"; } }

        public ServersModule(ILauncherContext context, Func<bool> isBusy, Action<string, string> save)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            if (isBusy == null)
            {
                throw new ArgumentNullException("isBusy");
            }
            if (save == null)
            {
                throw new ArgumentNullException("save");
            }
            _context = context;
            _isBusy = isBusy;
            _save = save;
        }

        public object Invoke(string action, JObject args)
        {
            switch (action)
            {
                case "list": return List();
                case "select": return Select(args);
                default: throw new BridgeException("unknown_action", action);
            }
        }

        private object List()
        {
            if (_context.Feed == null)
            {
                throw new BridgeException("no_feed", "the update feed has not loaded");
            }

            var servers = new List<object>();
            // Each server's Locales is enumerated directly, so the catalog must supply a non-null
            // list for every server.
            foreach (DataContractModels.ServerModel server in ServerCatalog.Servers(_context.Feed))
            {
                var locales = new List<object>();
                foreach (DataContractModels.ServerLocaleModel locale in server.Locales)
                {
                    locales.Add(new { lang = locale.Lang, dir = locale.Dir });
                }

                // Parsed once here so the page gets either a positive number or null.
                int panelId;
                // ApiId "42" gives 42, while "0", "-3", "abc" or null all give null.
                bool hasPanelId = int.TryParse(server.ApiId, out panelId) && panelId > 0;

                servers.Add(new
                {
                    id = server.Id,
                    title = server.Title,
                    prgsId = hasPanelId ? panelId : (int?)null,
                    locales = locales,
                    dev = server.IsDev
                });
            }

            // The context's selection is passed on as it is, so it may be a substituted one, and
            // the page is told so.
            ServerSelection current = _context.Selection;
            return new
            {
                servers = servers,
                selection = current == null ? null : new
                {
                    serverId = current.ServerId,
                    lang = current.Lang,
                    substituted = current.Substituted
                }
            };
        }

        private object Select(JObject args)
        {
            // Not while files are being written.
            if (_isBusy())
            {
                // Checked before the feed and the arguments, so a busy launcher answers busy even
                // to a malformed request.
                throw new BridgeException("busy", "an update is running");
            }

            if (_context.Feed == null)
            {
                throw new BridgeException("no_feed", "the update feed has not loaded");
            }

            JToken serverToken = args["server"];
            JToken langToken = args["lang"];
            // Both values must be JSON strings. A number or null for either one is bad_args; it is
            // not converted.
            if (serverToken == null || serverToken.Type != JTokenType.String ||
                langToken == null || langToken.Type != JTokenType.String)
            {
                throw new BridgeException("bad_args", "server and lang are required");
            }

            string requestedServer = (string)serverToken;
            string requestedLang = (string)langToken;

            // A request for anything the feed does not declare resolves to something it does, and
            // `Substituted` says so; such a request is refused.
            ServerSelection selection = ServerCatalog.Resolve(_context.Feed, requestedServer, requestedLang);
            // A null result means the feed declares no servers at all, which is a different case
            // from an unknown server.
            if (selection == null)
            {
                throw new BridgeException("no_server", "the feed declares no servers");
            }
            // Resolve may fall back to another server or locale. Such a fallback is refused, so
            // the page never saves something it did not ask for.
            if (selection.Substituted)
            {
                throw new BridgeException("bad_args", "no such server or locale");
            }

            // Saving happens only after every check has passed, so a refused request leaves the
            // stored choice untouched.
            _save(selection.ServerId, selection.Lang);
            Diagnostics.Log.Info("servers: selected " + selection.ServerId + "/" + selection.Lang);

            return new
            {
                serverId = selection.ServerId,
                lang = selection.Lang,
                dir = selection.Dir
            };
        }
    }
}
