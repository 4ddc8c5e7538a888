/*
 * Brings an install folder up to date with the server's manifests and, when a client base URL is
 * set, the client's. Plan reads the version files and builds the file list, CheckFilesAsync finds
 * the stale files, and Run sends those through a pool of download workers that hands finished
 * archives to a smaller pool of unpack workers. An unpack worker extracts an archive, checks it by
 * size and CRC, and puts a file that fails back on the download queue, up to three downloads. The
 * workers share queues, counters changed only through Interlocked, and a TaskCompletionSource that
 * ends the wait. A one-second timer turns the byte count into a speed and can move the CdnRouter
 * to another mirror.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using WebLauncher.DataContractModels;
using WebLauncher.Diagnostics;
using WebLauncher.HashCalc;
using WebLauncher.Models;
using WebLauncher.UtillsClasses;

namespace WebLauncher.Updating
{
    /// <summary>
    /// Checks and installs the game’s files: it works out which ones are out of date, downloads the
    /// parts it is missing with several downloads at once, unpacks and verifies them, and keeps the
    /// progress the window shows.
    /// 
    /// Everything it needs about where to look comes in on the <see cref="UpdateTarget"/> beside it.
    /// </summary>
    public class UpdatePipeline
    {
        /// <summary>The most downloads one file is started at, the start included.</summary>
        private const int MaxAttemptsPerFile = 3;

        /// <summary>The most unpackings at once: reading and hashing the extracted copy is disk bound but needs some processing too.</summary>
        private static readonly int MaxUnpackWorkers = Math.Max(2, Math.Min(4, Environment.ProcessorCount));

        /// <summary>The most files compared against their manifests at once.</summary>
        private static readonly int CheckParallelism = Math.Max(2, Math.Min(16, Environment.ProcessorCount));

        /// <summary>The downloads running when the pipeline is built but the window has had no chance to choose any.</summary>
        public const int DefaultDownloadWorkers = 6;

        /// <summary>The most downloads the control allows: enough to fill a fast line, few enough not to be asked to stop.</summary>
        public const int MaxDownloadWorkersAllowed = 32;

        private readonly IUpdateProgress _progress;
        private readonly string _savePath;
        private readonly UpdateTarget _target;
        /// <summary>
        /// The one router every download and the timer read, so a mirror switch made by any of them
        /// is seen by all the others on their next read.
        /// </summary>
        private readonly CdnRouter _router;

        /// <summary>
        /// Set to 1 by TryFinish once every queue and worker count is empty, or to 0 by a worker
        /// that hit cancellation. DownloadAndUnpacking replaces it on every run, so a result left
        /// over from an earlier run cannot end a new wait.
        /// </summary>
        private TaskCompletionSource<int> _downloadAndUnpackingDone = new TaskCompletionSource<int>();
        /// <summary>
        /// Replaced on every run and seeded with the stale files. Unpack workers also add back
        /// files whose download failed verification.
        /// </summary>
        private ConcurrentQueue<FileModel> _downloadQueue = new ConcurrentQueue<FileModel>();
        private ConcurrentQueue<FileModel> _unpackingQueue = new ConcurrentQueue<FileModel>();
        /// <summary>
        /// Failed verifications per file, replaced on every run. Keyed by the FileModel, so a file
        /// that is queued again keeps its count.
        /// </summary>
        private ConcurrentDictionary<FileModel, int> _attempts = new ConcurrentDictionary<FileModel, int>();
        /// <summary>
        /// How many workers hold a place claimed through TryClaimWorker and have not yet given it
        /// back. TryFinish and WaitForWorkersToStop read these counts.
        /// </summary>
        private int _downloadWorkersActive;
        private int _unpackWorkersActive;
        private int _downloadWorkers = DefaultDownloadWorkers;
        /// <summary>
        /// Read only when workers are started, so a change applies the next time workers start.
        /// Lowering it stops no worker that is already running.
        /// </summary>
        public int DownloadWorkers
        {
            get { return _downloadWorkers; }
            // Clamped to 1..32: for example 0 becomes 1 and 100 becomes 32.
            set { _downloadWorkers = Math.Max(1, Math.Min(MaxDownloadWorkersAllowed, value)); }
        }

        /// <summary>
        /// Files compared so far by CheckFilesAsync. It feeds OverallProgress while checking.
        /// </summary>
        private int _checkedFileCount;
        /// <summary>
        /// Files downloaded, unpacked and verified in this run. Remaining subtracts it from the
        /// stale count.
        /// </summary>
        private int _finishedFileCount;
        /// <summary>The archive a download is writing right now, the one the file line counts.</summary>
        private FileModel _primaryFile;
        /// <summary>
        /// Fed one speed sample per timer tick, and reset whenever the mirror being measured
        /// changes or a rate cap is set.
        /// </summary>
        private readonly CdnThrottleMeter _throttle = new CdnThrottleMeter();
        /// <summary>
        /// Restarted for each run. Its elapsed time divides allBytes into the speed that CdnStats
        /// records.
        /// </summary>
        private readonly Stopwatch _downloadClock = new Stopwatch();
        /// <summary>Caps the whole download, shared among the workers; null for no cap.</summary>
        public DownloadRateLimiter RateLimiter { get; set; }
        /// <summary>
        /// Used twice: CheckFilesAsync counts checked bytes in it, then DownloadAndUnpacking resets
        /// it to count the bytes of verified files, which Remaining reads after the run.
        /// </summary>
        private long _bytesFinished;
        private bool _hasError;
        private const int DownloadBufferBytes = 64 * 1024;//Size of the download buffer, bytes
        /// <summary>
        /// The allBytes value at the previous tick. The difference between the two is the bytes
        /// received in the last second.
        /// </summary>
        private long bytesReceivedAtLastTick;
        /// <summary>
        /// Every byte written to an archive from any source, counting attempts that later failed,
        /// so the speed shows what actually crossed the wire.
        /// </summary>
        private long allBytes;
        /// <summary>
        /// The mirror a throttle was already acted on, so one throttled stretch causes one switch
        /// or report, not one every second.
        /// </summary>
        private string _throttleActedOn;
        /// <summary>
        /// The mirror the throttle meter's samples belong to.
        /// </summary>
        private string _throttleMeasuring;
        /// <summary>
        /// The last mirror reported to the window, swapped atomically in ReportMirrorIfChanged.
        /// </summary>
        private string _mirrorReported;
        /// <summary>
        /// 1 while a timer tick is running, 0 otherwise.
        /// </summary>
        private int _tickBusy;
        /// <summary>
        /// The mirror current when the run began. StayedOnOneMirror compares it with the mirror at
        /// the end.
        /// </summary>
        private string _startedOnMirror;
        /// <summary>
        /// -1 stands for no client version file; it is replaced only when the client version file
        /// has been read.
        /// </summary>
        private int _clientVersion = -1;
        private int _serverVersion;
        /// <summary>The most stale files one line names; a full install is thousands of them.</summary>
        private const int MaxStaleFileLinesLogged = 20;

        /// <summary>Whatever Check or Run found and whether that is what was left when it returned.</summary>
        public CheckOutcome Outcome { get; private set; }

        /// <summary>
        /// Passing a null router makes the other constructor fall back to CdnRouter.Automatic.
        /// </summary>
        public UpdatePipeline(IUpdateProgress progress, string savePath, UpdateTarget target)
            : this(progress, savePath, target, null)
        {
        }

        public UpdatePipeline(IUpdateProgress progress, string savePath, UpdateTarget target, CdnRouter router)
        {
            // savePath is not checked. PathUnderSavePath treats an empty one as the current folder
            // when it tests containment.
            if (progress == null) throw new ArgumentNullException("progress");
            if (target == null) throw new ArgumentNullException("target");

            _progress = progress;
            _savePath = savePath;
            _target = target;
            // A router is always present after construction, so later code never tests _router for
            // null.
            _router = router ?? CdnRouter.Automatic();
        }

        /// <summary>
        /// Decides what needs doing and writes no file: no folder is created, nothing downloaded.
        /// Returns anyway, so the window finds out there is anything to do without committing to
        /// the download.
        /// </summary>
        public CheckOutcome Check(UpdateTypes type, CancellationToken token)
        {
            // Plan resets OverallProgress to 0 and adds 2. The 3 added here is only shown until
            // CheckFilesAsync starts counting files from 0 against a new maximum.
            FileModel[] planned = Plan(type, token);
            _progress.OverallProgress += 3;

            _progress.SetStage(UpdateStage.CheckingFiles, null);
            Dictionary<FileModel, string> reasons;
            // Despite its name this blocks until every file has been compared, or until the token
            // cancels the wait.
            FileModel[] stale = CheckFilesAsync(planned, _savePath, token, type, out reasons);
            // Covers a cancellation that comes after the wait has already returned, so Check never
            // reports the result of a cancelled check.
            token.ThrowIfCancellationRequested();
            LogStaleFiles(stale, reasons);

            // Size is the unpacked file's length (Verified compares the extracted file against
            // it), so Bytes is the size of the stale content, not of the archives to be
            // downloaded.
            long bytes = 0;
            foreach (FileModel file in stale) bytes += file.Size;

            CheckOutcome outcome = new CheckOutcome();
            outcome.NeedsUpdate = stale.Length > 0;
            outcome.Files = stale.Length;
            outcome.Bytes = bytes;
            outcome.Type = type;
            // Check writes nothing to disk and does not set Outcome. The caller gets the result
            // only as the return value.
            StampVersions(outcome);
            Log.Info("check: " + type + " found " + stale.Length + " stale file(s), " + bytes + " byte(s)");
            return outcome;
        }

        /// <summary>
        /// The folders and the folder list for the work ahead, after the manifests have been read :
        /// everything Check and Run have in common before they look at a file.
        /// </summary>
        private FileModel[] Plan(UpdateTypes type, CancellationToken token)
        {
            // Both Check and Run start the bar from 0 here, so a second call does not add onto the
            // first.
            _progress.OverallProgress = 0;
            _progress.SetStage(UpdateStage.Initializing, null);
            _progress.OverallProgress += 2;

            _progress.SetStage(UpdateStage.GettingUpdateInfo, null);
            UpdateInfoModel clientInfo = null;
            // Without a client base URL no client version file is fetched, clientInfo stays null,
            // and the client version is recorded as -1.
            if (!string.IsNullOrEmpty(_target.ClientBaseUrl))
                clientInfo = DownloadUtills.GetUpdateInfo(_router, _target.ClientBaseUrl);
            // The server version file is always fetched, and its Version is read directly.
            UpdateInfoModel serverInfo = DownloadUtills.GetUpdateInfo(_router, _target.ServerBaseUrl);

            // What the two version files said, kept with the result so whatever acts on an
            // outcome says which build it applies to rather than guessing.
            _clientVersion = clientInfo == null ? -1 : clientInfo.Version;
            _serverVersion = serverInfo.Version;

            // The folder list, then every folder in it.
            FileModel[] plan = UpdatePlan.Build(
                clientInfo, _target.ClientBaseUrl,
                serverInfo, _target.ServerBaseUrl,
                _target.LocaleDir, type);

            // Checked after both version files have been fetched and the plan built, so a cancel
            // during those steps stops the caller before any file work starts.
            token.ThrowIfCancellationRequested();
            return plan;
        }

        /// <summary>
        /// Downloads whatever is stale and unpacks it, verifying each file as it lands.
        /// Returns true only when nothing failed; cancelling is not a failure, it ends the wait with
        /// the cancellation rather than a result.
        /// </summary>
        public bool Run(UpdateTypes type, CancellationToken token)
        {
            // Run repeats the whole plan rather than reusing an earlier Check, so it works from
            // the version files as they are now.
            FileModel[] planned = Plan(type, token);
            _progress.OverallProgress += 5;

            _progress.SetStage(UpdateStage.CreatingFolders, null);
            // Folders are created before checking, so the archive and unpack paths exist by the
            // time workers write into them. Check leaves this step out because it writes nothing.
            EnsureFolders(planned);
            token.ThrowIfCancellationRequested();

            _progress.OverallProgress += 3;
            _progress.SetStage(UpdateStage.CheckingFiles, null);
            Dictionary<FileModel, string> reasons;
            // Only the files found stale here are downloaded; every other planned file is left
            // untouched.
            FileModel[] stale = CheckFilesAsync(planned, _savePath, token, type, out reasons);
            token.ThrowIfCancellationRequested();
            LogStaleFiles(stale, reasons);

            if (stale.Any())
            {
                try
                {
                    // May throw OperationCanceledException. The finally block still records
                    // Outcome, and the exception then passes to the caller, so the mirror
                    // bookkeeping below runs only for a run that was not cancelled.
                    DownloadAndUnpacking(stale, token);
                }
                finally
                {
                    // A run the window cancelled or a run that failed leaves part of the work behind
                    // and the window still asks what is left, so the exit decision gets an answer
                    // rather than nothing.
                    Outcome = Remaining(stale, type);
                }
            }
            else
            {
                // Nothing was stale, so the outcome is all zeros and carries no download figures.
                CheckOutcome outcome = new CheckOutcome();
                outcome.NeedsUpdate = false;
                outcome.Files = 0;
                outcome.Bytes = 0;
                outcome.Type = type;
                StampVersions(outcome);
                Outcome = outcome;
            }

            // The clock runs only while DownloadAndUnpacking is active, so a run with nothing
            // stale records neither a success nor a speed.
            if (!_hasError && _downloadClock.Elapsed.TotalSeconds > 0)
            {
                // The mirror that carried the downloads through is the one to try first next time.
                _router.RecordSuccess();
                if (StayedOnOneMirror())
                {
                    // Only a run that stayed on one mirror has its speed recorded against that mirror.
                    CdnStats.Record(_router.Current.Id, (long)(Interlocked.Read(ref allBytes) / _downloadClock.Elapsed.TotalSeconds));
                }
            }
            // Cancellation never reaches this line. It leaves Run as an exception.
            return !_hasError;
        }

        /// <summary>
        /// True when the run started on the mirror that answers <see cref="CdnRouter.Current"/>, so
        /// its whole speed belongs to that mirror and can be recorded against it. A run that had to
        /// change mirrors is recorded against neither, as the speed no longer belongs to any one.
        /// </summary>
        private bool StayedOnOneMirror()
        {
            // StayedOnOneMirror is false when there is no current mirror or no starting one.
            CdnMirror current = _router.Current;
            // Ids are compared without regard to case, the same way mirror ids are compared
            // everywhere in this class.
            return current != null && _startedOnMirror != null
                                   && string.Equals(_startedOnMirror, current.Id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// What still has to be done after the files in <paramref name="planned"/> were handled : the
        /// stale ones the workers did not finish. Measured by the files and bytes counted as finished,
        /// so the exit decision gets an answer whether the run finished, was cancelled or failed half way.
        /// </summary>
        private CheckOutcome Remaining(FileModel[] planned, UpdateTypes type)
        {
            // The total of every stale file, from which the verified bytes are subtracted.
            long bytes = 0;
            foreach (FileModel file in planned) bytes += file.Size;

            // Read after the workers have stopped, so the counts are the run's final ones.
            int done = Volatile.Read(ref _finishedFileCount);
            long bytesDone = Interlocked.Read(ref _bytesFinished);

            CheckOutcome outcome = new CheckOutcome();
            // For example 10 stale files of 500 bytes with 7 files and 350 bytes verified leave 3
            // files and 150 bytes. Max keeps both at zero or more.
            outcome.Files = Math.Max(0, planned.Length - done);
            outcome.Bytes = Math.Max(0, bytes - bytesDone);
            outcome.NeedsUpdate = outcome.Files > 0;
            outcome.Type = type;
            StampVersions(outcome);
            Log.Info("run: leaves " + outcome.Files + " stale file(s), " + outcome.Bytes + " byte(s)");
            return outcome;
        }

        /// <summary>Records what the two version files said into whatever the pipeline has found.</summary>
        private void StampVersions(CheckOutcome outcome)
        {
            // Copies what Plan last read, so an outcome always names the builds it was measured
            // against.
            outcome.ClientVersion = _clientVersion;
            outcome.ServerVersion = _serverVersion;
        }

        /// <summary>
        /// Creates every folder the planned files are unpacked into, once each.
        /// Out of the loop body : the same folder may hold many of the planned files, and probing it
        /// again for each one only finds what the first probe already made.
        /// </summary>
        private void EnsureFolders(FileModel[] plan)
        {
            // The install root is created first, even when the plan is empty.
            Directory.CreateDirectory(_savePath);

            HashSet<string> made = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FileModel file in plan)
            {
                // A file with no SavePath unpacks into the install root itself.
                string folder = PathUnderSavePath(file.SavePath ?? string.Empty);
                // Called only for its check: an archive path that escapes the install folder
                // throws here, before any download starts.
                PathUnderSavePath(Path.Combine(file.SavePath ?? string.Empty, file.Name + ".zip"));
                // The set ignores case, matching how paths are compared elsewhere in this class,
                // so the same folder written two ways is created once.
                if (made.Add(folder)) Directory.CreateDirectory(folder);
            }
        }

        /// <summary>
        /// Joins a manifest path onto the install folder, refusing one that resolves outside it.
        /// </summary>
        private string PathUnderSavePath(string relative)
        {
            // An empty save path is tested against the current folder.
            string root = Path.GetFullPath(string.IsNullOrEmpty(_savePath) ? "." : _savePath);
            // Resolving ".." and the like before the test: with root C:\Game, "..\Other" becomes
            // C:\Other.
            string full = Path.GetFullPath(Path.Combine(root, relative));
            // Adding a separator to both sides means C:\GameX is not taken as inside C:\Game, and
            // an empty relative path, which resolves to the root itself, still passes.
            string prefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!(full.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Manifest path escapes the install folder: " + relative);
            // The result is built from _savePath as given, not from the resolved full path, so a
            // relative save path stays relative to the current folder.
            return Path.Combine(_savePath, relative);
        }

        /// <summary>
        /// Compares every file against its manifest, several at a time ( hashing is slow ), and
        /// returns the ones that differ — with a reason each, for the log ( see
        /// <see cref="UpdateUtills.StaleReason"/> ).
        /// </summary>
        public FileModel[] CheckFilesAsync(IEnumerable<FileModel> files, string rootPath, CancellationToken token, UpdateTypes type, out Dictionary<FileModel, string> staleReasons)
        {
            // files is read several times (Count, the size loop, Split), so the caller must pass a
            // sequence that can be read again. Both callers pass arrays.
            _progress.OverallMax = files.Count();
            _progress.OverallProgress = 0;
            // Starts the count that the workers below raise with Interlocked.Increment.
            _checkedFileCount = 0;

            long bytesTotal = 0;
            foreach (FileModel file in files) bytesTotal += file.Size;
            _progress.BytesTotal = bytesTotal;
            _progress.BytesDone = 0;
            // _bytesFinished is borrowed here for the bytes checked so far. DownloadAndUnpacking
            // resets it before counting verified bytes.
            Interlocked.Exchange(ref _bytesFinished, 0);

            // Each task gets its own bucket and only that task adds to it, so the lists need no
            // lock. They are merged only after every task has ended.
            List<List<KeyValuePair<FileModel, string>>> buckets = new List<List<KeyValuePair<FileModel, string>>>();
            var tasks = new List<Task>();
            foreach (IEnumerable<FileModel> split in files.Split(CheckParallelism))
            {
                List<KeyValuePair<FileModel, string>> bucket = new List<KeyValuePair<FileModel, string>>();
                buckets.Add(bucket);
                tasks.Add(Task.Run(delegate
                {
                    foreach (FileModel file in split)
                    {
                        token.ThrowIfCancellationRequested();
                        // A null reason means the file matches its manifest. Any other value is
                        // the reason that gets logged.
                        string reason = UpdateUtills.StaleReason(rootPath, file, type, false);
                        if (reason != null) bucket.Add(new KeyValuePair<FileModel, string>(file, reason));

                        // The value returned by the Interlocked call is what is reported, so each
                        // report is a count that really occurred, even with many tasks running at
                        // once.
                        _progress.OverallProgress = Interlocked.Increment(ref _checkedFileCount);
                        _progress.BytesDone = Interlocked.Add(ref _bytesFinished, file.Size);
                    }
                }, token));
            }
            // Throws OperationCanceledException when the token is cancelled. A task that failed
            // shows up as an AggregateException.
            Task.WhenAll(tasks).Wait(token);

            List<FileModel> combinedFiles = new List<FileModel>();
            Dictionary<FileModel, string> combinedReasons = new Dictionary<FileModel, string>();
            foreach (List<KeyValuePair<FileModel, string>> bucket in buckets)
            {
                foreach (KeyValuePair<FileModel, string> found in bucket)
                {
                    combinedFiles.Add(found.Key);
                    // The indexer is used rather than Add, so a FileModel that appears twice keeps
                    // its last reason instead of throwing.
                    combinedReasons[found.Key] = found.Value;
                }
            }
            staleReasons = combinedReasons;
            return combinedFiles.ToArray();
        }

        /// <summary>
        /// Writes what a run found stale, with the reason each one matched no manifest, so a log
        /// read after the fact shows why a launch downloads at all.
        /// </summary>
        private static void LogStaleFiles(FileModel[] stale, Dictionary<FileModel, string> reasons)
        {
            // Nothing stale means nothing is logged, not even a summary line.
            if (stale.Length == 0) return;

            // OrdinalIgnoreCase for folders 
            FileModel[] ordered = stale
                .OrderBy(f => (f.SavePath ?? string.Empty) + "\\" + f.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // For example 3,000 stale files log 20 lines, then "… and 2980 more".
            int shown = Math.Min(ordered.Length, MaxStaleFileLinesLogged);
            for (int i = 0; i < shown; i++)
            {
                FileModel file = ordered[i];
                string reason;
                // A file missing from the reasons is still listed, with the plain reason "stale".
                if (!reasons.TryGetValue(file, out reason)) reason = "stale";
                Log.Info("check: stale " + file.SavePath + "\\" + file.Name + ": " + reason);
            }
            if (ordered.Length > shown)
                Log.Info("check: … and " + (ordered.Length - shown) + " more stale file(s)");
        }

        private void DownloadAndUnpacking(FileModel[] filesForUpdate, CancellationToken token)
        {
            // Reset for each run. Any worker that fails a file sets it to true, and Run returns
            // its inverse.
            _hasError = false;
            // From here on the bar counts verified stale files, not checked ones.
            _progress.OverallMax = filesForUpdate.Length;
            _progress.OverallProgress = 0;

            long bytesTotal = 0;
            foreach (FileModel file in filesForUpdate) bytesTotal += file.Size;
            _progress.BytesTotal = bytesTotal;
            _progress.BytesDone = 0;
            Interlocked.Exchange(ref _bytesFinished, 0);

            // A fresh source for each run. Workers capture the field when they set it, so they
            // must start only after this line.
            _downloadAndUnpackingDone = new TaskCompletionSource<int>();
            Task<int> finished = _downloadAndUnpackingDone.Task;

            // Every stale file starts on the download queue. The unpack queue and the attempt
            // counts start empty.
            _downloadQueue = new ConcurrentQueue<FileModel>(filesForUpdate);
            _unpackingQueue = new ConcurrentQueue<FileModel>();
            _attempts = new ConcurrentDictionary<FileModel, int>();
            _downloadWorkersActive = 0;
            _unpackWorkersActive = 0;
            _finishedFileCount = 0;
            _primaryFile = null;
            // Zeroing both allBytes and the previous tick's value together keeps the first tick's
            // speed from including an earlier run's bytes.
            Interlocked.Exchange(ref allBytes, 0);
            Interlocked.Exchange(ref bytesReceivedAtLastTick, 0);
            _throttle.Reset();
            _throttleActedOn = null;
            _throttleMeasuring = null;
            // Seed the report baseline with the starting mirror so the role cannot surface "CDN"
            // while the first mirror is still opening; only a real switch is reported.
            CdnMirror startingMirror = _router.Current;
            _mirrorReported = startingMirror == null ? null : startingMirror.Id;
            _startedOnMirror = _mirrorReported;
            // Clears any tick marked busy by an earlier run's timer.
            Interlocked.Exchange(ref _tickBusy, 0);
            // Restarted only after every counter is reset, so the elapsed time and allBytes cover
            // the same span.
            _downloadClock.Restart();

            // The timer starts before any worker, so the speed and the throttle check cover the
            // first second.
            System.Timers.Timer timer = CreateDownloadTimer();
            timer.Start();

            // Starts up to DownloadWorkers workers at once. Workers that find the queue already
            // emptied give their place back straight away.
            StartDownloadWorkers(token);

            try
            {
                // Returns when the source is set, or throws as soon as the token is cancelled.
                finished.Wait(token);
            }
            finally
            {
                // Waiting out the workers so the file streams are not still open when the
                // caller goes on to write into the same folder.
                WaitForWorkersToStop();

                _downloadClock.Stop();
                timer.Stop();
                // Clear the rate here rather than trusting the tick to do it: the timer is
                // about to be disposed and might not get one more turn to clear it.
                _progress.Speed = string.Empty;
                timer.Dispose();
            }

            // A worker that saw the cancellation sets the result to 0, so the wait can return
            // normally. This turns that case back into the cancellation.
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Waits for the download and unpacking workers to end.
        /// They poll their token between files and <see cref="Download"/> checks it while reading,
        /// so this returns almost at once — but until it returns they may still be writing an
        /// archive or extracting one the caller is about to delete, lock or leave behind.
        /// </summary>
        private void WaitForWorkersToStop()
        {
            // Gives up after 30 seconds and logs a warning, so a stuck worker cannot hold the
            // caller forever.
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while (Volatile.Read(ref _downloadWorkersActive) != 0 || Volatile.Read(ref _unpackWorkersActive) != 0)
            {
                if (DateTime.UtcNow >= deadline)
                {
                    Log.Warn("update: workers did not stop within 30s after cancellation");
                    return;
                }
                // Polls every 25 ms. The worker counts have no event to wait on.
                Thread.Sleep(25);
            }
        }

        /// <summary>
        /// Starts download workers for queued files until the configured concurrency is reached.
        /// </summary>
        private void StartDownloadWorkers(CancellationToken token)
        {
            // The queue is only looked at, not taken from. With 6 places and 3 files, up to 6
            // workers can start, and the ones that find nothing give their place back and call
            // TryFinish.
            while (!_downloadQueue.IsEmpty && TryClaimWorker(ref _downloadWorkersActive, _downloadWorkers))
            {
                // Set before each start, so the flag is already on by the time a worker might
                // clear it on the way out.
                _progress.IsDownloading = true;
                Task.Factory.StartNew(() => DownloadFiles(token));
            }
        }

        /// <summary>
        /// Starts unpack workers for completed archives until the fixed concurrency is reached.
        /// </summary>
        private void StartUnpackingWorkers(CancellationToken token)
        {
            // Bounded by MaxUnpackWorkers, 2 to 4 depending on processor count, whatever the
            // download setting is.
            while (!_unpackingQueue.IsEmpty && TryClaimWorker(ref _unpackWorkersActive, MaxUnpackWorkers))
            {
                _progress.IsUnpacking = true;
                Task.Factory.StartNew(() => UnpackingFiles(token));
            }
        }

        /// <summary>
        /// Takes a place among the workers running at once, whatever the settings currently allow. The
        /// count can fall as well as rise, so a worker that starts with nothing left to do still
        /// owes its place back.
        /// </summary>
        private static bool TryClaimWorker(ref int active, int ceiling)
        {
            int begun;
            do
            {
                // Compare-and-swap loop: read the count, give up at the ceiling, and try again if
                // another thread changed the count between the read and the swap.
                begun = Volatile.Read(ref active);
                // For example active 5 and ceiling 6 claim place 6. The next caller sees 6 and
                // gets false.
                if (begun >= ceiling) return false;
            }
            while (Interlocked.CompareExchange(ref active, begun + 1, begun) != begun);
            return true;
        }

        /// <summary>
        /// Download queued files until queue is empty.
        /// </summary>
        private void DownloadFiles(CancellationToken token)
        {
            FileModel file;
            // Runs until the queue is empty. Files that unpack workers put back are picked up by
            // whichever download worker is still running.
            while (_downloadQueue.TryDequeue(out file))
            {
                string localArchive = GetArchivePath(file);
                // Only one download at a time drives the per-file progress line. The others
                // download without it.
                bool primary = TryClaimPrimary(file);
                try
                {
                    // A pause held at the window is waited out between files, the file in
                    // hand still runs to its end.
                    _progress.WaitWhilePaused();
                    token.ThrowIfCancellationRequested();

                    _progress.SetStage(UpdateStage.Downloading, file.Name);//Report and write the file name
                    // A path relative to the mirror, built from the file's BaseUrl, Path and name.
                    // Download turns it into a full address through the router.
                    string url = Path.Combine(file.BaseUrl ?? string.Empty, file.Path, file.Name + ".zip");
                    Download(localArchive, url, file, token, primary);

                    _progress.SetStage(UpdateStage.Downloaded, file.Name);

                    token.ThrowIfCancellationRequested();
                    // The archive goes to the unpack queue only once it is fully on disk, and a
                    // worker is started at once in case none is running.
                    _unpackingQueue.Enqueue(file);
                    StartUnpackingWorkers(token);
                }
                catch (OperationCanceledException)
                {
                    // Ends the wait with 0 straight away. DownloadAndUnpacking then rethrows the
                    // cancellation once the workers have stopped.
                    _downloadAndUnpackingDone.TrySetResult(0);
                    // Released here because break skips the release after the try.
                    ReleasePrimary(file, primary);
                    break;
                }
                catch (Exception ex)
                {
                    _hasError = true;
                    
                    //Delete zip file
                    DeleteArchive(localArchive);

                    // The failure is reported and the worker moves on to the next file, so one bad
                    // file does not stop the others.
                    _progress.ReportError(UpdateStage.DownloadFailed, file.Name, ex);
                }

                // Released after every file, so the next file any worker starts can take the
                // progress line.
                ReleasePrimary(file, primary);
            }

            // Gives back the place claimed in StartDownloadWorkers.
            Interlocked.Decrement(ref _downloadWorkersActive);

            // The last download worker to leave may coincide with every unpack worker already
            // having finished, so nothing else would tell the run it is over.
            if (!token.IsCancellationRequested && !_downloadQueue.IsEmpty)
            {
                StartDownloadWorkers(token);
                return;
            }
            // Only the last download worker out clears the downloading flag.
            if (Volatile.Read(ref _downloadWorkersActive) == 0)
                _progress.IsDownloading = false;
            TryFinish();
        }

        private bool TryClaimPrimary(FileModel file)
        {
            // Succeeds only when no file holds the line, so exactly one download at a time owns
            // it.
            return Interlocked.CompareExchange(ref _primaryFile, file, null) == null;
        }

        private void ReleasePrimary(FileModel file, bool primary)
        {
            // Clears the line only if it still names this file, so it never takes the line from a
            // file that claimed it since.
            if (primary) Interlocked.CompareExchange(ref _primaryFile, null, file);
        }

        /// <summary>
        /// Returns the local archive path for a planned file.
        /// </summary>
        private string GetArchivePath(FileModel file)
        {
            // "<SavePath>\<Name>.zip" under the install folder, with the same containment check as
            // the folders.
            return PathUnderSavePath(Path.Combine(file.SavePath ?? string.Empty, file.Name + ".zip"));
        }

        /// <summary>
        /// Best-effort cleanup of a wrong or partial local archive.
        /// </summary>
        private static void DeleteArchive(string archivePath)
        {
            try
            {
                // Any failure is swallowed, so cleanup can never hide the error that led to it.
                if (File.Exists(archivePath)) File.Delete(archivePath);
            }
            catch
            {
                // Cleanup must still let the queue continue and report the original failure.
            }
        }

        /// <summary>
        /// Creates the one-second throughput timer.
        /// </summary>
        private System.Timers.Timer CreateDownloadTimer()
        {
            var timer = new System.Timers.Timer();//Timer for the data transfer rate
            // One-second ticks make each tick's byte difference a rate in bytes per second.
            timer.Interval = 1000;
            timer.Elapsed += delegate
            {
                // Reentrant ticks would race on the interlocked counters and notably
                // understate the rate the status line shows.
                if (Interlocked.CompareExchange(ref _tickBusy, 1, 0) != 0) return;
                try { OnDownloadTick(); }
                finally { Interlocked.Exchange(ref _tickBusy, 0); }
            };
            return timer;
        }

        /// <summary>
        /// Computes one-second download throughput without mutating download/unpack items.
        /// </summary>
        private void OnDownloadTick()
        {
            long bytesReceived = Interlocked.Read(ref allBytes);
            // For example allBytes 5,242,880 with 3,145,728 at the last tick gives 2,097,152,
            // shown as "2.00 MB/s".
            long speed = bytesReceived - Interlocked.Exchange(ref bytesReceivedAtLastTick, bytesReceived);
            _progress.Speed = string.Format("{0:0.00} MB/s", speed / 1024.0 / 1024);

            // A capped transfer is always at the cap, so measuring the mirror down for sitting there
            // would advance the failover on a fault that is configured and not a fault at all.
            DownloadRateLimiter cap = RateLimiter;
            // With a cap set, the meter is reset and nothing is measured, so removing the cap
            // starts measuring from scratch.
            if (cap != null && cap.LimitMbps > 0) { _throttle.Reset(); _throttleActedOn = null; return; }

            CdnMirror current = _router.Current;
            string mirrorId = current == null ? null : current.Id;
            // A new mirror starts a fresh measurement, so the old mirror's samples do not count
            // against it.
            if (!string.Equals(mirrorId, _throttleMeasuring, StringComparison.OrdinalIgnoreCase))
            {
                _throttle.Reset();
                _throttleMeasuring = mirrorId;
            }
            // The active download count goes in with the speed, so a slow second with few workers
            // is told apart from a slow second with many.
            _throttle.Tick(speed, Volatile.Read(ref _downloadWorkersActive));

            // Once the throttle passes, the flag is cleared, so a later throttled stretch on the
            // same mirror is acted on again.
            if (!_throttle.IsThrottled) { _throttleActedOn = null; return; }
            // Only the first throttled tick on a mirror acts; the rest return here.
            if (string.Equals(mirrorId, _throttleActedOn, StringComparison.OrdinalIgnoreCase)) return;
            _throttleActedOn = mirrorId;

            // A pinned router is never moved, so the throttle is only reported, flagged true.
            if (_router.IsPinned) { _progress.ReportThrottled(mirrorId, true); return; }
            // The report comes after the router has moved, so the window hears the new mirror's
            // id.
            if (_router.TryAdvance(current, "throttled")) { ReportMirrorIfChanged(); return; }
            // The router did not advance, so the throttle is reported with the flag false.
            _progress.ReportThrottled(mirrorId, false);
        }

        /// <summary>Reports the mirror in use when it is not the one last reported.</summary>
        private void ReportMirrorIfChanged()
        {
            CdnMirror current = _router.Current;
            string mirrorId = current == null ? null : current.Id;
            // The atomic swap means that when several threads call at once, only the one that sees
            // the old id reports the change.
            string reported = Interlocked.Exchange(ref _mirrorReported, mirrorId);
            if (!string.Equals(reported, mirrorId, StringComparison.OrdinalIgnoreCase))
                _progress.ReportMirrorChanged(mirrorId);
        }

        /// <summary>
        /// Unpacks downloaded archives, verifies them, and re-queues files that need another download.
        /// </summary>
        private void UnpackingFiles(CancellationToken token)
        {
            FileModel file;
            while (_unpackingQueue.TryDequeue(out file))
            {
                try
                {
                    // Checked before each archive, so a cancel stops the loop before the next
                    // extraction.
                    token.ThrowIfCancellationRequested();

                    _progress.SetStage(UpdateStage.Unpacking, file.Name);
                    string fileFolderPath = PathUnderSavePath(file.SavePath ?? string.Empty);
                    // The file the manifest names, with the same containment check as the archive.
                    string filePath = PathUnderSavePath(Path.Combine(file.SavePath ?? string.Empty, file.Name));
                    // Null when no entry in the archive extracts to the manifest's own path. In
                    // that case Verified reads the file from disk instead.
                    string extractedHash = Unpacking(fileFolderPath, filePath, token);

                    _progress.SetStage(UpdateStage.Verifying, file.Name);
                    if (Verified(file, filePath, extractedHash))
                    {
                        //Remove zip - unpacked file
                        DeleteArchive(GetArchivePath(file));

                        _progress.SetStage(UpdateStage.FileFinished, file.Name);
                        // The finished counters go up only here, so Remaining counts nothing that
                        // failed verification.
                        _progress.OverallProgress = Interlocked.Increment(ref _finishedFileCount);
                        _progress.BytesDone = Interlocked.Add(ref _bytesFinished, file.Size);

                        token.ThrowIfCancellationRequested();
                        continue;
                    }

                    //Delete zip file with bad content
                    DeleteArchive(GetArchivePath(file));

                    // The first failure stores 1 and each later one adds 1. With
                    // MaxAttemptsPerFile at 3, failures 1 and 2 queue the file again and the third
                    // gives up, so three downloads in all.
                    int attempts = _attempts.AddOrUpdate(file, 1, (key, existing) => existing + 1);
                    if (attempts >= MaxAttemptsPerFile)
                    {
                        _hasError = true;//Failed to extract or verify the file archive after 3 times.
                        _progress.ReportError(UpdateStage.UnpackFailed, file.Name, new InvalidOperationException("the file did not match the manifest after " + attempts + " attempts"));
                        // Gives up on this file only; the worker goes on to the next archive.
                        continue;
                    }

                    // The file goes back on the download queue, and a download worker is started
                    // because all of them may already have left.
                    _downloadQueue.Enqueue(file);
                    StartDownloadWorkers(token);
                }
                catch (OperationCanceledException)
                {
                    // Same as in DownloadFiles: ends the wait with 0 at once and leaves the loop.
                    _downloadAndUnpackingDone.TrySetResult(0);
                    break;
                }
                catch (Exception ex)
                {
                    _hasError = true;

                    //Delete zip file                   
                    DeleteArchive(GetArchivePath(file));

                    _progress.ReportError(UpdateStage.UnpackFailed, file.Name, ex);
                }
            }

            // Gives back the place claimed in StartUnpackingWorkers.
            Interlocked.Decrement(ref _unpackWorkersActive);

            // More archives may have been queued while this worker was leaving; otherwise the
            // last worker out checks whether the whole run is over.
            if (!token.IsCancellationRequested && !_unpackingQueue.IsEmpty)
            {
                StartUnpackingWorkers(token);
                return;
            }
            // Only the last unpack worker out clears the unpacking flag.
            if (Volatile.Read(ref _unpackWorkersActive) == 0)
                _progress.IsUnpacking = false;
            TryFinish();
        }

        /// <summary>
        /// Accepts a downloaded file only after both archive size and extracted content match.
        /// A null hash means the target was already on disk and is read back to hash it; anything
        /// else is the hash the extraction computed while the bytes still sat in memory, which
        /// needs no second pass over the file and proves the same thing: the extracted file is the
        /// named size and carries the hash the manifest expects.
        /// </summary>
        private bool Verified(FileModel file, string filePath, string extractedHash)
        {
            // With no hash from extraction, the file on disk is checked in full against its
            // manifest.
            if (extractedHash == null) return UpdateUtills.CheckFile(_savePath, file, UpdateTypes.Full, true);
            FileInfo info = new FileInfo(filePath);
            // For example a 4,096-byte file is accepted only if it is 4,096 bytes long on disk and
            // its CRC text equals file.Hash.
            return info.Exists && info.Length == file.Size && extractedHash == file.Hash;
        }
        private void Download(string savePath, string relativePath, FileModel file, CancellationToken token, bool primary, bool retry = true)
        {
            // The mirror is captured once per attempt, and the read loop compares against it to
            // notice a switch.
            CdnMirror mirror = _router.Current;
            string url = _router.Resolve(mirror, relativePath);

            try
            {
                // A local or UNC source is copied instead of requested, then returns without going
                // through the HTTP path.
                if (UpdateSource.IsLocal(url))
                {
                    CopyFromLocalSource(savePath, UpdateSource.ToLocalPath(url), file, token, primary);
                    return;
                }

                long localFileLength = 0;
                var downloadRequest = (HttpWebRequest)WebRequest.Create(url);
                // Sends the current user's Windows credentials to hosts that ask for them.
                downloadRequest.Credentials = CredentialCache.DefaultCredentials;

                //The resume point is everything already held on disk: a run that had to change
                // mirrors partway holds part of the file from each, and measuring the length keeps both.
                if (File.Exists(savePath))
                    localFileLength = new FileInfo(savePath).Length;
                // With nothing held this asks for everything from byte 0.
                downloadRequest.AddRange(localFileLength);

                using (var fileResponse = (HttpWebResponse)downloadRequest.GetResponse())
                {
                    //Only a 206 says the bytes already on disk are this file's. A 200 means the
                    // host answered with a whole file while the request was saying it held part 
                    // of one; appending that to held bytes yields a file that fails its own hash.
                    // Failing here instead lets the file be taken fresh from byte zero on the next pass.
                    if (localFileLength > 0 && fileResponse.StatusCode != HttpStatusCode.PartialContent)
                        throw new IOException("a resume was answered with " + (int)fileResponse.StatusCode + " " + fileResponse.StatusDescription + " instead of 206 Partial Content");

                    using (Stream responseStream = fileResponse.GetResponseStream())
                    {
                        // For a 206 this is the count of bytes still to come, not the whole file,
                        // and -1 when the host gives no length.
                        long fileLength = fileResponse.ContentLength;
                        // Create truncates for a fresh start, and Append keeps the held bytes for
                        // a resume.
                        using (FileStream localStream = localFileLength == 0
                            ? new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None)
                            : new FileStream(savePath, FileMode.Append, FileAccess.Write, FileShare.None))
                        {
                            byte[] downloadBuffer = new byte[DownloadBufferBytes];

                            // The whole archive's length: the bytes held plus the bytes announced.
                            if (primary) _progress.FileMax = fileLength + localFileLength;
                            long totalReceived = localFileLength;
                            int bytesSize;
                            while ((bytesSize = responseStream.Read(downloadBuffer, 0, downloadBuffer.Length)) > 0)
                            {
                                token.ThrowIfCancellationRequested();

                                localStream.Write(downloadBuffer, 0, bytesSize);
                                totalReceived += bytesSize;

                                if (primary)
                                {
                                    _progress.FileProgress = totalReceived;
                                    // For example 31,457,280 of 125,829,120 bytes shows 25%. An
                                    // unknown length shows 100%.
                                    int filePercent = _progress.FileMax > 0 ? (int)(_progress.FileProgress * 100.0 / _progress.FileMax) : 100;
                                    _progress.SetFileStage(UpdateStage.Downloading, file.Name, filePercent);
                                }

                                // Counted before the rate limit is applied, so the speed reflects
                                // bytes written, not bytes allowed.
                                Interlocked.Add(ref allBytes, bytesSize);
                                var limiter = RateLimiter;
                                // Each chunk is charged to the shared limiter after it has been
                                // written.
                                if (limiter != null) limiter.Take(bytesSize, token);

                                // A switch made between reads stops the stream early; what is
                                // already on disk is the part that resumes.
                                CdnMirror current = _router.Current;
                                if (current != null && mirror != null
                                    && !string.Equals(current.Id, mirror.Id, StringComparison.OrdinalIgnoreCase))
                                    throw new IOException("mirror changed");
                            }
                            // A response that ends before its announced length leaves a partial file,
                            // which is reported rather than treated as complete.
                            if (fileLength > 0 && totalReceived < localFileLength + fileLength)
                                throw new IOException("the response ended " + (localFileLength + fileLength - totalReceived) + " byte(s) short");

                            // The file line is cleared only after a complete transfer. A failed
                            // one leaves it for the retry or the next primary file.
                            if (primary) _progress.ClearFileStage();
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // Cancellation is never retried or sent to another mirror.
                if (error is OperationCanceledException) throw;

                // Walk to the next mirror on a failure of the connection. A host that ANSWERED
                // ( 404, 410 ) means the file does not exist at this source, so switching mirrors
                // is not tried for it.
                if (!HostAnswered(error) && _router.TryAdvance(mirror, "download " + file.Name + ": " + error.Message))
                {
                    ReportMirrorIfChanged();
                    // Passes retry on unchanged, so a restart from byte zero is still available
                    // after any number of mirror switches.
                    Download(savePath, relativePath, file, token, primary, retry);
                }
                // One more try from byte zero, with whatever was held on disk thrown away.
                else if (retry)
                {
                    // The held bytes are thrown away, and retry false means a second failure is
                    // rethrown instead of tried again.
                    if (File.Exists(savePath)) File.Delete(savePath);
                    Download(savePath, relativePath, file, token, primary, false);
                }
                else throw;
            }
        }

        /// <summary>
        /// True when the host answered with 404 or 410: the file is missing at the source rather
        /// than the connection having failed.
        /// </summary>
        private static bool HostAnswered(Exception error)
        {
            WebException webError = error as WebException;
            // Anything other than a WebException carrying an HTTP response counts as a connection
            // failure.
            if (webError == null) return false;
            HttpWebResponse response = webError.Response as HttpWebResponse;
            if (response == null) return false;
            return response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Gone;
        }

        /// <summary>
        /// Copies an update file from a local UNC folder through the same byte/share progress path as HTTP.
        /// </summary>
        private void CopyFromLocalSource(string savePath, string sourcePath, FileModel file, CancellationToken token, bool primary)
        {
            // A local copy always starts from byte zero: Create truncates whatever was held.
            using (var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var dst = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[81920];
                // Here the source length is the whole archive, since a copy never resumes.
                if (primary) _progress.FileMax = src.Length;
                long total = 0;
                int n;
                while ((n = src.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    dst.Write(buffer, 0, n);
                    total += n;
                    if (primary)
                    {
                        _progress.FileProgress = total;
                        int pct = _progress.FileMax > 0 ? (int)(_progress.FileProgress * 100.0 / _progress.FileMax) : 100;
                        _progress.SetFileStage(UpdateStage.Copying, file.Name, pct);
                    }
                    // Counted the same way as HTTP bytes, so the speed and the throttle meter see
                    // local copies too.
                    Interlocked.Add(ref allBytes, n);
                    var limiter = RateLimiter;
                    if (limiter != null) limiter.Take(n, token);
                }
                if (primary) _progress.ClearFileStage();
            }
        }

        /// <summary>
        /// Extract archive in the same folder tree as in the archive itself  
        /// </summary>
        private static string Unpacking(string fileFolderPath, string filePath, CancellationToken token)
        {
            // Resolved once, so each entry's resolved path can be compared against it.
            string destinationFolder = Path.GetFullPath(fileFolderPath);
            string destinationPrefix = destinationFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string targetFilePath = Path.GetFullPath(filePath);
            string extractedHash = null;

            // Opens the archive that Download wrote at the same path GetArchivePath gives.
            using (ZipArchive archive = ZipFile.OpenRead(filePath + ".zip"))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    token.ThrowIfCancellationRequested();

                    //Entries that would land outside the destination folder are refused.
                    string destinationPath = Path.GetFullPath(Path.Combine(destinationFolder, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // For example an entry named "../x.dll" resolves beside the folder, not under
                    // it, and the whole archive is refused.
                    if (!destinationPath.StartsWith(destinationPrefix, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Zip entry escapes the destination folder: " + entry.FullName);

                    // A name ending in a slash is a folder entry and only creates the folder.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith("\\", StringComparison.Ordinal))
                    {
                        Directory.CreateDirectory(destinationPath);
                    }
                    else
                    {
                        // Creates the entry's parent folders, which the archive need not list as
                        // entries of their own.
                        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));

                        // The manifest's own file is hashed as its bytes are written instead of
                        // being read back afterwards.
                        if (string.Equals(destinationPath, targetFilePath, StringComparison.OrdinalIgnoreCase))
                            extractedHash = ExtractAndHash(entry, destinationPath, token);
                        else
                            entry.ExtractToFile(destinationPath, true);
                    }
                }
            }

            // Null when no entry matched the target path.
            return extractedHash;
        }

        /// <summary>
        /// Writes one archive entry to disk while hashing exactly the bytes that were written.
        /// Returns the as-written hash.
        /// </summary>
        private static string ExtractAndHash(ZipArchiveEntry entry, string target, CancellationToken token)
        {
            // A CRC-32 built up as each block is written, so the file is never read back for its
            // hash.
            Crc32 hash = new Crc32();
            byte[] buffer = new byte[81920];
            using (Stream source = entry.Open())
            using (FileStream dst = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    dst.Write(buffer, 0, read);
                    // Hashes exactly the bytes just written, in the same order.
                    hash.TransformBlock(buffer, 0, read, null, 0);
                }
            }
            // Finishes the hash after the streams are closed. Only the buffered blocks count, so
            // the empty final block adds nothing.
            hash.TransformFinalBlock(new byte[0], 0, 0);

            // The entry's own timestamp is kept like ExtractToFile keeps it.
            File.SetLastWriteTime(target, entry.LastWriteTime.DateTime);
            // The hex text is compared directly with file.Hash in Verified.
            return Crc32.ToHex(hash.Hash);
        }

        /// <summary>
        /// Raises completion only after all downloads have been dequeued and all unpack work is done.
        /// </summary>
        private void TryFinish()
        {
            // All four conditions must hold: no active download or unpack worker and both queues
            // empty. Each worker calls this on the way out.
            if (Volatile.Read(ref _downloadWorkersActive) == 0
                && Volatile.Read(ref _unpackWorkersActive) == 0
                && _downloadQueue.IsEmpty
                && _unpackingQueue.IsEmpty)
            {
                // TrySetResult means extra calls, or a cancellation that already set 0, do
                // nothing.
                _downloadAndUnpackingDone.TrySetResult(1);
            }
        }
    }
}
