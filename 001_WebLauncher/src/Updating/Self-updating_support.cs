using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using WebLauncher.DataContractModels;
using WebLauncher.Diagnostics;

namespace WebLauncher.Updating
{
    /// <summary>
    /// The feed has no locale for the language the player chose, which is
    /// different from a download actually failing - the connection was fine
    /// and the server answered. Worth telling the player which was wrong.
    /// </summary>
    public class LocaleMissingException : Exception
    {
        public string LocaleDir { get; private set; }

        public LocaleMissingException(string localeDir)
            : base("the server's files have no folder '" + localeDir + "' for the chosen language")
        {
            LocaleDir = localeDir;
        }
    }

    /// <summary>
    /// One server's two version numbers - the game's and the patch's.
    /// </summary>
    public class PatchVersionPair
    {
        /// <summary>Version number of the game.</summary>
        public int Client { get; set; }

        /// <summary>Version number of the patch.</summary>
        public int Server { get; set; }

        public bool SameAs(PatchVersionPair other)
        {
            // A null pair is never the same, so a missing stored pair never counts as current.
            return other != null && other.Client == Client && other.Server == Server;
        }
    }

    /// <summary>
    /// The two version numbers, one pair per server/language, stored as one string because
    /// the settings file holds strings and will not hold a collection.
    /// </summary>
    public static class PatchVersionBook
    {
        /// <summary>
        /// Case is not part of the identity.
        /// </summary>
        public static string Key(string serverId, string lang)
        {
            // Null parts become empty, so Key(null, "EN") is "/en".
            return ((serverId ?? string.Empty) + "/" + (lang ?? string.Empty)).ToLowerInvariant();
        }

        /// <summary>
        /// "serverid/lang=client:patch;..." Malformed entries are left out rather than
        /// defaulted: a defaulted 0 would read as outdated and a genuine fault would look
        /// like a stale list.
        /// </summary>
        public static Dictionary<string, PatchVersionPair> Parse(string stored)
        {
            Dictionary<string, PatchVersionPair> pairs =
                new Dictionary<string, PatchVersionPair>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(stored)) return pairs;

            string[] entries = stored.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string entry in entries)
            {
                int cut = entry.IndexOf('=');
                // Skips entries with no '=' as well as those with an empty key ('=' at index 0).
                if (cut <= 0) continue;
                string key = entry.Substring(0, cut);
                string[] numbers = entry.Substring(cut + 1).Split(':');
                // Exactly one ':' is required; "12" or "12:3:4" is skipped.
                if (numbers.Length != 2) continue;

                int client;
                int patch;
                if (!int.TryParse(numbers[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out client)) continue;
                if (!int.TryParse(numbers[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out patch)) continue;

                // Keys are lowercased to match Key(); a repeated key keeps the last entry.
                // Example: "Main/EN=12:3" gives key "main/en" with Client 12 and Server 3.
                pairs[key.ToLowerInvariant()] = new PatchVersionPair { Client = client, Server = patch };
            }
            return pairs;
        }

        public static string Format(Dictionary<string, PatchVersionPair> pairs)
        {
            StringBuilder sb = new StringBuilder();
            // Round-trips with Parse only while keys contain no ';', '=' or ':' in the numbers'
            // place; entries are written in dictionary enumeration order.
            foreach (KeyValuePair<string, PatchVersionPair> pair in pairs)
            {
                if (sb.Length > 0) sb.Append(';');
                // Invariant culture so the stored string reads back the same under any user
                // locale.
                sb.Append(pair.Key).Append('=')
                  .Append(pair.Value.Client.ToString(CultureInfo.InvariantCulture)).Append(':')
                  .Append(pair.Value.Server.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// One place decides what a version comparison means.
    /// </summary>
    public static class PatchVersionStatuses
    {
        /// <summary>
        /// remote null = the server could not be asked (network).
        /// stored null = this server/language has never been checked.
        /// </summary>
        public static PatchVersionStatus Decide(PatchVersionPair stored, PatchVersionPair remote)
        {
            if (remote == null)
            {
                // The remote check comes first so that a network failure never reads as outdated:
                // with a stored pair it is Offline, and with none it is Unknown.
                return stored != null ? PatchVersionStatus.Offline : PatchVersionStatus.Unknown;
            }
            // never checked counts as outdated
            if (stored == null) return PatchVersionStatus.Outdated;
            return stored.SameAs(remote) ? PatchVersionStatus.Current : PatchVersionStatus.Outdated;
        }

        /// <summary>Stable lowercase name of the status.</summary>
        public static string Name(PatchVersionStatus status)
        {
            switch (status)
            {
                case PatchVersionStatus.Current: return "current";
                case PatchVersionStatus.Outdated: return "outdated";
                case PatchVersionStatus.Offline: return "offline";
                // Covers Unknown and any value not listed above.
                default: return "unknown";
            }
        }
    }

    /// <summary>
    /// Decides whether the launcher has to replace its own executable.
    /// </summary>
    public static class SelfUpdater
    {
        /// <summary>
        /// The launcher's own version; the feed's updater version is compared against it.
        /// </summary>
        public const int VERSION = 9;

        public const string LauncherPath = "launcher/";

        public static SelfUpdateDecision Decide(UpdateConfig feed)
        {
            if (feed == null || feed.UpdaterVersion <= VERSION)
                return SelfUpdateDecision.UpToDate;
            if (!IsSecureUrl(feed.SelfUpdatePath))
                return SelfUpdateDecision.InsecureAddress;
            return SelfUpdateDecision.Proceed;
        }

        private static bool IsSecureUrl(string url)
        {
            Uri uri;
            return !string.IsNullOrEmpty(url)
                && Uri.TryCreate(url, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttps;
        }
    }

    /// <summary>
    /// The servers and locales the feed offers, and the choice of one of them.
    /// </summary>
    public static class ServerCatalog
    {
        private const string DefaultExe = "l2.exe";

        // id and fallback title of the single server built from a feed without a server list
        private const string LegacyId = "default";

        /// <summary>
        /// Only entries the launcher can act on. An entry that fails here is left out rather
        /// than half-rendered - a dropdown item with no playpath would read as content and
        /// then do nothing on click.
        /// </summary>
        public static List<ServerModel> Servers(UpdateConfig feed)
        {
            List<ServerModel> usable = new List<ServerModel>();
            if (feed == null) return usable;

            // A non-empty list whose entries all fail IsUsable gives an empty result; the legacy
            // single server is built only when the feed has no list at all.
            if (feed.Servers != null && feed.Servers.Count > 0)
            {
                foreach (ServerModel server in feed.Servers)
                {
                    if (IsUsable(server)) usable.Add(server);
                }
                return usable;
            }

            // a feed without a server list becomes a single server
            ServerModel legacy = Legacy(feed);
            if (legacy != null) usable.Add(legacy);
            return usable;
        }

        /// <summary>
        /// "id=apiId, ..." for the log, "(none)" where a server has no positive API id.
        /// </summary>
        public static string Describe(UpdateConfig feed)
        {
            List<string> parts = new List<string>();
            foreach (ServerModel server in Servers(feed))
            {
                int id;
                // A non-numeric, zero or negative ApiId is shown as "(none)".
                bool has = int.TryParse(server.ApiId, out id) && id > 0;
                parts.Add(server.Id + "=" + (has ? id.ToString() : "(none)"));
            }
            return parts.Count == 0 ? "(no servers)" : string.Join(", ", parts.ToArray());
        }

        private static bool IsUsable(ServerModel server)
        {
            if (server == null || string.IsNullOrEmpty(server.Id) || string.IsNullOrEmpty(server.PatchPath))
            {
                Log.Warn("servers: skipping a server with no id or no patch base");
                return false;
            }
            if (server.Locales == null || server.Locales.Count == 0)
            {
                Log.Warn("servers: skipping '" + server.Id + "' - no locales");
                return false;
            }

            // Two locales sharing one folder would download their archives on top of each
            // other with no way to tell them apart.
            HashSet<string> dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ServerLocaleModel locale in server.Locales)
            {
                if (locale == null || string.IsNullOrEmpty(locale.Lang) || string.IsNullOrEmpty(locale.Dir))
                {
                    Log.Warn("servers: skipping '" + server.Id + "' - a locale has no lang or no dir");
                    return false;
                }
                if (!dirs.Add(locale.Dir))
                {
                    Log.Warn("servers: skipping '" + server.Id + "' - two locales share the folder '" + locale.Dir + "'");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Archive mirror failover only works when PatchPath and ClientPath are relative,
        /// because they are joined onto a mirror address. Each absolute path gets a log line
        /// rather than a fault: it explains a download that reached no mirrors.
        /// </summary>
        public static List<string> ArchiveFailoverWarnings(int mirrorCount, UpdateConfig feed)
        {
            List<string> offenders = new List<string>();
            // With fewer than two mirrors there is no failover to lose, so no warnings are
            // produced.
            if (feed == null || mirrorCount < 2) return offenders;

            // named per server rather than once for the page, because a server's own
            // ClientPath overrides the feed's shared one
            foreach (ServerModel server in Servers(feed))
            {
                if (CdnRouter.IsAbsolute(server.PatchPath))
                    offenders.Add("cdn: the PatchPath for '" + server.Id + "' is absolute ('"
                        + server.PatchPath + "'), so mirror failover is off for that server's archives"
                        + " - make it relative to a mirror to turn it on");

                bool hasOwnClient = !string.IsNullOrEmpty(server.ClientPath);
                string effectiveClient = hasOwnClient ? server.ClientPath : feed.ClientPath;
                if (CdnRouter.IsAbsolute(effectiveClient))
                {
                    string named = hasOwnClient ? server.Id + "'s own ClientPath override"
                                                : "the feed's shared ClientPath";
                    offenders.Add("cdn: " + named + " is absolute ('" + effectiveClient
                        + "'), so mirror failover is off for '" + server.Id + "'s client archives"
                        + " - make it relative to a mirror to turn it on");
                }
            }
            return offenders;
        }

        private static ServerModel Legacy(UpdateConfig feed)
        {
            if (string.IsNullOrEmpty(feed.PatchPath)) return null;

            // The legacy layout has one fixed "ru" locale with an empty Dir, so the game lives
            // directly in the server root.
            ServerLocaleModel locale = new ServerLocaleModel { Lang = "ru", Dir = string.Empty, Exe = feed.GameStartPathRu };
            ServerModel server = new ServerModel { Id = LegacyId };
            // Falls back to the id as title when the feed has none.
            server.Title = string.IsNullOrEmpty(feed.UpdaterTitle) ? LegacyId : feed.UpdaterTitle;
            server.PatchPath = feed.PatchPath;
            server.Locales.Add(locale);
            return server;
        }

        /// <summary>
        /// Resolved against the feed itself. A stored id or language is looked up again
        /// rather than passed through; what is missing falls back to the first entry.
        /// </summary>
        public static ServerSelection Resolve(UpdateConfig feed, string savedServerId, string savedLang)
        {
            List<ServerModel> servers = Servers(feed);
            // Null means the feed offers nothing playable; callers must handle it.
            if (servers.Count == 0) return null;

            bool substituted = false;
            ServerModel server = Find(servers, savedServerId);
            if (server == null)
            {
                server = servers[0];
                // Substituted is set only when something was actually asked for; an empty saved id
                // or language falls back silently, as on first run.
                if (!string.IsNullOrEmpty(savedServerId))
                {
                    Log.Warn("servers: saved server '" + savedServerId + "' is not in the feed, using '" + server.Id + "'");
                    substituted = true;
                }
            }

            ServerLocaleModel locale = FindLocale(server, savedLang);
            if (locale == null)
            {
                // Locales[0] exists because IsUsable rejects servers without locales and Legacy
                // always adds one.
                locale = server.Locales[0];
                if (!string.IsNullOrEmpty(savedLang))
                {
                    Log.Warn("servers: '" + server.Id + "' has no locale '" + savedLang + "', using '" + locale.Lang + "'");
                    substituted = true;
                }
            }

            return new ServerSelection
            {
                ServerId = server.Id,
                Title = server.Title,
                Lang = locale.Lang,
                Dir = locale.Dir ?? string.Empty,
                ExeRelativePath = ExePath(locale),
                ClientBaseUrl = string.IsNullOrEmpty(server.ClientPath) ? (feed.ClientPath ?? string.Empty) : server.ClientPath,
                ServerBaseUrl = server.PatchPath,
                Substituted = substituted,
            };
        }

        private static string ExePath(ServerLocaleModel locale)
        {
            string exe = string.IsNullOrEmpty(locale.Exe) ? DefaultExe : locale.Exe;
            // Example: Dir "en" with no Exe gives "en\l2.exe"; an empty Dir gives just "l2.exe".
            return System.IO.Path.Combine(locale.Dir ?? string.Empty, exe);
        }

        private static ServerModel Find(List<ServerModel> servers, string id)
        {
            // An empty id matches nothing, so Resolve falls back to the first server.
            if (string.IsNullOrEmpty(id)) return null;
            foreach (ServerModel server in servers)
            {
                if (string.Equals(server.Id, id, StringComparison.OrdinalIgnoreCase)) return server;
            }
            return null;
        }

        private static ServerLocaleModel FindLocale(ServerModel server, string lang)
        {
            // An empty language matches nothing, so Resolve falls back to the first locale.
            if (string.IsNullOrEmpty(lang)) return null;
            foreach (ServerLocaleModel locale in server.Locales)
            {
                if (string.Equals(locale.Lang, lang, StringComparison.OrdinalIgnoreCase)) return locale;
            }
            return null;
        }
    }

    /// <summary>
    /// One play target, fully resolved against the feed.
    /// </summary>
    public class ServerSelection
    {
        public string ServerId { get; set; }

        public string Title { get; set; }

        /// <summary>Language code of the chosen locale.</summary>
        public string Lang { get; set; }

        /// <summary>Install directory under the server root. "" on the legacy flat layout.</summary>
        public string Dir { get; set; }

        /// <summary>The executable inside Dir, including any subdirectory.</summary>
        public string ExeRelativePath { get; set; }

        public string ClientBaseUrl { get; set; }

        public string ServerBaseUrl { get; set; }

        /// <summary>True when what was asked for did not exist and something else was chosen.</summary>
        public bool Substituted { get; set; }
    }
}
