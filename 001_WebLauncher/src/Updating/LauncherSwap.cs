using System;
using System.Collections.Generic;
using System.IO;
using WebLauncher.Diagnostics;
using WebLauncher.HashCalc;

namespace WebLauncher.Updating
{
    /// <summary>
    /// Applies a staged launcher update by merging it into the install root.
    ///
    /// A file being replaced is renamed aside to <name>.old, then the new one is copied into
    /// position. Leftover .old files are swept on a later start.
    /// </summary>
    public static class LauncherSwap
    {
        private const string OldSuffix = ".old";
        private const string ExeName = "GARLAVIK.exe";
        private const string ConfigName = "GARLAVIK.exe.config";
        private const string OwnFolder = "launcher";
        private const string LogName = "launcher.log";
        private const string LegacyFolder = "runtimes";
        private const string PlacedRootNamesPath = "launcher\\update\\placed";

        /// <summary>
        /// The libraries that older launchers kept at the install-folder root; apply retires them
        /// once the replacement set has been placed.
        /// </summary>
        public static string[] LegacyRootNames
        {
            get
            {
                // This returns a copy, so callers cannot change the list that apply retires.
                return (string[])Legacy.Clone();
            }
        }

        /// <summary>
        /// The folder older launchers kept their runtimes in at the root.
        /// </summary>
        public static string LegacyRootFolder
        {
            get
            {
                return LegacyFolder;
            }
        }

        /// <summary>
        /// Merges staged files into the install root. Returns true when the staging folder
        /// was present and every merged file is in place; false when nothing was staged, the
        /// staging lacks the launcher executable, or the merge failed.
        /// </summary>
        public static bool Apply(string installRoot, string stagingRoot)
        {
            try
            {
                if (!Directory.Exists(stagingRoot))
                {
                    Log.Warn("selfupdate: nothing staged at " + stagingRoot);
                    return false;
                }

                HashSet<string> staged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string full in Directory.GetFiles(stagingRoot, "*", SearchOption.AllDirectories))
                {
                    // Keys are relative to the staging root, for example launcher\x.dll, and
                    // compared without case. They are reused unchanged against the install root.
                    string relative = full.Substring(stagingRoot.Length).TrimStart(Path.DirectorySeparatorChar);
                    staged.Add(relative);
                }

                // A staging folder without the launcher executable is never a complete
                // replacement set.
                if (staged.Count == 0 || !staged.Contains(ExeName))
                {
                    Log.Warn("selfupdate: staging at " + stagingRoot + " has no " + ExeName
                        + "; refusing to apply an incomplete update");
                    return false;
                }

                // Files are placed one at a time. The first file that cannot be placed stops the
                // apply, and files placed before it stay placed.
                foreach (string relative in staged)
                {
                    if (!PlaceFile(Path.Combine(stagingRoot, relative), Path.Combine(installRoot, relative)))
                    {
                        return false;
                    }
                }

                // Files under launcher\ that the replacement set does not carry are moved aside.
                RetireDroppedFiles(installRoot, staged);

                // Retiring runs only after every staged file is in place, so a failed placement
                // never removes anything. A throwing rename in RetireDroppedFiles reaches the
                // outer catch and makes Apply return false.
                RetireLegacyRootFiles(installRoot, staged);
                RetireLegacyRootFolder(installRoot, staged);

                // What is at the root now, so the next sweep knows which .old files to look for.
                RecordPlacedRootNames(installRoot, staged);

                return true;
            }
            catch (Exception ex)
            {
                Log.Error("selfupdate: the swap failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Removes leftover <name>.old files from a previous update - under the launcher folder
        /// (except its update folder) and for every root name the last apply recorded, the
        /// launcher executable and the legacy names. Leftovers that are still held simply stay
        /// until the next start.
        /// </summary>
        public static void CleanOldFiles(string installRoot)
        {
            try
            {
                string ownFolder = Path.Combine(installRoot, OwnFolder);
                if (Directory.Exists(ownFolder))
                {
                    // The update folder is skipped because the staging tree lives under it.
                    foreach (string oldFile in SafeEnumerateFiles(ownFolder, "*" + OldSuffix))
                    {
                        if (IsUnderUpdateFolder(installRoot, oldFile))
                        {
                            continue;
                        }
                        DeleteIfOrphaned(oldFile);
                    }
                }

                // Root .old files are looked up by name only. The install root itself is never
                // listed.
                foreach (string name in RootOldCandidates(installRoot))
                {
                    DeleteIfOrphaned(Path.Combine(installRoot, name + OldSuffix));
                }
            }
            catch (Exception ex)
            {
                Log.Warn("selfupdate: could not sweep old files: " + ex.Message);
            }
        }

        /// <summary>
        /// Every root file name whose obsolete copy the next <see cref="CleanOldFiles"/> should
        /// look for.
        /// </summary>
        private static IEnumerable<string> RootOldCandidates(string installRoot)
        {
            // The last record is joined with the exe name and the legacy list, so a missing record
            // still sweeps those names.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string placed in ReadPlacedRootNames(installRoot))
            {
                names.Add(placed);
            }
            names.Add(ExeName);
            foreach (string legacy in Legacy)
            {
                names.Add(legacy);
            }
            return names;
        }

        private static readonly string[] Legacy = new string[]
        {
            "Newtonsoft.Json.dll",
            "Microsoft.Web.WebView2.Core.dll",
            "Microsoft.Web.WebView2.WinForms.dll",
            "Microsoft.Web.WebView2.Wpf.dll"
        };

        /// <summary>
        /// Records the root file names the staged set placed, plus the legacy list, so a later
        /// sweep can find their .old copies.
        ///
        /// Best effort: a failure here costs the next sweep's tidiness, never a launch.
        /// </summary>
        private static void RecordPlacedRootNames(string installRoot, HashSet<string> staged)
        {
            try
            {
                // The config is left out because PlaceFile never replaces it, so it never has a
                // .old copy.
                List<string> names = new List<string>();
                foreach (string relative in staged)
                {
                    if (IsRootName(relative) && !IsConfig(relative))
                    {
                        names.Add(relative);
                    }
                }
                foreach (string legacy in Legacy)
                {
                    names.Add(legacy);
                }

                string path = Path.Combine(installRoot, PlacedRootNamesPath);
                string folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                // The record holds one bare name per line. ReadPlacedRootNames drops any line that
                // is not a bare name.
                File.WriteAllLines(path, names.ToArray());
            }
            catch (Exception ex)
            {
                Log.Warn("selfupdate: could not record what was placed at the root: " + ex.Message);
            }
        }

        /// <summary>
        /// What the last apply recorded as placed at the install root; empty when it never ran or
        /// its record is unreadable.
        /// </summary>
        private static IEnumerable<string> ReadPlacedRootNames(string installRoot)
        {
            List<string> names = new List<string>();
            try
            {
                string path = Path.Combine(installRoot, PlacedRootNamesPath);
                if (!File.Exists(path))
                {
                    return names;
                }
                foreach (string line in File.ReadAllLines(path))
                {
                    string name = line.Trim();
                    // Lines are trimmed and filtered through IsRootName, so a path in the record
                    // never leads to a delete outside the root.
                    if (IsRootName(name))
                    {
                        names.Add(name);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("selfupdate: could not read what the last apply placed: " + ex.Message);
            }
            return names;
        }

        /// <summary>
        /// True only for a bare file name: a path would let a malformed record reach past the
        /// install root.
        /// </summary>
        private static bool IsRootName(string relative)
        {
            if (string.IsNullOrEmpty(relative))
            {
                return false;
            }
            if (relative.IndexOf(Path.DirectorySeparatorChar) >= 0
                || relative.IndexOf(Path.AltDirectorySeparatorChar) >= 0)
            {
                return false;
            }
            // On Windows the volume separator is ':', which rules out names like "C:x".
            if (relative.IndexOf(Path.VolumeSeparatorChar) >= 0 || relative == "." || relative == "..")
            {
                return false;
            }
            // Final check that GetFileName strips nothing from the name.
            return string.Equals(relative, Path.GetFileName(relative), StringComparison.Ordinal);
        }

        /// <summary>
        /// True when <paramref name="path"/> is inside the <c>launcher\update</c> folder.
        /// </summary>
        private static bool IsUnderUpdateFolder(string installRoot, string path)
        {
            string suffix = Path.Combine(OwnFolder, "update");
            string suffixPath = suffix.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? suffix
                : suffix + Path.DirectorySeparatorChar;
            return path.StartsWith(Path.Combine(installRoot, suffixPath), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A .old whose original name is missing may be the only copy left, for example after a
        /// failed RestoreAside, so it is kept.
        /// </summary>
        private static void DeleteIfOrphaned(string oldPath)
        {
            if (!File.Exists(oldPath))
            {
                return;
            }

            // Only when the live replacement is back at the original name.
            if (!File.Exists(oldPath.Substring(0, oldPath.Length - OldSuffix.Length)))
            {
                return;
            }

            try
            {
                File.Delete(oldPath);
            }
            catch
            {
                // Still held by a process; swept on a later start.
            }
        }

        /// <summary>
        /// Returns true when the file is in place or deliberately skipped. Returns false only after
        /// a failed placement, with the previous file put back if it had been moved aside.
        /// </summary>
        private static bool PlaceFile(string source, string destination)
        {
            // The launcher's config is never replaced.
            if (IsConfig(destination))
            {
                return true;
            }

            // A destination that already carries the staged bytes is already in place.
            if (File.Exists(destination) && SameContent(source, destination))
            {
                return true;
            }

            // This stays false if RenameAside itself throws, so a failed rename never triggers a
            // restore.
            bool movedAside = false;
            try
            {
                string folder = Path.GetDirectoryName(destination);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                // A locked root file (the running GARLAVIK.exe) cannot be overwritten.
                // Rename the old one aside so the new file can take its place.
                movedAside = RenameAside(destination);
                // Overwrite is off. RenameAside has already cleared the destination, so a file
                // appearing here in the meantime makes the copy fail rather than be overwritten.
                File.Copy(source, destination, false);
                return true;
            }
            catch (Exception ex)
            {
                // The destination was moved aside but the copy failed - put the aside copy back.
                if (movedAside)
                {
                    RestoreAside(destination);
                }
                Log.Error("selfupdate: could not place " + Path.GetFileName(destination), ex);
                return false;
            }
        }

        /// <summary>
        /// Puts back a <c>.old</c> copy whose replacement could not be copied in, so a failed
        /// apply leaves the previous file where it was rather than renamed away.
        /// </summary>
        private static void RestoreAside(string destination)
        {
            string oldPath = destination + OldSuffix;
            if (!File.Exists(oldPath))
            {
                return;
            }
            try
            {
                // File.Move does not overwrite, so a partial copy at the destination is deleted
                // first.
                if (File.Exists(destination))
                {
                    File.Delete(destination);
                }
                File.Move(oldPath, destination);
            }
            catch
            {
                // The .old sweep catches anything left behind.
            }
        }

        /// <summary>
        /// Sets aside files under the launcher folder that this update's set does not carry,
        /// skipping .old files, the update folder, the config and the log.
        /// </summary>
        private static void RetireDroppedFiles(string installRoot, HashSet<string> staged)
        {
            string ownFolder = Path.Combine(installRoot, OwnFolder);
            if (!Directory.Exists(ownFolder))
            {
                return;
            }

            foreach (string full in SafeEnumerateFiles(ownFolder, "*"))
            {
                // The .old files, the update folder, the config and the logs are never retired
                // here.
                if (full.EndsWith(OldSuffix, StringComparison.OrdinalIgnoreCase)
                    || IsUnderUpdateFolder(installRoot, full)
                    || IsConfig(full)
                    || IsLog(full))
                {
                    continue;
                }
                // The path is made relative to the install root, for example launcher\x.dll, to
                // match the staging keys.
                string relative = full.Substring(installRoot.Length).TrimStart(Path.DirectorySeparatorChar);
                if (staged.Contains(relative))
                {
                    continue;
                }
                // A rename that fails throws out of here, and the whole Apply then reports false.
                RenameAside(full);
            }
        }

        /// <summary>
        /// Retires the legacy copies at the root that the staged set does not carry.
        /// </summary>
        private static void RetireLegacyRootFiles(string installRoot, HashSet<string> staged)
        {
            foreach (string legacy in Legacy)
            {
                if (staged.Contains(legacy))
                {
                    continue;
                }
                string path = Path.Combine(installRoot, legacy);
                if (File.Exists(path))
                {
                    RenameAside(path);
                }
            }
        }

        /// <summary>
        /// Renames the legacy runtimes folder at the root aside, unless the staged set places
        /// anything into it.
        /// </summary>
        private static void RetireLegacyRootFolder(string installRoot, HashSet<string> staged)
        {
            foreach (string relative in staged)
            {
                // Example: a staged runtimes\a.dll keeps the folder in place.
                if (relative.StartsWith(LegacyFolder + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            string folder = Path.Combine(installRoot, LegacyFolder);
            if (!Directory.Exists(folder))
            {
                return;
            }

            string retired = folder + OldSuffix;
            try
            {
                // Directory.Move fails when the target exists, so an earlier runtimes.old is
                // removed first.
                if (Directory.Exists(retired))
                {
                    Directory.Delete(retired, true);
                }
                Directory.Move(folder, retired);
                Log.Info("selfupdate: retired the flat layout's " + LegacyFolder + "\\ at the root");
            }
            catch (Exception ex)
            {
                Log.Warn("selfupdate: could not retire " + folder + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Moves a file aside by renaming it with a .old suffix. Returns true when the file was
        /// moved, false when it did not exist. Throws when the move fails.
        /// </summary>
        private static bool RenameAside(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }

            string retired = path + OldSuffix;
            try
            {
                // Retire any previous copy first: File.Move does not overwrite.
                if (File.Exists(retired))
                {
                    File.Delete(retired);
                }
            }
            catch
            {
                // Still held - the Move will fail and the caller reports it.
            }

            // This throws when the file is held or an undeletable .old remains. PlaceFile catches
            // it, while the two retire loops let it reach Apply's catch.
            File.Move(path, retired);
            return true;
        }

        private static bool SameContent(string left, string right)
        {
            try
            {
                // Content is compared by CRC32. Any read error answers false, so the file is
                // placed again.
                Crc32 crc = new Crc32();
                return string.Equals(crc.Get(left), crc.Get(right), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsConfig(string path)
        {
            return string.Equals(Path.GetFileName(path), ConfigName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The launcher log and its rolled copies are left alone by the dropped-file retire.
        /// </summary>
        private static bool IsLog(string path)
        {
            string name = Path.GetFileName(path);
            // This matches launcher.log and rolled copies such as launcher.log.1.
            return string.Equals(name, LogName, StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(LogName + ".", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Enumerates files under root, skipping reparse points (NTFS junctions, symlinks)
        /// at every level, so a file reached through a link cannot escape the install root.
        /// </summary>
        private static List<string> SafeEnumerateFiles(string root, string pattern)
        {
            List<string> results = new List<string>();
            CollectFiles(root, pattern, results);
            return results;
        }

        private static void CollectFiles(string directory, string pattern, List<string> results)
        {
            try
            {
                // A folder that cannot be listed is skipped along with everything beneath it.
                results.AddRange(Directory.GetFiles(directory, pattern, SearchOption.TopDirectoryOnly));
            }
            catch (Exception ex)
            {
                Log.Warn("selfupdate: could not list " + directory + ": " + ex.Message);
                return;
            }

            string[] subdirs;
            try
            {
                subdirs = Directory.GetDirectories(directory);
            }
            catch (Exception ex)
            {
                Log.Warn("selfupdate: could not list subfolders of " + directory + ": " + ex.Message);
                return;
            }

            foreach (string sub in subdirs)
            {
                FileAttributes attrs;
                try
                {
                    attrs = File.GetAttributes(sub);
                }
                catch (Exception ex)
                {
                    Log.Warn("selfupdate: could not inspect " + sub + ": " + ex.Message);
                    continue;
                }
                // Reparse directories are not followed. Files directly in a listed folder are
                // still included.
                if ((attrs & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                {
                    continue;
                }
                CollectFiles(sub, pattern, results);
            }
        }
    }
}
