using System;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using System.Windows.Interop;
using WebLauncher.Bridge;
using WebLauncher.Bridge.Modules;
using WebLauncher.Diagnostics;
using WebLauncher.Presence;
using WebLauncher.UtillsClasses;
using WebLauncher.Updating;
using WebLauncher.DataContractModels;
using System.Collections.Generic;
using System.Diagnostics;

namespace WebLauncher.Shell
{
    /// <summary>
    /// The single launcher window. It hosts WebView2, wires the browser
    /// bridge, and runs the update check the UI asks for.
    /// </summary>
    public partial class LauncherWindow : Window, IWindowCommands, ILauncherContext, IFolderPicker
    {
        /// <summary>
        /// Monotonic millisecond clock shared by every window. The progress coalescer reads it
        /// through Now, so wall-clock changes cannot disturb its timing.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// The first background tick also waits one full interval. LoadFeed already runs an
        /// immediate check, so the timer only has to cover the time after it.
        /// </summary>
        private static readonly TimeSpan VersionInterval = TimeSpan.FromMinutes(15);

        private readonly string _uiUrl;
        private readonly OriginPolicy _policy;
        private WebViewHost _host;
        private WebViewBridge _bridge;
        private UpdateModule _update;
        private DownloadRateLimiter _limiter;
        private VersionGate _versionGate;
        private System.Threading.Timer _versionTimer;
        private GameModule _game;
        private SelfUpdateModule _selfUpdate;
        private IBridgeEvents _events;
        private CdnRouter _router;
        private CdnRouter _versionRouter;
        /// <summary>
        /// Volatile because the feed task writes these on a pool thread, while the UI thread, the
        /// timer and the bridge modules read them.
        /// </summary>
        private volatile UpdateConfig _feed;
        private volatile string _feedError;
        /// <summary>
        /// The page's fixed design size in device-independent units. SizeToPage adds the window
        /// frame to it.
        /// </summary>
        private const double PageWidth = 1450;
        private const double PageHeight = 815;
        private TrayIcon _tray;
        private bool _startInTray;
        private bool _exiting;
        private ServerSelection _selection;
        private CheckOutcome _lastCheck;
        public LauncherWindow(string uiUrl)
        {
            InitializeComponent();
            _uiUrl = uiUrl;
            _policy = new OriginPolicy(uiUrl);
            // Gives the control a dark background until the page paints its own.
            View.DefaultBackgroundColor = System.Drawing.Color.FromArgb(22, 24, 29);
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Sizes the window to the page: the page's fixed size plus whatever
        /// frame the window itself draws, fitted to the screen.
        /// </summary>
        private void SizeToPage()
        {
            // Only meaningful after layout, so this must run from Loaded. For example, a 1466-wide
            // window around a 1450-wide view gives a 16-unit frame.
            double frameWidth = ActualWidth - View.ActualWidth;
            double frameHeight = ActualHeight - View.ActualHeight;

            var work = SystemParameters.WorkArea;
            Size size = WindowSizing.Fit(PageWidth, PageHeight,
                                         frameWidth, frameHeight,
                                         work.Width, work.Height);
            Log.Info("shell: sizing to " + size.Width + "x" + size.Height +
                     " for a " + PageWidth + "x" + PageHeight + " page (frame " + frameWidth + "x" + frameHeight + ")");

            Width = size.Width;
            Height = size.Height;
            // Centres the window in the work area. Math.Max keeps the top-left corner inside the
            // work area when the window is larger than it. For example, a 1920 work area and a
            // 1466 window give Left = work.Left + 227.
            Left = work.Left + Math.Max(0, (work.Width - Width) / 2);
            Top = work.Top + Math.Max(0, (work.Height - Height) / 2);
        }

        /// <summary>
        /// Shows the window. When start-in-tray is on, it is moved off-screen and made
        /// unfocusable first, then hidden to the tray once it has opened - so the user
        /// never sees it.
        /// </summary>
        /// <param name="inTray">Whether this run should start hidden to the tray.</param>
        public void Start(bool inTray)
        {
            _startInTray = inTray;

            if (inTray)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                // Far off-screen, so nothing is visible between Show and the hide in OnLoaded.
                Left = Top = -32000;
                ShowActivated = false;
                ShowInTaskbar = false;
            }

            // Show raises Loaded, and the tray hide happens there.
            Show();
        }

        /// <summary>
        /// Whether the developer settings force the local UI.
        /// </summary>
        private static bool IsForceLocalUi()
        {
            var value = DevSettings.Get("ForceLocalUi");
            // Only "true" (in any case) or "1" turns this on. Null, empty or any other value
            // counts as off.
            return !string.IsNullOrEmpty(value) &&
                   (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1");
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Setup runs once, even if Loaded is raised again.
            Loaded -= OnLoaded;

            bool showAfterFirstPaint = false;
            if (_startInTray)
            {
                _startInTray = false;
                bool hidden = HideToTray();
                // Restored after the hide, so a later ShowFromTray shows a normal, focusable
                // window with a taskbar button.
                ShowInTaskbar = true;
                ShowActivated = true;
                if (!hidden)
                {
                    Log.Warn("shell: could not start in the tray, showing the window");
                    showAfterFirstPaint = true;
                }
            }
            // Runs after the tray hide because it also resets Left and Top. That brings a window
            // whose hide failed back from off-screen, and makes a hidden one reappear centred.
            SizeToPage();
            // Needed because ShowActivated was false when the window was first shown.
            if (showAfterFirstPaint) Activate();

            var apiHeaders = new ApiHeaderPolicy(
                LauncherSettings.Resolve("GarlavikApiKey"),
                LauncherSettings.Resolve("WikiApiToken"));
            _host = new WebViewHost(View, _policy, _uiUrl, IsForceLocalUi(), apiHeaders);
            // Subscribed before StartAsync so the Ready event cannot be missed.
            _host.Ready += OnCoreReady;

            try
            {
                await _host.StartAsync(AppDomain.CurrentDomain.BaseDirectory,
                                       LauncherSettings.Resolve("WebView2Folder"));
            }
            catch (WebViewRuntimeException ex)
            {
                Log.Error("shell: WebView2 could not start", ex);
                MessageBox.Show("The launcher needs the Microsoft Edge WebView2 runtime, and it could not be started." +
                                Environment.NewLine + Environment.NewLine +
                                "Reinstall the launcher, or install the runtime from:" + Environment.NewLine +
                                "https://developer.microsoft.com/microsoft-edge/webview2/",
                                "WebView2 missing");
                Close();
            }
            catch (WebViewConfigurationException ex)
            {
                Log.Error("shell: the configured WebUiUrl is not usable", ex);
                MessageBox.Show(ex.Message + Environment.NewLine + Environment.NewLine +
                                "Set the WebUiUrl value in:" + Environment.NewLine +
                                AppDomain.CurrentDomain.SetupInformation.ConfigurationFile,
                                "Launcher not configured");
                Close();
            }
            catch (Exception ex)
            {
                Log.Error("shell: the web shell failed to start", ex);
                // _bridge is only set in OnCoreReady. The fallback page is tried only once the
                // browser core is up. When it is shown, the window stays open.
                if (_bridge != null && _host.TryShowFallback()) return;
                MessageBox.Show("The launcher could not start its interface." + Environment.NewLine + Environment.NewLine +
                                "There may be more in the log:" + Environment.NewLine + (Log.CurrentPath ?? "(no log file)"),
                                "Launcher failed to start");
                Close();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            var bridge = _bridge;
            if (bridge != null) bridge.Detach();

            var host = _host;
            if (host != null) host.Shutdown();

            var versionTimer = _versionTimer;
            if (versionTimer != null) versionTimer.Dispose();

            // Set before the tray is disposed, so tray or hide requests that arrive later become
            // no-ops.
            _exiting = true;
            var tray = _tray;
            // Cleared before Dispose so no other path can reach an icon that is being disposed.
            _tray = null;
            if (tray != null) tray.Dispose();

            base.OnClosed(e);
        }

        private void OnCoreReady(object sender, CoreWebView2 core)
        {
            // Captured by the DeferredEvents lambda and assigned below. Until then, events sent
            // through deferredEvents are dropped.
            WebViewBridge bridge = null;
            // Module constructors need the events service; the bridge that provides it is
            // built after them. A deferred forwarder bridges the two without a second phase.
            var deferredEvents = new DeferredEvents(() => bridge);

            var progress = new ProgressCoalescer(deferredEvents, Now, 100);
            var accounts = new AccountsModule(new SettingsAccountsStorage());

            // Created before the update module because the module's version provider
            // hands launcher/start the gate's view of the disk.
            var versionGate = new VersionGate(new SettingsPatchVersionStorage());
            // Reads _events at call time. Changes raised before the bridge exists are not sent to
            // the page.
            versionGate.Changed += (VersionGate changed) =>
            {
                IBridgeEvents events = _events;
                if (events != null) events.Send("update/version", changed.View());
            };
            _versionGate = versionGate;

            var updateModule = new UpdateModule(this, progress, outcome =>
            {
                // The outcome may be null. In that case the page gets needsUpdate false, zero
                // counts and a null type.
                _lastCheck = outcome;
                // The gate is server-scoped, so an outcome is only recorded once a server is
                // selected.
                if (_selection != null) versionGate.RecordOutcome(outcome);
                IBridgeEvents events = _events;
                if (events != null) events.Send("update/checked",
                    new
                    {
                        needsUpdate = outcome != null && outcome.NeedsUpdate,
                        files = outcome == null ? 0 : outcome.Files,
                        bytes = outcome == null ? 0L : outcome.Bytes,
                        type = outcome == null ? null : outcome.Type.ToString()
                    });
            });
            _update = updateModule;
            var limiter = new DownloadRateLimiter();
            // Applied again from PreferencesChanged, so a changed limit takes effect without a
            // restart.
            limiter.LimitMbps = ReadSpeedLimit();
            _limiter = limiter;
            updateModule.RateLimiter = limiter;
            // A delegate rather than a value, so the current setting is read each time workers are
            // started.
            updateModule.DownloadWorkers = ReadDownloadThreads;
            updateModule.Gate = versionGate;
            updateModule.RefreshVersion = RefreshVersion;

            var commandModules = new List<IBridgeModule>();
            // These lambdas read IsRunning at call time, which lets server, CDN and launcher
            // commands see a running update.
            var launcherModule = new LauncherModule(this, () => updateModule.IsRunning);
            launcherModule.Gate = versionGate;
            commandModules.Add(launcherModule);
            commandModules.Add(updateModule);
            commandModules.Add(accounts);
            var gameModule = new GameModule(this, accounts);
            gameModule.Gate = versionGate;
            // A refresh before launch happens only when background checking is off. When it is on,
            // the timer keeps the answer current.
            gameModule.RefreshBeforeStart = () => !ReadBackgroundCheck();
            gameModule.Refresh = RefreshVersion;
            _game = gameModule;
            commandModules.Add(gameModule);
            var windowModule = new WindowModule(this);
            windowModule.CloseAction = ReadCloseAction;
            // Queued onto the UI thread. If the tray icon cannot be shown, the window closes
            // rather than staying up with the tray action ignored.
            windowModule.HideToTray = () => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!HideToTray()) Close();
            }));
            commandModules.Add(windowModule);
            var settingsModule = new SettingsModule(new SettingsInstallFolderStorage(), this);
            settingsModule.Preferences = new SettingsPreferences();
            settingsModule.AutostartStore = new RegistryAutostartStore();
            settingsModule.ExecutablePath = ExecutablePath();
            // The rate limit changes in place. The refresh runs on a pool thread because
            // RefreshVersion does network work.
            settingsModule.PreferencesChanged = () =>
            {
                DownloadRateLimiter currentLimiter = _limiter;
                if (currentLimiter != null) currentLimiter.LimitMbps = ReadSpeedLimit();
                if (ReadBackgroundCheck()) System.Threading.Tasks.Task.Factory.StartNew(RefreshVersion);
            };
            settingsModule.FolderChanged = () =>
            {
                // Same version, different folder: patch.version may say "current" on a clean
                // folder, and verification then finds the game empty. So every cached answer
                // is void - the fetch below repopulates.
                versionGate.ForgetAll();
                System.Threading.Tasks.Task.Factory.StartNew(RefreshVersion);
            };
            commandModules.Add(settingsModule);
            commandModules.Add(new ServersModule(this, () => updateModule.IsRunning, (server, lang) =>
            {
                // Order matters here. Save first, then resolve against the feed already held, then
                // drop the last check, which described the previous server.
                LauncherSettings.SaveSelection(server, lang);
                _selection = LauncherSettings.ResolveSelection(_feed);
                _lastCheck = null;
                // The gate is server-scoped. A switch must not let the next open trust a
                // cache written for the previous server - that answer is about the wrong
                // folder, and its folder hashes say nothing here.
                ServerSelection chosen = _selection;
                if (chosen != null) versionGate.Select(chosen.ServerId, chosen.Lang);
                // Runs after Select, so the fetch fills the cache for the new server.
                System.Threading.Tasks.Task.Factory.StartNew(RefreshVersion);
            }));
            commandModules.Add(new CdnModule(this, () => updateModule.IsRunning,
                id => LauncherSettings.SavePinnedCdn(id), deferredEvents));
            var selfUpdateModule = new SelfUpdateModule(this, deferredEvents, AppDomain.CurrentDomain.BaseDirectory, this);
            _selfUpdate = selfUpdateModule;
            commandModules.Add(selfUpdateModule);

            // Built last, once every module exists. From here on, deferredEvents resolves to this
            // bridge.
            bridge = new WebViewBridge(core, new BridgeDispatcher(commandModules), _policy, Dispatcher);
            _bridge = bridge;
            _events = bridge;

            // Best-effort: a `.old` the process could not delete at startup.
            string installRoot = AppDomain.CurrentDomain.BaseDirectory;
            // Runs off the UI thread and its result is ignored. Startup does not wait for it.
            System.Threading.Tasks.Task.Factory.StartNew(() => LauncherSwap.CleanOldFiles(installRoot));

            // Called after _events is set, so the launcher/feed event can reach the page.
            LoadFeed();
        }

        /// <summary>
        /// Does nothing until the feed has loaded and produced a server and the version router. The
        /// fields are copied to locals because other threads write them.
        /// </summary>
        private void RefreshVersion()
        {
            ServerSelection selection = _selection;
            VersionGate gate = _versionGate;
            CdnRouter router = _versionRouter;
            if (selection == null || gate == null || router == null) return;
            gate.Refresh(router, selection.ClientBaseUrl, selection.ServerBaseUrl);
        }

        private static int ReadSpeedLimit()
        {
            // Defaults used when the settings cannot be read: limit 0, 6 download threads, close
            // action "close".
            try { return Properties.Settings.Default.SpeedLimitMbps; }
            catch { return 0; }
        }

        private static int ReadDownloadThreads()
        {
            try { return Properties.Settings.Default.DownloadThreads; }
            catch { return 6; }
        }

        private static string ReadCloseAction()
        {
            try { return CloseActions.Normalize(Properties.Settings.Default.CloseAction); }
            catch { return "close"; }
        }

        /// <summary>
        /// The launcher executable, for autostart, or null when it
        /// cannot be determined (a test host, say).
        /// </summary>
        public static string ExecutablePath()
        {
            var self = System.Reflection.Assembly.GetEntryAssembly();
            return self == null ? null : self.Location;
        }

        /// <summary>
        /// Sends the window to the tray. Returns false when the tray icon could not be
        /// shown, in which case the caller keeps the window visible rather than leaving
        /// the launcher running with no way to get back to it.
        /// </summary>
        private bool HideToTray()
        {
            // While closing, this reports success so callers neither Close again nor show the
            // window.
            if (_exiting) return true;
            try
            {
                // Created on first use and then reused. The title is null until the feed loads,
                // and LoadFeed sets it afterwards.
                if (_tray == null) _tray = new TrayIcon(ShowFromTray, ExitFromTray);
                UpdateConfig feed = _feed;
                _tray.Show(feed == null ? null : feed.UpdaterTitle);
            }
            catch (Exception ex)
            {
                Log.Error("tray: could not show the tray icon", ex);
                return false;
            }

            // Hidden only after the icon is showing, so there is always a way back to the window.
            Hide();
            Log.Info("shell: hidden to the tray");
            return true;
        }

        /// <summary>
        /// Brings the window back, whether it was hidden to the tray or closed with the
        /// tray on.
        /// </summary>
        public void ShowFromTray()
        {
            if (_exiting) return;
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            var tray = _tray;
            // Only one way back is on offer at a time: the icon goes away while the window is
            // visible.
            if (tray != null) tray.Hide();
        }

        private void ExitFromTray()
        {
            Log.Info("shell: closed from the tray");
            // Queued onto the dispatcher instead of closing inside the tray callback.
            Dispatcher.BeginInvoke(new Action(Close));
        }

        /// <summary>
        /// Whether to check the build in the background. The setting owns the answer;
        /// when settings cannot be read, checking is the safer default - it is read-only
        /// and touches no game file.
        /// </summary>
        private static bool ReadBackgroundCheck()
        {
            try { return Properties.Settings.Default.BackgroundCheck; }
            catch { return true; }
        }

        /// <summary>
        /// Keeps checking for a new build while the window stays open, so a session
        /// the player leaves running does not sit on a stale answer.
        /// </summary>
        private void StartVersionTimer()
        {
            // Created once, even if LoadFeed runs again.
            if (_versionTimer != null) return;
            // Runs on a pool thread. The setting is read on every tick, so turning background
            // checks back on resumes them without a restart. Ticks are skipped during a download
            // or while the game runs.
            _versionTimer = new System.Threading.Timer(_ =>
            {
                var update = _update;
                var game = _game;
                if (!ReadBackgroundCheck() ||
                    (update != null && update.IsRunning) ||
                    (game != null && game.IsGameRunning)) return;
                RefreshVersion();
            }, null, VersionInterval, VersionInterval);
        }

        private static long Now()
        {
            return Clock.ElapsedMilliseconds;
        }

        private void LoadFeed()
        {
            // Checked before any network work. With no mirrors, neither router could serve
            // anything.
            if (CdnRouter.IsUnusable(CdnCatalog.Mirrors()))
            {
                Log.Error("shell: no CDN mirrors are configured", null);
                MessageBox.Show("No download mirrors are configured in this build.", "Launcher not configured");
                Close();
                return;
            }

            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                try
                {
                    // Order matters: the router, then the feed fetched through it, then the server
                    // resolved from that feed. The failover warnings need both the router and the
                    // feed.
                    _router = CdnRouter.Automatic();
                    _feed = DownloadUtills.GetUpdateConfig(_router);
                    Log.Info("feed: loaded, title=" + _feed.UpdaterTitle);
                    Log.Info("servers: site ids " + ServerCatalog.Describe(_feed));
                    _selection = LauncherSettings.ResolveSelection(_feed);
                    WarnIfArchiveFailoverIsInert(_feed);

                    // Its own router: the size probe hammers the front door, and must
                    // not poison the game downloads a failed check would have walked into.
                    CdnRouter versionRouter = CdnRouter.Automatic();
                    // With this off, a failed size probe leaves no preference behind that the
                    // download router would follow.
                    versionRouter.RemembersSuccess = false;
                    _versionRouter = versionRouter;

                    // Before the first fetch, so a network failure is explained by the
                    // cached answer rather than just by an error string.
                    ServerSelection first = _selection;
                    if (first != null) _versionGate.Select(first.ServerId, first.Lang);
                    RefreshVersion();
                    StartVersionTimer();

                    if (_selection == null)
                    {
                        Log.Warn("servers: the feed declares no usable server");
                    }
                    else
                    {
                        Log.Info("servers: using " + _selection.ServerId + "/" + _selection.Lang +
                                 " dir=" + _selection.Dir);
                    }
                }
                catch (Exception ex)
                {
                    string id = Log.NewCorrelationId();
                    _feedError = "the update feed could not be loaded (ref " + id + ")";
                    Log.Warn("feed: could not load ref=" + id + ": " + ex.Message);
                }

                // Skipped when the bridge does not exist yet.
                IBridgeEvents events = _events;
                if (events != null)
                {
                    events.Send("launcher/feed", new { loaded = _feed != null, title = _feed == null ? null : _feed.UpdaterTitle, error = _feedError });
                    Log.Info("feed: announced launcher/feed loaded=" + (_feed != null));
                }

                UpdateConfig loaded = _feed;
                if (loaded != null)
                {
                    // The tray is touched only on the UI thread.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var tray = _tray;
                        if (tray != null) tray.SetTitle(loaded.UpdaterTitle);
                    }));
                }

                var selfUpdate = _selfUpdate;
                // Self-update availability is announced only once a feed has loaded.
                if (_feed != null && selfUpdate != null) selfUpdate.AnnounceAvailability();
            });
        }

        private void WarnIfArchiveFailoverIsInert(UpdateConfig feed)
        {
            CdnRouter router = _router;
            if (feed == null || router == null) return;
            foreach (string warning in ServerCatalog.ArchiveFailoverWarnings(router.Mirrors.Count, feed))
                Log.Warn(warning);
        }

        // --- ILauncherContext ------------------------------------------------

        public string SavePath
        {
            get { return LauncherSettings.ResolveSavePath(); }
        }

        public ServerSelection Selection
        {
            get { return _selection; }
        }

        public CheckOutcome LastCheck
        {
            get { return _lastCheck; }
        }

        public UpdateTarget Target
        {
            get
            {
                ServerSelection selection = _selection;
                if (selection == null) return null;
                // A new object on every read, or null while no server is selected.
                return new UpdateTarget
                {
                    ClientBaseUrl = selection.ClientBaseUrl,
                    ServerBaseUrl = selection.ServerBaseUrl,
                    LocaleDir = selection.Dir
                };
            }
        }

        public UpdateConfig Feed
        {
            get { return _feed; }
        }

        public string FeedError
        {
            get { return _feedError; }
        }

        public string PatchBaseUrl
        {
            get { UpdateConfig feed = _feed; return feed == null ? null : feed.PatchPath; }
        }

        public CdnRouter Router
        {
            get { return _router; }
        }

        public string UiSource
        {
            // Reports "remote" before the host exists.
            get { var host = _host; return host == null ? "remote" : host.UiSource; }
        }

        // --- IWindowCommands ---------------------------------------------

        public void Minimize()
        {
            Dispatcher.BeginInvoke(new Action(() => WindowState = WindowState.Minimized));
        }

        void IWindowCommands.Close()
        {
            Dispatcher.BeginInvoke(new Action(Close));
        }

        public void BeginDrag()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try { NativeWindowDrag.Begin(new WindowInteropHelper(this).Handle); }
                catch (Exception ex) { Log.Warn("shell: could not begin a window drag: " + ex.Message); }
            }));
        }

        /// <summary>
        /// The native folder picker, owned by this window so it stays modal to the
        /// launcher and centres over it. Returns null when the player cancels.
        /// </summary>
        public string PickFolder(string current)
        {
            // Called from another thread, this blocks until the dialog closes and returns its
            // result.
            if (!Dispatcher.CheckAccess())
                return (string)Dispatcher.Invoke(new Func<string, string>(PickFolder), current);

            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (!string.IsNullOrEmpty(current)) dialog.SelectedPath = current;

                // The owner wrapper keeps the dialog modal to this window. Cancel returns null.
                System.Windows.Forms.DialogResult result = dialog.ShowDialog(new OwnerWindow(new WindowInteropHelper(this).Handle));
                return result == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        /// <summary>
        /// Lets a native dialog own the launcher window so it stays modal to it
        /// and centres over it.
        /// </summary>
        private class OwnerWindow : System.Windows.Forms.IWin32Window
        {
            private readonly IntPtr _handle;
            public OwnerWindow(IntPtr handle) { _handle = handle; }
            public IntPtr Handle { get { return _handle; } }
        }

        /// <summary>
        /// Adapts Properties.Settings to the Bridge-owned install-folder store contract.
        /// </summary>
        private class SettingsInstallFolderStorage : IInstallFolderStorage
        {
            public void Write(string folder)
            {
                Properties.Settings.Default.SavePath = folder;
                Properties.Settings.Default.Save();
            }

            public string Resolve()
            {
                return LauncherSettings.ResolveSavePath();
            }
        }

        /// <summary>
        /// Adapts Properties.Settings to ILauncherPreferences.
        /// </summary>
        private class SettingsPreferences : ILauncherPreferences
        {
            public int SpeedLimitMbps
            {
                get { return Properties.Settings.Default.SpeedLimitMbps; }
                set { Properties.Settings.Default.SpeedLimitMbps = value; }
            }
            public int DownloadThreads
            {
                get { return Properties.Settings.Default.DownloadThreads; }
                set { Properties.Settings.Default.DownloadThreads = value; }
            }
            public bool BackgroundCheck
            {
                get { return Properties.Settings.Default.BackgroundCheck; }
                set { Properties.Settings.Default.BackgroundCheck = value; }
            }
            public string CloseAction
            {
                get { return Properties.Settings.Default.CloseAction; }
                set { Properties.Settings.Default.CloseAction = value; }
            }
            public string Autostart
            {
                get { return Properties.Settings.Default.Autostart; }
                set { Properties.Settings.Default.Autostart = value; }
            }
            public void Save()
            {
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Adapts Properties.Settings to IPatchVersionStorage for the gate's disk rung.
        /// The value read may be null (no record); a null written is stored as empty.
        /// </summary>
        private class SettingsPatchVersionStorage : IPatchVersionStorage
        {
            public string Read() { return Properties.Settings.Default.PatchVersions; }
            public void Write(string value)
            {
                // Null is written as empty, so a later Read can return empty rather than null.
                Properties.Settings.Default.PatchVersions = value ?? string.Empty;
                Properties.Settings.Default.Save();
            }
        }

        private class SettingsAccountsStorage : IAccountsStorage
        {
            public string Read() { return Properties.Settings.Default.Accounts; }
            public void Write(string serialized)
            {
                // Every write is saved at once. An account change made just before a crash is
                // kept.
                Properties.Settings.Default.Accounts = serialized;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// A stable event sink handed to modules at construction. It looks the bridge up
        /// at call time, so it is safe even though the bridge is created after them.
        /// </summary>
        private class DeferredEvents : IBridgeEvents
        {
            private readonly Func<IBridgeEvents> _resolve;
            public DeferredEvents(Func<IBridgeEvents> resolve) { _resolve = resolve; }
            public void Send(string name, object payload)
            {
                // Looks the bridge up at each call. Events sent before the bridge exists are
                // dropped, not queued.
                IBridgeEvents events = _resolve();
                if (events != null) events.Send(name, payload);
            }
        }
    }
}
