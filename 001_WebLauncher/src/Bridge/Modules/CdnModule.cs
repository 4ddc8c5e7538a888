/*
 * Serves the page's mirror list, a background speed test across the mirrors, and the user's choice
 * of pinned mirror. Rows combine the router's mirrors, the mirror the router is using now, the
 * pinned id and any speed CdnStats remembers. List and measure both return that row shape. Measure
 * is refused while a download runs, when there is no server base, or when the base is absolute.
 * Otherwise it claims the _measuring flag and answers at once, while a task probes each mirror in
 * turn and sends one cdn/measured event per mirror. Pin checks an id against the mirrors, keeps it
 * in memory and passes it to the save callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WebLauncher.DataContractModels;
using WebLauncher.Diagnostics;
using WebLauncher.Models;
using WebLauncher.UtillsClasses;
using WebLauncher.Updating;

namespace WebLauncher.Bridge.Modules
{
    /// <summary>
    /// The mirror list and its numbers.
    /// </summary>
    /// <remarks>
    /// <c>measure</c> answers at once and reports per mirror on the wire afterwards, so the shell is
    /// not held for the length of the test.
    /// </remarks>
    public class CdnModule : IBridgeModule
    {
        private readonly ILauncherContext _context;
        /// <summary>
        /// Asked on every measure request; true means a download holds the connection, and the
        /// sweep is refused.
        /// </summary>
        private readonly Func<bool> _isBusy;
        /// <summary>
        /// Receives the new pinned id, or null when the pin is cleared.
        /// </summary>
        private readonly Action<string> _save;
        private readonly IBridgeEvents _events;

        /// <summary>
        /// 0 when idle and 1 while a sweep runs. Measure sets it by compare-exchange, and the sweep
        /// task's finally block puts it back to 0, so two sweeps never overlap.
        /// </summary>
        private int _measuring;
        /// <summary>
        /// Starts from the stored setting and changes only through Pin. It is compared with mirror
        /// ids without regard to case.
        /// </summary>
        private string _pinnedId;

        public string Domain { get { return "cdn"; } }

        public CdnModule(ILauncherContext context, Func<bool> isBusy, Action<string> save, IBridgeEvents events)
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
            if (events == null)
            {
                throw new ArgumentNullException("events");
            }
            _context = context;
            _isBusy = isBusy;
            _save = save;
            _events = events;
            // Read once here; after that, Pin updates this field directly and the setting is not
            // read again.
            _pinnedId = LauncherSettings.ResolvePinnedCdn();
        }

        public object Invoke(string action, JObject args)
        {
            switch (action)
            {
                case "list": return List();
                case "measure": return Measure();
                case "pin": return Pin(args);
                default: throw new BridgeException("unknown_action", action);
            }
        }

        private object List()
        {
            return new { servers = Rows() };
        }

        private List<object> Rows()
        {
            CdnRouter router = _context.Router;
            // When there is no router or no current mirror, no row is marked selected.
            string current = router != null && router.Current != null ? router.Current.Id : null;

            var rows = new List<object>();
            foreach (CdnMirror mirror in Mirrors())
            {
                // The speed remembered for this mirror from earlier transfers, if any.
                long passive = CdnStats.Read(mirror.Id);
                // Speeds are kept in bytes per second and shown as megabytes per second to two
                // decimals, so 3145728 B/s becomes 3.0 and 1500000 becomes 1.43. A mirror with no
                // remembered speed gets null for both speed and measured. pingMs and status are
                // never filled here; only the measured events carry them.
                rows.Add(new
                {
                    id = mirror.Id,
                    title = mirror.Title,
                    selected = string.Equals(mirror.Id, current, StringComparison.OrdinalIgnoreCase),
                    pinned = string.Equals(mirror.Id, _pinnedId, StringComparison.OrdinalIgnoreCase),
                    status = "unknown",
                    mbPerSecond = passive > 0 ? (object)Math.Round(passive / (1024.0 * 1024.0), 2) : null,
                    pingMs = (object)null,
                    measured = passive > 0 ? "passive" : null
                });
            }
            return rows;
        }

        /// <summary>The mirrors the router knows, or an empty list when there is no router.</summary>
        private IList<CdnMirror> Mirrors()
        {
            CdnRouter router = _context.Router;
            // Returns a fresh empty list when there is no router, so callers can enumerate it
            // without a null check.
            return router != null ? router.Mirrors : new List<CdnMirror>();
        }

        private object Measure()
        {
            // The cheap checks run first and the flag is claimed last, so a refused request never
            // leaves _measuring set.
            if (_isBusy())
            {
                // A test through the same connection as a download would read both slower.
                throw new BridgeException("busy", "a download is running; measuring would compete with it for the connection");
            }

            string serverBase = ResolveServerBase();
            if (string.IsNullOrEmpty(serverBase))
            {
                throw new BridgeException("no_feed", "there is nothing to measure against yet");
            }

            // Measuring a single base makes no sense when it is absolute - there is nothing to choose.
            if (CdnRouter.IsAbsolute(serverBase))
            {
                throw new BridgeException("not_mirrored", "this feed's files are not split across mirrors, so there is nothing to compare");
            }

            // One sweep at a time.
            if (Interlocked.CompareExchange(ref _measuring, 1, 0) != 0)
            {
                throw new BridgeException("busy", "a measurement is already running");
            }

            // Runs on a pool thread. The caller already has its reply by the time probing starts,
            // so every result reaches the page only as an event.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Latency dominates a small object, so the sample is the largest file in the manifest.
                    string relativePath = LargestArchivePath(serverBase);
                    if (string.IsNullOrEmpty(relativePath))
                    {
                        // Returning here still passes through the finally block, so the flag is
                        // released.
                        Log.Warn("cdn: nothing to measure against - the manifest named no files");
                        return;
                    }

                    foreach (CdnMirror mirror in Mirrors())
                    {
                        // Mirrors are probed one after another with no usable token, so once a
                        // sweep starts it runs to the end.
                        CdnProbeResult result = CdnProbe.Measure(mirror, relativePath, System.Threading.CancellationToken.None);
                        if (result.Ok)
                        {
                            // Only a successful probe updates the remembered speed; a blocked
                            // mirror keeps whatever number it had before.
                            CdnStats.Record(mirror.Id, result.BytesPerSecond);
                        }
                        // One event goes out per mirror whether or not the probe worked. A failed
                        // probe reads as blocked, with null speed and ping, and carries its error.
                        _events.Send("cdn/measured", new
                        {
                            id = result.Id,
                            ok = result.Ok,
                            mbPerSecond = result.Ok ? (object)Math.Round(result.BytesPerSecond / (1024.0 * 1024.0), 2) : null,
                            pingMs = result.Ok ? (object)result.PingMs : null,
                            status = result.Ok ? "ok" : "blocked",
                            error = result.Error
                        });
                    }
                }
                catch (Exception error)
                {
                    Log.Warn("cdn: the measurement sweep failed: " + error.Message);
                }
                finally
                {
                    Interlocked.Exchange(ref _measuring, 0);
                }
            });

            // Already in the row shape, so the sweep just started is on the page at once - including
            // anything remembered, which reads as a number rather than "unknown".
            return new { measuring = true, servers = Rows() };
        }

        private string ResolveServerBase()
        {
            UpdateTarget target = _context.Target;
            // With no update target, the patch base URL is used instead. Either may be null or
            // empty, which Measure reports as no_feed.
            return target == null ? _context.PatchBaseUrl : target.ServerBaseUrl;
        }

        /// <summary>Relative path of the largest archive the manifest names, or null when it names none.</summary>
        private string LargestArchivePath(string serverBase)
        {
            try
            {
                // The manifest is fetched through the router from the server base. Any exception,
                // including one from this fetch, lands in the catch and yields null.
                UpdateInfoModel info = DownloadUtills.GetUpdateInfo(_context.Router, serverBase);
                FolderModel folder = info == null ? null : info.Folder;
                if (folder == null)
                {
                    return null;
                }

                FileModel largest = null;
                foreach (FileModel file in UpdateUtills.GetAllFileInfos(folder, UpdateTypes.Full, folder.Name))
                {
                    // Only a strictly larger size replaces the current pick, so among equal sizes
                    // the first one listed is kept: sizes 5, 9, 9 pick the first 9.
                    if (largest == null || file.Size > largest.Size)
                    {
                        largest = file;
                    }
                }
                if (largest == null)
                {
                    return null;
                }

                // The file's archive under the server base.
                return Path.Combine(serverBase, largest.Path, largest.Name + ".zip");
            }
            catch (Exception error)
            {
                Log.Warn("cdn: could not choose a file to measure with: " + error.Message);
                return null;
            }
        }

        private object Pin(JObject args)
        {
            JToken token = args == null ? null : args["id"];
            // A missing args object, a missing id or a JSON null all clear the pin. Any other
            // token is turned into text.
            string id = token == null || token.Type == JTokenType.Null ? null : token.ToString();

            // An empty string skips the check and clears the pin, just like null.
            if (!string.IsNullOrEmpty(id) && !Known(id))
            {
                throw new BridgeException("unknown_mirror", "no mirror has that id");
            }

            _pinnedId = id;
            // The callback gets the same value the field now holds, null included.
            _save(id);
            return new { pinned = id };
        }

        private bool Known(string id)
        {
            // Compares without regard to case, the same way Rows marks a mirror pinned or
            // selected.
            foreach (CdnMirror mirror in Mirrors())
            {
                if (string.Equals(mirror.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
