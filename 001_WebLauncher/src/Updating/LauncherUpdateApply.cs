using System;
using System.Diagnostics;
using System.IO;
using WebLauncher.Diagnostics;

namespace WebLauncher.Updating
{
    /// <summary>
    /// At-startup application of a staged launcher update. Reads the marker written by
    /// <see cref="LauncherUpdateFetch"/>, asks the decision table what to do, and when the
    /// answer is "apply": merges the staging tree, then starts the replacement.
    ///
    /// Runs with no network and no UI: everything it needs is on disk.
    /// </summary>
    public static class LauncherUpdateApply
    {
        private const string ExeName = "GARLAVIK.exe";

        /// <summary>The launcher version this build carries; a staged marker at or below it is stale.</summary>
        private const int LauncherVersion = 9;

        /// <summary>
        /// Applies a pending staged launcher update if one is ready. Returns true when the update
        /// was applied and a replacement process has been started - the caller must NOT also start
        /// a launcher. Returns false when there was nothing to apply or the apply did not complete,
        /// and the caller should start normally.
        /// </summary>
        public static bool RunAtStartup(string installRoot)
        {
            return RunAtStartupWithRestart(installRoot, null);
        }

        /// <summary>
        /// As <see cref="RunAtStartup"/>, but the replacement's start is handed to
        /// <paramref name="restart"/> when one is given.
        ///
        /// <paramref name="restart"/> returns whether its start proceeded.
        /// </summary>
        private static bool RunAtStartupWithRestart(string installRoot, Func<bool> restart)
        {
            try
            {
                // These are the same paths LauncherUpdateFetch writes, and the two must stay in
                // step.
                string markerPath = Path.Combine(installRoot, "launcher\\update\\ready");
                string staging = Path.Combine(installRoot, "launcher\\update\\staging");

                LauncherUpdateMarker marker = LauncherUpdateMarker.Read(markerPath);
                // Without a marker, version and attempts go in as zero. Decide checks presence
                // first, so those zeros are never compared.
                LauncherUpdateStep step = LauncherUpdatePlan.Decide(
                    marker != null,
                    marker == null ? 0 : marker.Version,
                    LauncherVersion,
                    marker == null ? 0 : marker.Attempts);

                if (step == LauncherUpdateStep.StartNormally)
                {
                    return false;
                }
                if (step == LauncherUpdateStep.DiscardAndStart)
                {
                    Log.Info("selfupdate: discarding a staged update that will not be applied");
                    Discard(markerPath, staging);
                    return false;
                }

                // Record the attempt BEFORE applying: a crash mid-swap leaves the marker in
                // place with a raised attempt count, so the next start sees the limit rather
                // than looping apply-and-crash forever.
                if (!LauncherUpdateMarker.Write(markerPath, marker.Version, marker.Attempts + 1))
                {
                    Log.Warn("selfupdate: could not record the attempt, leaving it for the next start");
                    return false;
                }

                // The marker is non-null here, because Decide only answers Apply when a marker was
                // read.
                Log.Info("selfupdate: applying version " + marker.Version + ", attempt " + (marker.Attempts + 1));
                // A failed swap keeps the marker with its raised count, so after MaxAttempts tries
                // the update is discarded.
                if (!LauncherSwap.Apply(installRoot, staging))
                {
                    Log.Warn("selfupdate: the swap did not complete, leaving it for the next start");
                    return false;
                }

                // The marker is cleared before the restart, so the relaunched process finds no
                // marker and starts normally.
                Discard(markerPath, staging);
                Log.Info("selfupdate: applied, restarting");

                // The result reports whether the replacement started. True means this process must
                // not also start a launcher.
                if (restart != null)
                {
                    return restart();
                }
                return StartReplacement(installRoot);
            }
            catch (Exception ex)
            {
                Log.Error("selfupdate: could not apply a staged update", ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes the marker and the staging folder. Best-effort: a failure here means the
        /// next start sees the same staging again.
        /// </summary>
        private static void Discard(string markerPath, string staging)
        {
            try
            {
                if (File.Exists(markerPath))
                {
                    File.Delete(markerPath);
                }
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, true);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("selfupdate: could not clear the staging folder: " + ex.Message);
            }
        }

        /// <summary>
        /// The start info the relaunch uses: the launcher executable in the install root, marked
        /// as restarted.
        /// </summary>
        public static ProcessStartInfo ReplacementStartInfo(string installRoot)
        {
            // UseShellExecute false starts the exe directly. --restarted marks the relaunch, and
            // the working directory is the install root.
            return new ProcessStartInfo(Path.Combine(installRoot, ExeName))
            {
                Arguments = "--restarted",
                WorkingDirectory = installRoot,
                UseShellExecute = false
            };
        }

        public static bool StartReplacement(string installRoot)
        {
            try
            {
                // A failed start is logged and returns false, so the caller starts normally even
                // though the update is applied and its marker gone.
                Process.Start(ReplacementStartInfo(installRoot));
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("selfupdate: applied but could not restart", ex);
                return false;
            }
        }
    }
}
