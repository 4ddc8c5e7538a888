using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace WebLauncher.UtillsClasses
{
    /// <summary>One download mirror: an id, a name for the page, and the base every path is joined onto.</summary>
    public class CdnMirror
    {
        public string Id { get; set; }

        public string Title { get; set; }

        /// <summary>An https address or a local folder.</summary>
        public string Base { get; set; }
    }

    /// <summary>
    /// The mirrors this install knows, from the appSettings value CdnMirrors:
    /// "id|title|base;id|title|base". Entries without an id or a base are left out.
    /// </summary>
    public static class CdnCatalog
    {
        public static IList<CdnMirror> Mirrors()
        {
            var mirrors = new List<CdnMirror>();
            string configured = ConfigurationManager.AppSettings["CdnMirrors"];
            if (string.IsNullOrEmpty(configured)) return mirrors;
            foreach (string entry in configured.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split('|');
                if (parts.Length != 3 || parts[0].Trim().Length == 0 || parts[2].Trim().Length == 0) continue;
                mirrors.Add(new CdnMirror { Id = parts[0].Trim(), Title = parts[1].Trim(), Base = parts[2].Trim() });
            }
            return mirrors;
        }
    }

    /// <summary>What one probe of a mirror found.</summary>
    public class CdnProbeResult
    {
        public string Id { get; set; }

        public bool Ok { get; set; }

        public long BytesPerSecond { get; set; }

        /// <summary>Milliseconds until the mirror answered.</summary>
        public long PingMs { get; set; }

        public string Error { get; set; }
    }

    /// <summary>Times one file from one mirror: how long it takes to answer, and how fast it sends.</summary>
    public static class CdnProbe
    {
        /// <summary>The probe reads at most this much, so a large sample does not hold the sweep.</summary>
        private const long MaxSampleBytes = 16 * 1024 * 1024;

        public static CdnProbeResult Measure(CdnMirror mirror, string path, CancellationToken token)
        {
            var result = new CdnProbeResult { Id = mirror == null ? null : mirror.Id };
            try
            {
                string url = mirror == null || Updating.CdnRouter.IsAbsolute(path) ? path : Path.Combine(mirror.Base, path);
                var clock = Stopwatch.StartNew();
                using (Stream body = DownloadUtills.Open(url))
                {
                    result.PingMs = clock.ElapsedMilliseconds;
                    var buffer = new byte[81920];
                    long total = 0;
                    int read;
                    var transfer = Stopwatch.StartNew();
                    while (total < MaxSampleBytes && (read = body.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        total += read;
                    }
                    double seconds = Math.Max(transfer.Elapsed.TotalSeconds, 0.001);
                    result.BytesPerSecond = (long)(total / seconds);
                }
                result.Ok = true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception error)
            {
                result.Ok = false;
                result.Error = error.Message;
            }
            return result;
        }
    }
}
