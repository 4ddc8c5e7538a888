using System;
using System.Collections.Generic;
using System.IO;
using WebLauncher.Diagnostics;
using WebLauncher.Models;
using WebLauncher.UtillsClasses;

namespace WebLauncher.Updating
{
    /// <summary>
    /// Launcher-updater fetch path: downloads the launcher build through the update pipeline,
    /// stages it under launcher\update\staging, and only when the pipeline completes writes the
    /// marker that the next start applies. Every mirror must be local or https.
    /// </summary>
    public static class LauncherUpdateFetch
    {
        public static bool Fetch(IUpdateProgress progress, string installRoot, CdnRouter router,
            int version, System.Threading.CancellationToken token)
        {
            try
            {
                IList<CdnMirror> mirrors = router == null ? null : router.Mirrors;
                // A null router or an empty mirror list is refused the same way as an insecure
                // mirror.
                if (mirrors == null || mirrors.Count == 0)
                {
                    Log.Warn("selfupdate: refusing to fetch - the mirror is not https");
                    return false;
                }
                // Every mirror is checked, not only the current one, because the pipeline may step
                // to any of them.
                foreach (CdnMirror mirror in mirrors)
                {
                    string address = mirror == null ? null : mirror.Base;
                    if (!UpdateSource.IsLocal(address) && !IsSecureUrl(address))
                    {
                        Log.Warn("selfupdate: refusing to fetch - the mirror"
                            + (mirror == null ? string.Empty : " '" + mirror.Id + "'") + " is not https");
                        return false;
                    }
                }

                string staging = Path.Combine(installRoot, "launcher\\update\\staging");
                string markerPath = Path.Combine(installRoot, "launcher\\update\\ready");
                // The staging folder is created before the pipeline downloads into it. The marker of
                // an earlier fetch goes first, so a fetch that stops midway leaves no mixed staging
                // marked ready.
                Directory.CreateDirectory(staging);
                File.Delete(markerPath);

                // ClientBaseUrl empty: nothing is downloaded into the client folder by this
                // pipeline. ServerBaseUrl points at the launcher/ remote folder.
                UpdateTarget target = new UpdateTarget();
                target.ClientBaseUrl = string.Empty;
                target.ServerBaseUrl = "launcher/";
                target.LocaleDir = string.Empty;

                UpdatePipeline pipeline = new UpdatePipeline(progress, staging, target, router);
                if (!pipeline.Run(UpdateTypes.Full, token))
                {
                    Log.Warn("selfupdate: the fetch did not complete");
                    return false;
                }

                // The marker is written only after the pipeline completed, with zero attempts.
                // Without it, the next start ignores the staging.
                if (!LauncherUpdateMarker.Write(markerPath, version, 0))
                {
                    Log.Warn("selfupdate: fetched but could not write the marker");
                    return false;
                }

                Log.Info("selfupdate: version " + version + " staged and verified");
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged as information rather than as an error.
                Log.Info("selfupdate: fetch cancelled");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("selfupdate: the fetch failed", ex);
                return false;
            }
        }

        private static bool IsSecureUrl(string url)
        {
            Uri parsed;
            return !string.IsNullOrEmpty(url) && Uri.TryCreate(url, UriKind.Absolute, out parsed)
                && parsed.Scheme == Uri.UriSchemeHttps;
        }
    }
}
