using System;
using System.Reflection;

namespace WebLauncher.Diagnostics
{
    /// <summary>
    /// What made this exe, read from the assembly's informational version,
    /// which has the form "version+commit", with ".dirty" appended for a
    /// tree with uncommitted changes.
    /// 
    /// A failed read falls back rather than claiming a version it couldn't
    /// verify.
    /// </summary>
    public static class BuildInfo
    {
        /// <summary>
        /// The version part, everything before the '+'. "0.0" means nothing
        /// could be read at all.
        /// </summary>
        public static string Display
        {
            // "1.4.2+abc123.dirty" gives "1.4.2". A string without '+' is returned whole.
            get
            {
                var file = Informational;
                if (string.IsNullOrEmpty(file))
                {
                    return "0.0";
                }

                var plus = file.IndexOf('+');
                return plus < 0 ? file : file.Substring(0, plus);
            }
        }

        /// <summary>
        /// The source this build was cut from: the part after the '+', up to
        /// the first dot, or "" when none was stamped.
        /// </summary>
        public static string Commit
        {
            get
            {
                var file = Informational;
                // A null string is handled like one without '+'.
                var plus = file == null ? -1 : file.IndexOf('+');
                // "1.4.2+" has nothing after the '+', so it gives "".
                if (plus < 0 || plus + 1 >= file.Length)
                {
                    return string.Empty;
                }

                var rest = file.Substring(plus + 1);

                // .dirty is a marker after the commit, not part of it.
                var dot = rest.IndexOf('.');
                // "abc123.dirty" gives "abc123". Any dot ends the commit, not only ".dirty".
                return dot < 0 ? rest : rest.Substring(0, dot);
            }
        }

        /// <summary>
        /// Uncommitted changes at build time.
        /// </summary>
        public static bool Modified
        {
            // Depends only on the suffix and not on whether a '+' is present.
            get { return Informational != null && Informational.EndsWith(".dirty", StringComparison.Ordinal); }
        }

        /// <summary>
        /// The whole string, or the display version when none was read.
        /// </summary>
        public static string Full
        {
            get
            {
                // "0.0" when nothing was read.
                return string.IsNullOrEmpty(Informational) ? Display : Informational;
            }
        }

        private static string Read()
        {
            try
            {
                var attributes = typeof(BuildInfo).Assembly.GetCustomAttributes(
                    typeof(AssemblyInformationalVersionAttribute), false);
                if (attributes.Length > 0)
                {
                    return ((AssemblyInformationalVersionAttribute)attributes[0]).InformationalVersion;
                }
            }
            catch
            {
            }

            // Mono reads no attribute of an assembly when one of them names a WPF type it lacks;
            // the file's version resource holds the same text.
            try
            {
                return System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(BuildInfo).Assembly.Location).ProductVersion;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Read once while the type initializes. Read swallows every exception, because a type
        /// initializer that throws would make BuildInfo unusable for the rest of the process.
        /// </summary>
        private static readonly string Informational = Read();
    }
}
