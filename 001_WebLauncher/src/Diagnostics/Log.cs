using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace WebLauncher.Diagnostics
{
    /// <summary>
    /// File-backed launcher log.
    /// 
    /// The launcher has no console to write to, so diagnostics go through
    /// here instead. It has to stay callable from any thread, which is why
    /// writes are serialised on a private object.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// 2,097,152 bytes. With one rolled file kept, the log takes about 4 MiB at most.
        /// </summary>
        private const long MaxBytes = 2 * 1024 * 1024;

        private static string _path;

        /// <summary>
        /// Where the current file sits, or null before Initialize succeeds.
        /// </summary>
        public static string CurrentPath
        {
            get { return _path; }
        }

        /// <summary>
        /// Where the log should go: the AppData folder when nothing is
        /// configured, a rooted configured path as it stands, and a relative
        /// one under <paramref name="baseDirectory"/>.
        /// </summary>
        public static string ResolveFolder(string configured, string baseDirectory, string appDataFolder)
        {
            // Whitespace alone counts as not configured.
            if (string.IsNullOrEmpty(configured) || configured.Trim().Length == 0)
            {
                return appDataFolder;
            }

            var value = configured.Trim();

            try
            {
                if (Path.IsPathRooted(value))
                {
                    return value;
                }

                // A relative path is relative to where the program sits, so
                // a moved install and its log folder move together.
                if (string.IsNullOrEmpty(baseDirectory))
                {
                    return appDataFolder;
                }

                // GetFullPath collapses "..": "C:\App\" with "..\logs" gives "C:\logs".
                return Path.GetFullPath(Path.Combine(baseDirectory, value));
            }
            catch
            {
                // A setting must not be able to take the log down with it.
                return appDataFolder;
            }
        }

        /// <summary>
        /// Returns true when a writable file was opened. Safe to call more than
        /// once — a later call with another folder moves the file.
        /// </summary>
        public static bool Initialize(string folder)
        {
            lock (Gate)
            {
                try
                {
                    // Does nothing for an existing folder. A null or invalid folder throws and
                    // ends in the catch below.
                    Directory.CreateDirectory(folder);
                    var candidate = Path.Combine(folder, "launcher.log");

                    // Prove the folder is writable rather than discovering it on
                    // the first real write, where nothing is logged.
                    using (var probe = new FileStream(
                        candidate, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        probe.Flush();
                    }

                    _path = candidate;
                    return true;
                }
                catch
                {
                    // The log is diagnostics; it must never be the reason launch
                    // fails.
                    _path = null;
                    return false;
                }
            }
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message, Exception error)
        {
            // StackTrace is null for an exception that was never thrown.
            var detail = error == null
                ? message
                : message + " | " + error.GetType().FullName + ": " + error.Message + Environment.NewLine + error.StackTrace;

            var inner = error == null ? null : error.InnerException;
            // The inner chain is logged with type and message only, no stack.
            while (inner != null)
            {
                detail += Environment.NewLine + "caused by " + inner.GetType().FullName + ": " + inner.Message;
                inner = inner.InnerException;
            }

            Write("ERROR", detail);
        }

        /// <summary>
        /// A short per-incident id, so a reply and the log lines behind it can
        /// be matched up.
        /// 
        /// This is not the user's account id and carries no build or
        /// machine information.
        /// </summary>
        public static string NewCorrelationId()
        {
            // The first 8 hex digits of a new GUID, for example "3f9a0c12".
            return Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static void Write(string level, string message)
        {
            lock (Gate)
            {
                // Writes before Initialize are dropped, not buffered.
                var target = _path;
                if (string.IsNullOrEmpty(target))
                {
                    return;
                }

                try
                {
                    // The size is checked under the same lock before the append, so a file can
                    // pass MaxBytes by one line before it rolls.
                    Roll(target);

                    var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                        + " " + level + " " + message + Environment.NewLine;

                    File.AppendAllText(target, line, Encoding.UTF8);
                }
                catch
                {
                    // Deliberately silent: if diagnostics cannot be written there
                    // is no better place to report that than diagnostics.
                }
            }
        }

        private static void Roll(string path)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists || info.Length < MaxBytes)
                {
                    return;
                }

                var previous = path + ".1";
                if (File.Exists(previous))
                {
                    // Only one earlier generation is kept; the older one is deleted.
                    File.Delete(previous);
                }

                // If the move fails, the catch below skips the roll and writing continues in the
                // same file.
                File.Move(path, previous);
            }
            catch
            {
            }
        }

        private static readonly object Gate = new object();
    }
}
