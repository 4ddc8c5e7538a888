using System;
using System.IO;
using WebLauncher.Diagnostics;

namespace WebLauncher.Shell
{
    /// <summary>
    /// Locates the Fixed Version WebView2 runtime the launcher ships with.
    /// The resolved folder is handed to WebView2 as its browser folder.
    /// </summary>
    public static class WebView2Runtime
    {
        private const string BrowserExecutable = "msedgewebview2.exe";
        private const string DefaultFolderName = "WebView2";

        /// <summary>
        /// Returns the folder holding the bundled runtime, or null when nothing
        /// usable is there — the caller then lets WebView2 fall back to an
        /// installed Evergreen runtime.
        /// </summary>
        /// <param name="baseDirectory">The directory holding the launcher executable.</param>
        /// <param name="configuredFolder">The WebView2Folder value: absolute, or relative to <paramref name="baseDirectory"/>.</param>
        public static string ResolveBrowserFolder(string baseDirectory, string configuredFolder)
        {
            // The configured folder wins whenever it holds the browser executable. A relative one is
            // taken from the launcher's directory, not the working one, and returned resolved.
            string configured = configuredFolder;
            try
            {
                if (!string.IsNullOrEmpty(configured) && !string.IsNullOrEmpty(baseDirectory))
                    configured = Path.Combine(baseDirectory, configured);
            }
            catch (ArgumentException)
            {
                // A folder with invalid characters stays as given, and Contains answers false.
            }
            if (Contains(configured)) return configured;

            // Warns only when a folder was configured but lacks the executable. A blank setting
            // quietly falls through.
            if (!string.IsNullOrEmpty(configuredFolder))
                Log.Warn("webview2: configured folder has no " + BrowserExecutable + ": " + configuredFolder);

            if (!string.IsNullOrEmpty(baseDirectory))
            {
                // The default is the WebView2 folder beside the launcher executable.
                string bundled = Path.Combine(baseDirectory, DefaultFolderName);
                if (Contains(bundled)) return bundled;
            }

            // Null means no bundled runtime was found.
            return null;
        }

        private static bool Contains(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return false;
            // A path that throws, for example one with invalid characters, counts as not
            // containing the runtime.
            try { return File.Exists(Path.Combine(folder, BrowserExecutable)); }
            catch { return false; }
        }
    }

    /// <summary>
    /// A misconfiguration the player can only fix by editing the launcher's .exe.config,
    /// as opposed to a runtime fault.
    /// </summary>
    public class WebViewConfigurationException : Exception
    {
        /// <summary>
        /// The message is shown as-is, followed by the config file path, when the window fails to
        /// start.
        /// </summary>
        public WebViewConfigurationException(string message) : base(message) { }
    }
}
