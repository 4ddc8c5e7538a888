using System;
using WebLauncher.Diagnostics;

namespace WebLauncher.Presence
{
    /// <summary>
    /// The values the <c>Autostart</c> setting may take.
    /// </summary>
    public static class AutostartModes
    {
        public const string Off = "off";
        public const string Tray = "tray";
        public const string Window = "window";

        public static bool IsValid(string value)
        {
            return value == Off || value == Tray || value == Window;
        }

        /// <summary>
        /// <paramref name="value"/> when valid, otherwise <see cref="Off"/>.
        /// </summary>
        public static string Normalize(string value)
        {
            return IsValid(value) ? value : Off;
        }
    }

    /// <summary>
    /// Turns the <c>Autostart</c> setting into the single value GARLAVIK keeps under
    /// HKCU's Run key, and decides when to rewrite it.
    /// </summary>
    public static class AutostartRegistration
    {
        /// <summary>
        /// The Run value name.
        /// </summary>
        public const string ValueName = "GARLAVIK";

        /// <summary>The argument <see cref="AutostartModes.Tray"/> adds.</summary>
        public const string TrayArgument = "--tray";

        /// <summary>
        /// The Run value for <paramref name="mode"/>, or null when nothing should be
        /// registered. The path is quoted so an install directory containing a space
        /// still starts; an unknown mode is treated as off rather than guessed at.
        /// </summary>
        public static string BuildCommand(string mode, string exePath)
        {
            string normalized = AutostartModes.Normalize(mode);
            if (normalized == AutostartModes.Off)
            {
                return null;
            }

            if (string.IsNullOrEmpty(exePath))
            {
                // Inside Apply this throw is caught, and the method returns false.
                throw new ArgumentException("the launcher's own path is needed to register it", "exePath");
            }

            string quoted = "\"" + exePath + "\"";
            return normalized == AutostartModes.Tray ? quoted + " " + TrayArgument : quoted;
        }

        /// <summary>
        /// Keeps the "GARLAVIK" value under HKCU's Run key for this launcher's path, or
        /// removes our own value when the mode is off — except when that value names
        /// another program, which stays. Returns false when the store could not be touched.
        /// </summary>
        public static bool Reconcile(IAutostartStore store, string mode, string exePath)
        {
            if (store == null)
            {
                return false;
            }

            // Any mode that is not off goes through Apply. Only the off path here checks who owns
            // the value before deleting it.
            if (AutostartModes.Normalize(mode) != AutostartModes.Off)
            {
                return Apply(store, mode, exePath);
            }

            try
            {
                string current = store.Read();
                // A missing value, or one naming another program, is left alone and still counts
                // as success.
                if (current != null && NamesExe(current, exePath))
                {
                    store.Delete();
                    Log.Info("autostart: off, removed a Run value left for this launcher");
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("autostart: could not check the Run value: " + ex.Message);
                return false;
            }
        }

        // True when the stored command's path is this launcher's own EXE. A value that
        // names another program, or no path at all, is not ours to remove.
        private static bool NamesExe(string command, string exePath)
        {
            if (string.IsNullOrEmpty(exePath))
            {
                return false;
            }

            string trimmed = command.Trim();
            string path;
            // For a quoted command the path runs up to the closing quote, so a quoted path
            // followed by " --tray" yields just the path. With no closing quote, the rest of the
            // string is taken.
            if (trimmed.StartsWith("\"", StringComparison.Ordinal))
            {
                int close = trimmed.IndexOf('"', 1);
                path = close < 0 ? trimmed.Substring(1) : trimmed.Substring(1, close - 1);
            }
            else
            {
                // An unquoted command is cut at the first " --". A path that has a space but no
                // such argument is compared whole.
                int argumentAt = trimmed.IndexOf(" --", StringComparison.Ordinal);
                path = argumentAt < 0 ? trimmed : trimmed.Substring(0, argumentAt);
            }

            // Compared ignoring case, as Windows paths are.
            return string.Equals(path.Trim(), exePath.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static bool Apply(IAutostartStore store, string mode, string exePath)
        {
            if (store == null)
            {
                return false;
            }

            try
            {
                string command = BuildCommand(mode, exePath);
                if (command == null)
                {
                    // Unlike Reconcile, this deletes the value without checking which program it
                    // names.
                    store.Delete();
                    Log.Info("autostart: off, no Run value");
                    return true;
                }

                // An identical value is not rewritten, so a repeated call leaves the store
                // untouched.
                if (string.Equals(store.Read(), command, StringComparison.Ordinal))
                {
                    return true;
                }

                store.Write(command);
                Log.Info("autostart: Run value " + ValueName + " = " + command);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("autostart: could not update the Run value for " +
                         AutostartModes.Normalize(mode) + ": " + ex.Message);
                return false;
            }
        }
    }
}
