using System;
using System.Threading;
using System.Threading.Tasks;
using WebLauncher.Diagnostics;
using WebLauncher.Models;
using WebLauncher.Updating;
using Newtonsoft.Json.Linq;

namespace WebLauncher.Bridge.Modules
{
    /// <summary>
    /// The update page's API - <c>start</c>, <c>check</c>, <c>cancel</c> and
    /// <c>version</c> - with the run's progress reported back as update/* events.
    /// Only one run or check is active at a time.
    /// </summary>
    public class UpdateModule : IBridgeModule, IUpdateProgress
    {
        /// <summary>
        /// The code the bridge sends when the chosen language has no files on the
        /// server.
        /// </summary>
        public const string LocaleMissingCode = "locale_missing";
        /// <summary>
        /// The page always gets this fixed wording. The server's own text stays in the log.
        /// </summary>
        private const string LocaleMissingMessage = "this server has no files for the chosen language";
        public string Domain { get { return "update"; } }

        private readonly ILauncherContext _context;
        private readonly ProgressCoalescer _events;
        private readonly Action<CheckOutcome> _onChecked;
        /// <summary>
        /// Guards _cts. A non-null _cts means a run or a check holds the single slot, and it is
        /// also the source that Cancel signals.
        /// </summary>
        private readonly object _gate = new object();
        private CancellationTokenSource _cts;
        private double _overall;
        private double _file;
        private string _fileName;
        /// <summary>
        /// Both maxes start at 100 and their setters raise no progress, so a new max shows up only
        /// with the next progress value.
        /// </summary>
        private double _overallMax = 100;
        private double _fileMax = 100;

        /// <summary>
        /// The download rate limiter each new pipeline is given.
        /// </summary>
        public DownloadRateLimiter RateLimiter { get; set; }

        /// <summary>
        /// How many downloads fly at once, read fresh for each new pipeline.
        /// </summary>
        public Func<int> DownloadWorkers { get; set; }

        /// <summary>
        /// A fresh pipeline for every run and check, built from the context at that moment. A
        /// folder changed in settings therefore applies to the next run without a restart. An unset
        /// DownloadWorkers leaves the pipeline's own worker count.
        /// </summary>
        private UpdatePipeline NewPipeline()
        {
            var pipeline = new UpdatePipeline(this, _context.SavePath, _context.Target, _context.Router);
            pipeline.RateLimiter = RateLimiter;
            var workers = DownloadWorkers;
            if (workers != null) pipeline.DownloadWorkers = workers();
            return pipeline;
        }

        /// <summary>The launcher's version state the version action answers from.</summary>
        public VersionGate Gate { get; set; }

        /// <summary>Refreshes the version state; run in the background on each version request.</summary>
        public Action RefreshVersion { get; set; }

        /// <summary>Whether a run or check currently holds the gate.</summary>
        public bool IsRunning
        {
            get
            {
                lock (_gate) return _cts != null;
            }
        }

        public UpdateModule(ILauncherContext context, ProgressCoalescer events, Action<CheckOutcome> onChecked)
        {
            if (context == null) throw new ArgumentNullException("context");
            if (events == null) throw new ArgumentNullException("events");
            if (onChecked == null) throw new ArgumentNullException("onChecked");
            _context = context;
            _events = events;
            _onChecked = onChecked;
        }

        public object Invoke(string action, JObject args)
        {
            switch (action)
            {
                case "start": return Start(args);
                case "check": return Check(args);
                case "cancel": return Cancel();
                case "version": return Version();
                default: throw new BridgeException("unknown_action", action);
            }
        }

        /// <summary>
        /// Type and feed are checked before the gate is taken, so a refused request never holds the
        /// slot.
        /// </summary>
        private object Start(JObject args)
        {
            // The folder the page passes is not used: the patch always lands in the
            // launcher's own save path. A differing one is only logged.
            ReportPageFolder(args);
            // Only "full" and "quick" name a run; no type means quick.
            var typeName = args["type"] == null ? UpdateTypes.Quick.ToString() : (string)args["type"];
            UpdateTypes type;
            if (string.Equals(typeName, "quick", StringComparison.OrdinalIgnoreCase)) type = UpdateTypes.Quick;
            else if (string.Equals(typeName, "full", StringComparison.OrdinalIgnoreCase)) type = UpdateTypes.Full;
            else throw new BridgeException("bad_args", "type must be \"quick\" or \"full\"");
            if (_context.Target == null || string.IsNullOrEmpty(_context.Target.ServerBaseUrl))
                throw new BridgeException("no_feed", "the update feed has not loaded");

            CancellationToken token;
            // Test and set happen under one lock, so of two concurrent starts exactly one gets the
            // slot and the other gets busy.
            lock (_gate)
            {
                if (_cts != null) throw new BridgeException("busy", "an update is already running");
                _cts = new CancellationTokenSource();
                token = _cts.Token;
            }
            // Reset before the run's task exists, so no frame from this run can come ahead of it.
            _events.Reset();
            // Never parallel with another run; the page's bar listens for the progress
            // events this run raises.
            Task.Factory.StartNew(() => Run(type, token));
            return new { started = true, type = type.ToString().ToLowerInvariant() };
        }

        private void ReportPageFolder(JObject args)
        {
            var dir = args["dir"];
            if (dir == null || dir.Type != JTokenType.String) return;
            var requested = (string)dir;
            if (string.IsNullOrEmpty(requested)) return;
            if (string.Equals(requested, _context.SavePath, StringComparison.OrdinalIgnoreCase)) return;

            Log.Warn("update: the page asked for \"" + requested + "\" but this run patches into"
                     + " \"" + _context.SavePath + "\" - the launcher's own install folder wins,"
                     + " and settings/selectFolder is what changes it");
        }

        /// <summary>
        /// Order matters here. Errors go out first, then finished, then the gate is released, and
        /// only then is the outcome reported. The release has to come first because the fallback
        /// RunCheck takes the same gate and would otherwise always meet busy.
        /// </summary>
        private void Run(UpdateTypes type, CancellationToken token)
        {
            var completed = false;
            UpdatePipeline pipeline = null;
            try
            {
                pipeline = NewPipeline();
                completed = pipeline.Run(type, token);
            }
            catch (OperationCanceledException) { Log.Info("update: cancelled"); }
            catch (LocaleMissingException ex)
            {
                // A server problem, not a bug: the log keeps the full message, the
                // page gets the code and a fixed wording, sent directly past the
                // coalescer.
                Log.Warn("update: " + ex.Message);
                _events.PassThrough("update/error", new
                {
                    stage = "Run", relativePath = (string)null,
                    code = LocaleMissingCode, message = LocaleMissingMessage
                });
            }
            catch (Exception ex)
            {
                var reference = Log.NewCorrelationId();
                Log.Error("update: run failed ref=" + reference, ex);
                // The full exception stays in the log; the page gets only a code and
                // the reference to find it by.
                _events.PassThrough("update/error", new
                {
                    stage = "Run", relativePath = (string)null,
                    code = "internal", message = "ref " + reference
                });
            }
            finally
            {
                // Both outcomes are surfaced, completed or not - a run that threw
                // has to tell the page the same way one that finished does. Sent
                // directly rather than coalesced, so it is not held back behind a
                // pending progress frame.
                try
                {
                    _events.PassThrough("update/finished", new { completed = completed });
                }
                finally
                {
                    // Inside a nested finally so the slot is freed even when sending finished
                    // throws. Otherwise every later start and check would answer busy.
                    lock (_gate)
                    {
                        if (_cts != null) { _cts.Dispose(); _cts = null; }
                    }
                }
            }

            // What the run left behind is reported as the latest check outcome.
            ReportOutcome(pipeline);
        }

        private void ReportOutcome(UpdatePipeline pipeline)
        {
            try
            {
                // The pipeline is null when NewPipeline itself threw.
                var outcome = pipeline == null ? null : pipeline.Outcome;
                if (outcome != null)
                {
                    _onChecked(outcome);
                    return;
                }
                // The run left no outcome - fall back to asking the server.
                RunCheck(UpdateTypes.Quick);
            }
            catch (Exception ex)
            {
                Log.Warn("check: could not report what the run left: " + ex.Message);
            }
        }

        private object Check(JObject args)
        {
            // No type means quick; anything other than "quick" or "full" is refused.
            var type = UpdateTypes.Quick;
            var typeToken = args["type"];
            // A type that is present but not a string is treated as absent and runs quick.
            if (typeToken != null && typeToken.Type == JTokenType.String)
            {
                var name = (string)typeToken;
                if (string.Equals(name, "full", StringComparison.OrdinalIgnoreCase)) type = UpdateTypes.Full;
                else if (!string.Equals(name, "quick", StringComparison.OrdinalIgnoreCase))
                    throw new BridgeException("bad_args", "type must be \"quick\" or \"full\"");
            }
            var outcome = RunCheck(type);
            return new { needsUpdate = outcome.NeedsUpdate, files = outcome.Files, bytes = outcome.Bytes,
                         type = outcome.Type.ToString() };
        }

        /// <summary>
        /// The read-only server comparison, also callable outside the bridge. The
        /// outcome is handed to the constructor's callback as well as returned.
        /// Holds the same one-run-at-a-time gate a downloading run does.
        /// </summary>
        public CheckOutcome RunCheck(UpdateTypes type)
        {
            // Runs on the caller's thread, so a bridge check replies only when the server
            // comparison ends. It competes with Start for the same slot.
            if (_context.Target == null || string.IsNullOrEmpty(_context.Target.ServerBaseUrl))
                throw new BridgeException("no_feed", "the update feed has not loaded");

            CancellationToken token;
            lock (_gate)
            {
                if (_cts != null) throw new BridgeException("busy", "an update is already running");
                _cts = new CancellationTokenSource();
                token = _cts.Token;
            }
            try
            {
                var outcome = NewPipeline().Check(type, token);
                _onChecked(outcome);
                return outcome;
            }
            catch (LocaleMissingException ex)
            {
                // The same answer the run gives, returned to the caller as a bridge error.
                throw new BridgeException(LocaleMissingCode, LocaleMissingMessage, ex.Message);
            }
            finally
            {
                lock (_gate)
                {
                    if (_cts != null) { _cts.Dispose(); _cts = null; }
                }
            }
        }

        private object Version()
        {
            // The version state's current view; unknown when the host set no gate.
            var gate = Gate;
            var refresh = RefreshVersion;
            // The version action exists only when the host has set both the gate and the refresh.
            if (gate == null || refresh == null) throw new BridgeException("unknown_action", "version");
            // The refresh runs in the background, so the reply does not wait on it;
            // the answer returned is the gate's current view.
            Task.Factory.StartNew(delegate
            {
                try { refresh(); }
                catch (Exception ex)
                {
                    Log.Warn("version: the requested refresh failed: " + ex.Message);
                }
            });
            return gate.View();
        }

        /// <summary>
        /// Always answers ok, even when nothing holds the slot. It cancels a check as well as a
        /// run.
        /// </summary>
        private object Cancel()
        {
            // Under the gate, so the run's end cannot dispose the source between the read and the
            // cancel.
            lock (_gate)
            {
                if (_cts != null) _cts.Cancel();
            }
            return new { ok = true };
        }

        // ---- IUpdateProgress ------------------------------------

        public double OverallProgress
        {
            get { return _overall; }
            // Every value write emits a progress frame. The ProgressCoalescer is what keeps a
            // burst of writes from flooding the page.
            set { _overall = value; Progress(); }
        }
        public double OverallMax { get { return _overallMax; } set { _overallMax = value; } }
        public double FileProgress
        {
            get { return _file; }
            set { _file = value; Progress(); }
        }
        public double FileMax { get { return _fileMax; } set { _fileMax = value; } }
        public string Speed { get; set; }
        private long _bytesDone;
        private long _bytesTotal;
        // Read from another thread than the one that writes them - Interlocked
        // keeps each 64-bit value tear-free.
        public long BytesDone
        {
            get { return Interlocked.Read(ref _bytesDone); }
            // Writing done emits a frame, while writing total does not. A new total is seen with
            // the next frame.
            set { Interlocked.Exchange(ref _bytesDone, value); Progress(); }
        }
        public long BytesTotal
        {
            get { return Interlocked.Read(ref _bytesTotal); }
            set { Interlocked.Exchange(ref _bytesTotal, value); }
        }
        public bool IsDownloading { get; set; }
        public bool IsUnpacking { get; set; }
        public void SetStage(UpdateStage stage, string fileName)
        {
            _events.PassThrough("update/stage", new { stage = stage.ToString(), relativePath = fileName });
        }
        public void SetFileStage(UpdateStage stage, string fileName, int percent)
        {
            // Only the file name is kept. It travels with this frame and every later one until it
            // is changed.
            _fileName = fileName;
            Progress();
        }
        public void ClearFileStage() { }
        public void ReportError(UpdateStage stage, string fileName, Exception error)
        {
            // The full error text goes to the log only; the event carries the stage,
            // the file name, a bare code and the reference.
            var reference = Log.NewCorrelationId();
            Log.Warn("update: " + stage + " failed for " + fileName + " ref=" + reference
                     + ": " + error.Message);
            _events.PassThrough("update/error", new
            {
                stage = stage.ToString(), relativePath = fileName,
                code = "file_failed", message = "ref " + reference
            });
        }
        public void ReportMirrorChanged(string mirrorId)
        {
            Log.Info("update: now fetching from mirror '" + (mirrorId ?? "(none)") + "'");
            _events.PassThrough("update/mirror", new { mirrorId = mirrorId });
        }
        public void ReportThrottled(string mirrorId, bool pinned)
        {
            Log.Warn("update: mirror '" + (mirrorId ?? "(none)") + "' looks throttled, and the run"
                     + " is staying on it (" + (pinned ? "pinned by the player" : "no mirror left to move to") + ")");
            _events.PassThrough("update/throttled", new { mirrorId = mirrorId, pinned = pinned });
        }

        /// <summary>
        /// A pipeline with this reporter never pauses.
        /// </summary>
        public void WaitWhilePaused() { }

        private void Progress()
        {
            _events.Progress(Fraction(_overall, _overallMax), Fraction(_file, _fileMax),
                             _fileName, Speed, Interlocked.Read(ref _bytesDone), Interlocked.Read(ref _bytesTotal));
        }

        /// <summary>
        /// Clamped to 0..1, with a zero or negative max giving 0. For example 150 of 100 gives 1,
        /// and 25 of 100 gives 0.25.
        /// </summary>
        private static double Fraction(double value, double max)
        {
            if (max <= 0) return 0;
            var r = value / max;
            return r < 0 ? 0 : (r > 1 ? 1 : r);
        }
    }
}
