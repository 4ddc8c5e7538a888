/*
 * Handles the launcher replacing itself by comparing the feed's UpdaterVersion with the
 * RunningVersion constant. State and AnnounceAvailability report whether a newer build is on
 * offer. Start claims the _fetching flag, creates a cancellation source and fetches on a pool
 * thread. It reports progress through SelfUpdateProgress and ends with one of the
 * selfupdate/ready, cancelled or failed events. Cancel signals the source stored by the latest
 * Start. Restart needs a staged ready marker under the install root and a window; it starts the
 * replacement process, then closes the window.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WebLauncher.DataContractModels;
using WebLauncher.Diagnostics;
using WebLauncher.Updating;
using WebLauncher.UtillsClasses;

namespace WebLauncher.Bridge.Modules
{
    /// <summary>
    /// The launcher's own update: whether one is on offer, fetching it, and restarting into it.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Kept apart from <c>launcher</c> because it is about replacing this process, which is done by
    /// the small replacement process in <see cref="LauncherUpdateApply"/>.
    /// </para>
    /// <para>
    /// A fetched update waits until the page asks for a restart.
    /// </para>
    /// </remarks>
    public class SelfUpdateModule : IBridgeModule
    {
        // The launcher build this binary is.
        private const int RunningVersion = 9;

        private readonly ILauncherContext _context;
        private readonly IBridgeEvents _events;
        private readonly string _installRoot;
        private readonly IWindowCommands _window;

        // The single fetch in flight, so cancelling means something and a second start cannot race
        // the first one's working folder.
        private int _fetching;
        /// <summary>
        /// Written by each Start and read by Cancel on another thread; volatile so that Cancel sees
        /// the latest source.
        /// </summary>
        private volatile CancellationTokenSource _cancel;

        public string Domain { get { return "selfupdate"; } }

        public SelfUpdateModule(ILauncherContext context, IBridgeEvents events, string installRoot, IWindowCommands window)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            if (events == null)
            {
                throw new ArgumentNullException("events");
            }
            _context = context;
            _events = events;
            _installRoot = installRoot;
            _window = window;
        }

        public object Invoke(string action, JObject args)
        {
            switch (action)
            {
                case "state": return State();
                case "start": return Start();
                case "cancel": return Cancel();
                case "restart": return Restart();
                default: throw new BridgeException("unknown_action", action);
            }
        }

        /// <summary>
        /// Tells the page that a newer launcher is on offer, with its version and size.
        /// </summary>
        /// <remarks>
        /// Best effort: a failure is logged and nothing is announced.
        /// </remarks>
        public void AnnounceAvailability()
        {
            try
            {
                // Nothing is sent when the feed is missing or not newer, so the page hears about
                // an update only when one exists.
                if (!Available())
                {
                    return;
                }

                int version = FeedVersion();
                // A size that cannot be read comes back as 0 and is still announced.
                long bytes = UpdateBytes();

                _events.Send("selfupdate/available", new { version = version, bytes = bytes });
                Log.Info("selfupdate: announced version " + version + " (" + bytes + " bytes)");
            }
            catch (Exception error)
            {
                Log.Warn("selfupdate: could not announce availability: " + error.Message);
            }
        }

        /// <summary>The size the manifest declares for the launcher's own payload.</summary>
        private long UpdateBytes()
        {
            try
            {
                // Reads the manifest for the launcher/ folder through the router. A null manifest
                // and a fetch that throws both give 0.
                UpdateInfoModel info = DownloadUtills.GetUpdateInfo(_context.Router, "launcher/");
                return info == null ? 0L : FolderBytes(info.Folder);
            }
            catch (Exception error)
            {
                Log.Warn("selfupdate: could not read the update's size: " + error.Message);
                return 0L;
            }
        }

        /// <summary>
        /// Sums file sizes through every nested folder. A root with files of 10 and 20 and one
        /// subfolder holding 5 gives 35. A null folder or list counts as 0.
        /// </summary>
        private static long FolderBytes(FolderModel folder)
        {
            if (folder == null)
            {
                return 0L;
            }

            long total = 0L;
            if (folder.Files != null)
            {
                foreach (FileModel file in folder.Files)
                {
                    total += file.Size;
                }
            }
            if (folder.Folders != null)
            {
                foreach (FolderModel sub in folder.Folders)
                {
                    total += FolderBytes(sub);
                }
            }
            return total;
        }

        /// <summary>Starts the replacement process for a staged update and closes the window.</summary>
        private object Restart()
        {
            // The ready marker under the install root marks a staged update; without it there is
            // nothing to restart into.
            if (LauncherUpdateMarker.Read(Path.Combine(_installRoot, "launcher\\update\\ready")) == null)
            {
                throw new BridgeException("not_ready", "no launcher update is staged");
            }
            if (_window == null)
            {
                throw new BridgeException("not_supported", "this host cannot restart the launcher");
            }
            // The window closes only after the replacement has started. If the start fails, the
            // launcher keeps running and reports restart_failed.
            if (!LauncherUpdateApply.StartReplacement(_installRoot))
            {
                throw new BridgeException("restart_failed", "the replacement could not be started");
            }

            _window.Close();
            Log.Info("selfupdate: restarting to apply a staged update");
            return new { restarting = true };
        }

        private object State()
        {
            // version is 0 when no feed has loaded, which makes available false because
            // RunningVersion is above 0.
            return new
            {
                available = Available(),
                version = FeedVersion(),
                running = RunningVersion,
                fetching = _fetching != 0
            };
        }

        private object Start()
        {
            if (!Available())
            {
                throw new BridgeException("up_to_date", "the launcher is current");
            }

            // Exchange sets the flag to 1 whatever it held. A previous value of 1 means another
            // fetch owns the flag, so it is left at 1 for that fetch.
            if (Interlocked.Exchange(ref _fetching, 1) != 0)
            {
                throw new BridgeException("busy", "a launcher update is already being fetched");
            }

            int version;
            CancellationTokenSource cancel;
            // If reading the version or creating the source throws, the flag is released before
            // the error goes out, so a later Start can still run.
            try
            {
                version = FeedVersion();
                cancel = new CancellationTokenSource();
            }
            catch
            {
                Interlocked.Exchange(ref _fetching, 0);
                throw;
            }
            // Stored before the task starts, so a Cancel that comes right after this call already
            // reaches the new fetch.
            _cancel = cancel;
            CancellationToken token = cancel.Token;

            Task.Factory.StartNew(() =>
            {
                bool ready = false;
                try
                {
                    // The version captured above goes to the fetch and into every closing event,
                    // even if the feed changes in the meantime.
                    ready = LauncherUpdateFetch.Fetch(new SelfUpdateProgress(_events), _installRoot, _context.Router, version, token);
                }
                catch (Exception error)
                {
                    Log.Error("selfupdate: the fetch threw", error);
                }
                finally
                {
                    // The flag is released before any closing event is sent, so a state query made
                    // on receiving ready already shows fetching as false.
                    Interlocked.Exchange(ref _fetching, 0);
                }

                // Ready takes precedence over cancellation: a fetch that finished just as cancel
                // was requested still reports ready.
                if (ready)
                {
                    _events.Send("selfupdate/ready", new { version = version });
                    return;
                }

                // A cancellation is not a failure.
                if (token.IsCancellationRequested)
                {
                    // Reached only when the fetch did not report ready, which includes a fetch
                    // that threw after the token was cancelled.
                    _events.Send("selfupdate/cancelled", new { version = version });
                    return;
                }

                // Every other outcome, whether a false return or an exception, ends here with the
                // single reason fetch_failed.
                _events.Send("selfupdate/failed", new { version = version, reason = "fetch_failed" });
            });

            // The fetch goes on in the background; the page follows it through events.
            return new { started = true };
        }

        private object Cancel()
        {
            // Read once into a local, so a concurrent Start that replaces the field cannot change
            // which source is cancelled. With nothing to cancel, the reply is the same.
            CancellationTokenSource source = _cancel;
            if (source != null)
            {
                source.Cancel();
            }
            return new { cancelled = true };
        }

        private bool Available()
        {
            // A feed version of 10 against a running 9 counts as available. A feed version of 9,
            // or a missing feed read as 0, does not.
            return FeedVersion() > RunningVersion;
        }

        private int FeedVersion()
        {
            UpdateConfig feed = _context.Feed;
            return feed == null ? 0 : feed.UpdaterVersion;
        }
    }

    /// <summary>
    /// Forwards the fetch's progress to the page.
    /// </summary>
    /// <remarks>
    /// Not throttled; the high-rate case has its own coalescer in <see cref="ProgressCoalescer"/>.
    /// </remarks>
    internal class SelfUpdateProgress : IUpdateProgress
    {
        private readonly IBridgeEvents _events;
        /// <summary>
        /// Raw values, divided by their maxima only when an event is built.
        /// </summary>
        private double _overall;
        private double _file;
        private string _fileName;
        private double _overallMax = 100d;
        private double _fileMax = 100d;

        public SelfUpdateProgress(IBridgeEvents events)
        {
            _events = events;
        }

        /// <summary>
        /// Setting a progress value sends an event at once, but setting a maximum does not, so a
        /// maximum takes effect from the next progress set.
        /// </summary>
        public double OverallProgress { get { return _overall; } set { _overall = value; Report(); } }
        public double OverallMax { get { return _overallMax; } set { _overallMax = value; } }
        public double FileProgress { get { return _file; } set { _file = value; Report(); } }
        public double FileMax { get { return _fileMax; } set { _fileMax = value; } }

        public long BytesDone { get; set; }
        public long BytesTotal { get; set; }
        public string Speed { get; set; }
        public bool IsDownloading { get; set; }
        public bool IsUnpacking { get; set; }

        /// <summary>
        /// Records the file name for the next event without sending one; the stage itself is not
        /// passed on.
        /// </summary>
        public void SetStage(UpdateStage stage, string fileName)
        {
            _fileName = fileName;
        }

        /// <summary>
        /// The percent argument is not used; the event carries fractions built from the stored
        /// values.
        /// </summary>
        public void SetFileStage(UpdateStage stage, string fileName, int percent)
        {
            _fileName = fileName;
            Report();
        }

        public void ClearFileStage()
        {
        }

        /// <summary>
        /// Errors are only logged; the page learns of a failure through the final selfupdate/failed
        /// event.
        /// </summary>
        public void ReportError(UpdateStage stage, string fileName, Exception error)
        {
            Log.Warn("selfupdate: " + stage + " failed for " + fileName + ": " + error.Message);
        }

        public void ReportMirrorChanged(string mirrorId)
        {
        }

        /// <inheritdoc />
        public void ReportThrottled(string mirrorId, bool pinned)
        {
        }

        public void WaitWhilePaused()
        {
        }

        private void Report()
        {
            _events.Send("selfupdate/progress", new
            {
                overall = Fraction(_overall, _overallMax),
                file = Fraction(_file, _fileMax),
                name = _fileName,
                bytesDone = BytesDone,
                bytesTotal = BytesTotal
            });
        }

        /// <summary>
        /// Guards against a zero or negative maximum and clamps the result to 0-1: 30 of 120 gives
        /// 0.25, and 150 of 100 gives 1.
        /// </summary>
        private static double Fraction(double value, double max)
        {
            if (max <= 0d)
            {
                return 0d;
            }
            double fraction = value / max;
            return fraction < 0d ? 0d : (fraction > 1d ? 1d : fraction);
        }
    }
}
