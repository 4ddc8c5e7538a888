using System;
using System.Collections.Generic;
using WebLauncher.Diagnostics;
using WebLauncher.UtillsClasses;

namespace WebLauncher.Updating
{
    /// <summary>
    /// Decides which mirror a session's downloads use, and steps to the next one when the current one
    /// becomes unusable.
    ///
    /// The order is: the user's own pin, then the last one that worked, then the rest in catalogue
    /// order.
    /// </summary>
    public class CdnRouter
    {
        private readonly List<CdnMirror> _candidates;
        private readonly bool _pinned;
        private readonly object _gate = new object();
        private int _index;

        /// <summary>
        /// A pin or last-good id that names no mirror is skipped. A null or empty list gives a
        /// router with no current mirror, where TryAdvance always answers false.
        /// </summary>
        public CdnRouter(IList<CdnMirror> mirrors, string pinnedId, string lastGoodId)
        {
            _candidates = Order(mirrors, pinnedId, lastGoodId);
            // IsPinned is true only when the pinned id matches a mirror in the list, so an unknown
            // pin leaves the router unpinned.
            _pinned = !string.IsNullOrEmpty(pinnedId) && Contains(mirrors, pinnedId);
            _index = 0;
            RemembersSuccess = true;
        }

        /// <summary>Whether a mirror that carries a session through is kept as the one to try first next time.</summary>
        public bool RemembersSuccess { get; set; }

        /// <summary>The router a launch starts with: every mirror, pin first, then the last that worked.</summary>
        public static CdnRouter Automatic()
        {
            return new CdnRouter(CdnCatalog.Mirrors(), LauncherSettings.ResolvePinnedCdn(),
                                 LauncherSettings.ResolveLastGoodCdn());
        }

        /// <summary>
        /// Whether there is nothing to route through - a catalogue with no usable entry.
        /// </summary>
        public static bool IsUnusable(IList<CdnMirror> mirrors)
        {
            return mirrors == null || mirrors.Count == 0;
        }

        /// <summary>
        /// The mirror this session is on.
        /// </summary>
        public CdnMirror Current
        {
            get
            {
                lock (_gate)
                {
                    return CurrentUnlocked();
                }
            }
        }

        public IList<CdnMirror> Mirrors
        {
            get
            {
                lock (_gate)
                {
                    // This returns a copy, so callers cannot reorder or change the router's own
                    // list.
                    return new List<CdnMirror>(_candidates);
                }
            }
        }

        public bool IsPinned { get { return _pinned; } }

        /// <summary>Resolves a relative path against the current mirror's base.</summary>
        public string Resolve(string path)
        {
            return Resolve(Current, path);
        }

        /// <summary>
        /// Resolves against a specific mirror rather than asking for the current one again, so a step
        /// that happens between two reads cannot mix hosts in one path.
        /// </summary>
        public string Resolve(CdnMirror mirror, string path)
        {
            // Empty and absolute paths come back untouched. Without a mirror base, a relative path
            // is also returned as given.
            if (string.IsNullOrEmpty(path) || IsAbsolute(path))
            {
                return path;
            }
            if (mirror == null || string.IsNullOrEmpty(mirror.Base))
            {
                return path;
            }
            return System.IO.Path.Combine(mirror.Base, path);
        }

        /// <summary>
        /// Whether a manifest path is already an address rather than a place on the mirror: an http
        /// or https address, or a local path.
        /// </summary>
        internal static bool IsAbsolute(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return UpdateSource.IsLocal(path);
        }

        /// <summary>
        /// Steps to the next mirror. Returns whether there is one - false means no mirror is left.
        ///
        /// The argument is the mirror the failing request was started on. A report for a mirror the
        /// router has already left moves nothing: the new one has not been tried for anything yet.
        /// </summary>
        public bool TryAdvance(CdnMirror from, string reason)
        {
            lock (_gate)
            {
                CdnMirror current = CurrentUnlocked();
                // Another request has already moved the router off the reported mirror. Answering
                // true lets the caller retry on the current mirror without skipping it. A null
                // mirror always advances.
                if (from != null && current != null
                    && !string.Equals(from.Id, current.Id, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // With three candidates, index 2 is the last one. On an empty list the test reads
                // 0 >= -1 and also holds, so nothing is left.
                if (_index >= _candidates.Count - 1)
                {
                    Log.Warn("cdn: no mirror left after '" + Name(current) + "' (" + reason + ")");
                    return false;
                }
                _index++;
                // CurrentUnlocked now reads the new index, because the lock is already held.
                Log.Info("cdn: leaving '" + Name(current) + "' for '" + Name(CurrentUnlocked()) + "' (" + reason + ")");
                return true;
            }
        }

        /// <summary>
        /// Records the session's mirror as the last good one so the next session starts there,
        /// unless <see cref="RemembersSuccess"/> is off.
        /// </summary>
        public void RecordSuccess()
        {
            if (!RemembersSuccess)
            {
                return;
            }
            // Current takes the lock only for the read. The setting is saved outside it.
            CdnMirror mirror = Current;
            if (mirror != null)
            {
                LauncherSettings.SaveLastGoodCdn(mirror.Id);
            }
        }

        private CdnMirror CurrentUnlocked()
        {
            if (_candidates.Count == 0)
            {
                return null;
            }
            // Math.Min keeps the read inside the list even if _index were past its end.
            return _candidates[Math.Min(_index, _candidates.Count - 1)];
        }

        private static string Name(CdnMirror mirror)
        {
            return mirror == null ? "(none)" : mirror.Id;
        }

        private static bool Contains(IList<CdnMirror> mirrors, string id)
        {
            if (mirrors == null)
            {
                return false;
            }
            foreach (CdnMirror mirror in mirrors)
            {
                if (mirror != null && string.Equals(mirror.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Example: catalogue A, B, C with pin C and last good C gives C, A, B. Null entries are
        /// dropped, and a repeated id keeps its first entry.
        /// </summary>
        private static List<CdnMirror> Order(IList<CdnMirror> mirrors, string pinnedId, string lastGoodId)
        {
            List<CdnMirror> ordered = new List<CdnMirror>();
            if (mirrors == null)
            {
                return ordered;
            }

            AddById(ordered, mirrors, pinnedId);
            AddById(ordered, mirrors, lastGoodId);
            foreach (CdnMirror mirror in mirrors)
            {
                if (mirror != null && !Contains(ordered, mirror.Id))
                {
                    ordered.Add(mirror);
                }
            }
            return ordered;
        }

        private static void AddById(List<CdnMirror> ordered, IList<CdnMirror> mirrors, string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            foreach (CdnMirror mirror in mirrors)
            {
                // Only the first matching mirror is added, and only if the pin has not already
                // placed it.
                if (mirror != null && string.Equals(mirror.Id, id, StringComparison.OrdinalIgnoreCase)
                    && !Contains(ordered, mirror.Id))
                {
                    ordered.Add(mirror);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// How fast each mirror has been keeping up with a session, kept in a small file on disk.
    ///
    /// Nothing here is read from the network: a number is only written once a mirror has actually
    /// carried bytes.
    /// </summary>
    public static class CdnStats
    {
        /// <summary>
        /// Figures are stored as a JSON object of mirror id to bytes per second.
        /// </summary>
        private const string FileName = "cdn-stats.json";

        private static string _path;

        public static void Initialize(string folder)
        {
            // A null or empty folder leaves _path null. Record then does nothing and Read answers
            // zero.
            _path = string.IsNullOrEmpty(folder) ? null : System.IO.Path.Combine(folder, FileName);
        }

        /// <summary>Remembers the throughput a mirror actually sustained during a session.</summary>
        public static void Record(string mirrorId, long bytesPerSecond)
        {
            if (string.IsNullOrEmpty(mirrorId) || bytesPerSecond <= 0 || string.IsNullOrEmpty(_path))
            {
                return;
            }

            try
            {
                // If the file is unreadable, ReadAll returns an empty map, so this write keeps
                // only this mirror's figure.
                Dictionary<string, long> all = ReadAll();
                // The latest figure replaces any earlier one for the mirror. Nothing is averaged.
                all[mirrorId] = bytesPerSecond;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path));
                System.IO.File.WriteAllText(_path, Newtonsoft.Json.JsonConvert.SerializeObject(all));
            }
            catch (Exception ex)
            {
                Log.Warn("cdn: could not record statistics: " + ex.Message);
            }
        }

        /// <summary>
        /// Throughput a mirror has been observed sustaining, in bytes per second. Zero when it has
        /// never carried a session on this machine - the caller decides what a new mirror is worth.
        /// </summary>
        public static long Read(string mirrorId)
        {
            if (string.IsNullOrEmpty(mirrorId))
            {
                return 0;
            }
            long value;
            return ReadAll().TryGetValue(mirrorId, out value) ? value : 0;
        }

        private static Dictionary<string, long> ReadAll()
        {
            if (string.IsNullOrEmpty(_path))
            {
                return new Dictionary<string, long>();
            }
            try
            {
                if (!System.IO.File.Exists(_path))
                {
                    return new Dictionary<string, long>();
                }
                Dictionary<string, long> all = Newtonsoft.Json.JsonConvert
                    .DeserializeObject<Dictionary<string, long>>(System.IO.File.ReadAllText(_path));
                // A file holding JSON null deserializes to null, which is treated as empty.
                return all ?? new Dictionary<string, long>();
            }
            catch (Exception ex)
            {
                Log.Warn("cdn: statistics unreadable, starting over: " + ex.Message);
                return new Dictionary<string, long>();
            }
        }
    }
}
