/*
 * Reads and writes a small text file holding a "version=" line and an "attempts=" line. Read
 * returns null when the path is empty or missing, when either key is absent, unparseable or
 * negative, or when reading throws. Write creates the folder if needed and overwrites the whole
 * file. It reports failure by returning false rather than throwing.
 */
using System;
using System.Globalization;
using System.IO;

namespace WebLauncher.Updating
{
    /// <summary>
    /// Persistent record of a staged launcher update: the version it carries and how many
    /// times this install has tried to apply it. Written by the fetcher once staging has
    /// completed; consumed by the apply step in the next start.
    /// </summary>
    public class LauncherUpdateMarker
    {
        private const string VersionKey = "version=";
        private const string AttemptsKey = "attempts=";

        public int Version { get; private set; }
        public int Attempts { get; private set; }

        public static LauncherUpdateMarker Read(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return null;
                }

                // A value of -1 marks a key not yet seen. A later line with the same key
                // overwrites an earlier one, so the last occurrence wins.
                int version = -1;
                int attempts = -1;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.StartsWith(VersionKey, StringComparison.OrdinalIgnoreCase))
                    {
                        version = ParseOrMinusOne(line.Substring(VersionKey.Length));
                    }
                    else if (line.StartsWith(AttemptsKey, StringComparison.OrdinalIgnoreCase))
                    {
                        attempts = ParseOrMinusOne(line.Substring(AttemptsKey.Length));
                    }
                }

                // Both keys are required. For example, a file with only "version=10" yields null,
                // which the startup apply step treats the same as having no marker.
                if (version < 0 || attempts < 0)
                {
                    return null;
                }

                return new LauncherUpdateMarker { Version = version, Attempts = attempts };
            }
            catch
            {
                return null;
            }
        }

        public static bool Write(string path, int version, int attempts)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Invariant-culture digits keep the file parseable by Read on any locale. For
                // example, version 10 with attempts 1 writes the lines "version=10" and
                // "attempts=1".
                File.WriteAllText(path,
                    VersionKey + version.ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
                    AttemptsKey + attempts.ToString(CultureInfo.InvariantCulture) + Environment.NewLine);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static int ParseOrMinusOne(string value)
        {
            int result;
            // Surrounding spaces are trimmed first. Input such as "abc", or a value too large for
            // an int such as "99999999999", gives -1, and Read then rejects the file.
            return int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result)
                ? result : -1;
        }
    }
}
