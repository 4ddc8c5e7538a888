using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WebLauncher.Diagnostics;

namespace WebLauncher.Shell
{
    /// <summary>
    /// Hosts the BDO universe UI inside the launcher window.
    ///
    /// The browser keeps its data under the user's local application data folder.
    /// A splash page served from memory is shown first, then the remote UI. Every
    /// navigation is raced against a clock and treated as unsettled when the clock
    /// wins; a navigation that fails or times out moves on to the embedded bundle
    /// or to our own fallback page.
    /// </summary>
    public class WebViewHost
    {
        private const string SplashFile = "splash.html";

        // How long a navigation may take before it counts as timed out.
        private static readonly TimeSpan NavigationTimeout = TimeSpan.FromSeconds(15);

        // How long the host gets to show that it understood a source before we stop
        // waiting for it. A host that still shows nothing after this long is treated
        // as dead even if no navigation event arrived to say so.
        private static readonly TimeSpan FirstResponseTimeout = TimeSpan.FromSeconds(3);

        // After this long a renderer crash earns another reload.
        private static readonly TimeSpan CrashBudgetWindow = TimeSpan.FromMinutes(5);

        private readonly WebView2 _view;
        private readonly OriginPolicy _policy;
        private readonly string _uiUrl;
        private readonly bool _forceLocalUi;
        private readonly ApiHeaderPolicy _apiHeaders;

        // The UI origin, so a locally served copy can be accepted by the same policy
        // that would have accepted it remotely.
        private readonly string _uiOrigin;

        private CoreWebView2 _core;
        private bool _reloadedAfterCrash;
        private DateTime _crashReloadedAtUtc;

        private int _navigationSettled;

        private UiAttempt _attempt;

        // Tells the handler a late event from an abandoned navigation apart from the
        // one that decides what the window shows. Incremented on every navigation,
        // so late events from a previous attempt do not settle the one in flight.
        private int _attemptId;

        // The id of the navigation in flight, taken from the first NavigationStarting
        // after an attempt begins; events carrying another id are left alone.
        private ulong _navigationId;
        private bool _awaitingNavigationId;
        private bool _contentStarted;

        // Set once requests to the UI origin are answered from the embedded bundle.
        private bool _serveLocally;

        /// <summary>
        /// Where the window is actually showing its page: the remote universe UI,
        /// the embedded local copy, or our own fallback.
        /// </summary>
        public string UiSource { get; private set; }

        /// <summary>
        /// Raised once the control has a core to talk to and the bridge is wired,
        /// so the caller can expose <see cref="CoreWebView2"/> to the rest of the
        /// launcher. Firing it earlier would hand out a core that is still null.
        /// </summary>
        public event EventHandler<CoreWebView2> Ready;

        /// <summary>
        /// Holds no browser yet; nothing loads until StartAsync creates the environment and the
        /// core.
        /// </summary>
        public WebViewHost(
            WebView2 view,
            OriginPolicy policy,
            string uiUrl,
            bool forceLocalUi,
            ApiHeaderPolicy apiHeaders)
        {
            _view = view;
            _policy = policy;
            _uiUrl = uiUrl;
            _forceLocalUi = forceLocalUi;
            _uiOrigin = ResolveOrigin(uiUrl);
            // A null header policy is swapped for an empty one so that _apiHeaders is never null
            // when AttachApiHeader runs.
            _apiHeaders = apiHeaders ?? new ApiHeaderPolicy(null, null);
            // Starts as "remote" before anything has loaded; Settle, ServeLocally and ShowFallback
            // overwrite it as the window moves between copies.
            UiSource = "remote";
        }

        private static string ResolveOrigin(string uiUrl)
        {
            if (string.IsNullOrEmpty(uiUrl) ||
                !Uri.TryCreate(uiUrl, UriKind.Absolute, out Uri uri))
            {
                return null;
            }

            // Only the scheme, host and port stay, with a trailing slash; the path and query are
            // dropped, so the whole site maps onto the bundle.
            return uri.GetLeftPart(UriPartial.Authority) + "/";
        }

        /// <summary>
        /// Stands up the browser and points it at the UI.
        /// </summary>
        /// <param name="baseDirectory">
        /// The folder the launcher itself runs from, used to resolve the browser folder.
        /// </param>
        /// <param name="configuredRuntimeFolder">
        /// The configured runtime folder, used to resolve the browser folder.
        /// </param>
        public async Task StartAsync(string baseDirectory, string configuredRuntimeFolder)
        {
            string browserFolder;
            string userData;

            try
            {
                browserFolder = WebView2Runtime.ResolveBrowserFolder(baseDirectory, configuredRuntimeFolder);
                userData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "WebLauncher", "WebView2");
                Log.Info("webview2: browserFolder=" + (browserFolder ?? "(installed)") + " userData=" + userData);
            }
            catch (Exception ex)
            {
                Log.Error("webview2: the runtime folders could not be resolved", ex);
                // Each of the three start-up stages wraps its failure in the same exception type,
                // so the caller needs only one catch for "no browser".
                throw new WebViewRuntimeException("the WebView2 runtime folders could not be resolved", ex);
            }

            CoreWebView2Environment environment;
            try
            {
                var options = new CoreWebView2EnvironmentOptions();
                // QUIC is turned off for the embedded browser.
                options.AdditionalBrowserArguments = "--disable-quic";
                Log.Info("webview2: browser arguments " + options.AdditionalBrowserArguments);

                environment = await CoreWebView2Environment.CreateAsync(browserFolder, userData, options);
            }
            catch (Exception ex)
            {
                Log.Error("webview2: environment failed", ex);
                throw new WebViewRuntimeException("the WebView2 environment could not be created", ex);
            }

            try
            {
                await _view.EnsureCoreWebView2Async(environment);
            }
            catch (Exception ex)
            {
                Log.Error("webview2: EnsureCoreWebView2Async failed", ex);
                throw new WebViewRuntimeException("the WebView2 core could not be initialised", ex);
            }

            // Safe to read here because EnsureCoreWebView2Async completed without throwing.
            CoreWebView2 core = _view.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            Log.Info("webview2: settings applied - contextMenus=" + core.Settings.AreDefaultContextMenusEnabled +
                     " statusBar=" + core.Settings.IsStatusBarEnabled +
                     " devTools=" + core.Settings.AreDevToolsEnabled +
                     " autofill=" + core.Settings.IsGeneralAutofillEnabled +
                     " passwordAutosave=" + core.Settings.IsPasswordAutosaveEnabled);

            // Requests to our own origin and to the API go through us.
            core.AddWebResourceRequestedFilter(OriginPolicy.FallbackOrigin + "*", CoreWebView2WebResourceContext.All);
            foreach (string filter in ApiHeaderPolicy.Filters())
            {
                core.AddWebResourceRequestedFilter(filter, CoreWebView2WebResourceContext.All);
            }

            core.WebResourceRequested += OnWebResourceRequested;
            core.NavigationStarting += OnNavigationStarting;
            core.ContentLoading += OnContentLoading;
            core.FrameNavigationStarting += OnFrameNavigationStarting;
            core.NewWindowRequested += OnNewWindowRequested;
            core.ProcessFailed += OnProcessFailed;
            // Published only after every handler is attached, so TryShowFallback never reaches a
            // half-wired core.
            _core = core;

            // Injected into every document, not just the first one.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(BridgeShim.Read());
            await core.AddScriptToExecuteOnDocumentCreatedAsync(AppChrome.Read());

            // Copied to a local first so a handler removed between the check and the call cannot
            // leave a null delegate being invoked.
            var ready = Ready;
            if (ready != null)
            {
                ready(this, core);
            }

            // Runs after Ready so the caller has the core before the first page can reach the
            // bridge.
            NavigateToUi(core);
        }

        /// <summary>
        /// Shows our own page if there is still a browser to show it in.
        /// </summary>
        public bool TryShowFallback()
        {
            try
            {
                CoreWebView2 core = _core;
                return core != null && ShowFallback(core);
            }
            catch (Exception ex)
            {
                Log.Warn("webview2: the fallback could not be shown: " + ex.Message);
                return false;
            }
        }

        // WebView2 gives no managed-side Dispose; subscriptions are dropped here so
        // handlers stop firing on events from a core we are about to let go of.
        public void Shutdown()
        {
            try
            {
                CoreWebView2 core = _core;
                // Cleared first so a TryShowFallback that arrives during or after shutdown finds
                // no core.
                _core = null;

                if (core != null)
                {
                    core.WebResourceRequested -= OnWebResourceRequested;
                    core.NavigationStarting -= OnNavigationStarting;
                    core.ContentLoading -= OnContentLoading;
                    core.FrameNavigationStarting -= OnFrameNavigationStarting;
                    core.NewWindowRequested -= OnNewWindowRequested;
                    core.ProcessFailed -= OnProcessFailed;
                }

                _view.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warn("webview2: shutdown was not clean: " + ex.Message);
            }
        }

        // Refuses a configured address the policy does not allow, wires the completion
        // handler once, and shows the splash first (or the bundle when local UI is forced).
        private void NavigateToUi(CoreWebView2 core)
        {
            // Checked before any navigation, including the forced local path, because the bundle
            // is served under the same address. The exception leaves StartAsync.
            if (!_policy.IsNavigationAllowed(_uiUrl))
            {
                Log.Error("webview2: WebUiUrl is not an allowed origin", null);
                throw new WebViewConfigurationException(
                    "The configured WebUiUrl is not an address the launcher may load. " +
                    "A Release build requires an https address; a plain http one is refused.");
            }

            core.NavigationCompleted += (navigationSender, e) =>
            {
                // While the new id is still unknown, or when the id differs, the completion
                // belongs to a navigation that has already been abandoned.
                if (_awaitingNavigationId || e.NavigationId != _navigationId)
                {
                    Log.Info("webview2: ignoring the end of an earlier navigation (" + e.WebErrorStatus + ")");
                    return;
                }

                Settle(core,
                    e.IsSuccess ? NavigationOutcome.Shown : NavigationOutcome.Failed,
                    e.WebErrorStatus.ToString());
            };

            if (_forceLocalUi)
            {
                Log.Info("webview2: ForceLocalUi is set, going straight to the bundle");
                ServeLocally(core);
                return;
            }

            // The splash comes from the fallback origin, so the FallbackOrigin filter answers it
            // from memory without touching the network.
            Begin(core, UiAttempt.Splash, () => core.Navigate(OriginPolicy.FallbackOrigin + SplashFile));
        }

        private void TryRemote(CoreWebView2 core)
        {
            Begin(core, UiAttempt.Remote, () => core.Navigate(_uiUrl));
        }

        private void Begin(CoreWebView2 core, UiAttempt attempt, Action navigate)
        {
            _attempt = attempt;
            // The settled flag is per attempt. Settle can start the next attempt from inside
            // itself, and this reset lets that attempt decide once on its own.
            _navigationSettled = 0;
            _contentStarted = false;
            int id = ++_attemptId;
            _awaitingNavigationId = true;

            try
            {
                navigate();
            }
            catch (Exception ex)
            {
                Log.Warn("webview2: could not start the " + attempt + " navigation: " + ex.Message);
                // A navigation that throws never raises an event, so it settles here instead of
                // waiting for the clock.
                Settle(core, NavigationOutcome.Failed, "navigate threw");
                return;
            }

            if (attempt == UiAttempt.Remote)
            {
                // The remote page gets two clocks. If nothing has loaded by 3s the attempt fails
                // early. If content starts at 2s, the 3s clock backs off and the 15s clock still
                // applies.
                Watch(core, id, FirstResponseTimeout, firstResponseOnly: true);
            }

            Watch(core, id, NavigationTimeout, firstResponseOnly: false);
        }

        // Races the navigation against a clock. Whichever side wins decides what is
        // shown; the loser is ignored because the attempt id has moved on.
        private void Watch(CoreWebView2 core, int id, TimeSpan after, bool firstResponseOnly)
        {
            // The delay finishes on a thread-pool thread; BeginInvoke moves the check onto the UI
            // thread, so Settle and the attempt fields are only touched there.
            Task.Delay(after).ContinueWith(delegate
            {
                try
                {
                    _view.Dispatcher.BeginInvoke((Action)delegate
                    {
                        if (id != _attemptId) return;
                        if (firstResponseOnly && _contentStarted) return;
                        // Detail reads, for example, "3s, nothing came back" for the
                        // first-response clock and "15s" for the overall one.
                        Settle(core, NavigationOutcome.TimedOut,
                            after.TotalSeconds + "s" + (firstResponseOnly ? ", nothing came back" : ""));
                    });
                }
                catch (Exception ex)
                {
                    Log.Warn("webview2: could not run the navigation timeout: " + ex.Message);
                }
            });
        }

        private void Settle(CoreWebView2 core, NavigationOutcome outcome, string detail)
        {
            // Exactly one place decides, and only once per navigation. The event and
            // the clock both land here, which is what lets the handler run when a
            // host produces neither a failure event nor a load.
            if (Interlocked.Exchange(ref _navigationSettled, 1) != 0)
            {
                return;
            }

            UiAttempt attempt = _attempt;

            // A shown splash does not count as the UI being up; it falls through to the splash
            // branch.
            if (outcome == NavigationOutcome.Shown && attempt != UiAttempt.Splash)
            {
                // The page is up. Say which copy it is.
                UiSource = Describe(attempt);
                Log.Info("webview2: navigation completed, uiSource=" + UiSource);
                return;
            }

            if (attempt == UiAttempt.Splash)
            {
                // The placeholder was all we wanted from this attempt. Whether it
                // loaded or not, the next step is the same.
                Log.Info("webview2: placeholder " +
                         (outcome == NavigationOutcome.Shown ? "shown" : "did not load (" + detail + ")") +
                         ", trying the network");
                TryRemote(core);
                return;
            }

            Log.Warn("webview2: the " + Describe(attempt) + " page did not load (" +
                     (outcome == NavigationOutcome.TimedOut ? "timed out after " : "failed: ") + detail + ")");

            // Any step not listed below lands in the default branch and leaves the window as it
            // is.
            switch (NavigationPlan.Decide(attempt, outcome))
            {
                case NavigationStep.TryRemote:
                    TryRemote(core);
                    break;
                case NavigationStep.ServeLocally:
                    ServeLocally(core);
                    break;
                case NavigationStep.ShowFallback:
                    ShowFallback(core);
                    break;
                default:
                    Log.Error("webview2: nothing could be shown in the window", null);
                    break;
            }
        }

        private static string Describe(UiAttempt attempt)
        {
            switch (attempt)
            {
                case UiAttempt.Remote:
                    return "remote";
                case UiAttempt.Local:
                    return "local";
                default:
                    return "fallback";
            }
        }

        /// <summary>
        /// Serves the bundled UI from this binary instead of going to the network.
        ///
        /// The UI address stays the same; requests to its origin are answered by
        /// the resource handler from the embedded bundle.
        /// </summary>
        private void ServeLocally(CoreWebView2 core)
        {
            // Without an origin there is nothing to intercept, so the only page left to show is
            // our own.
            if (_uiOrigin == null)
            {
                ShowFallback(core);
                return;
            }

            try
            {
                // The filter is added only once; a later call, for example after a renderer crash,
                // reuses it rather than registering a duplicate.
                if (!_serveLocally)
                {
                    _serveLocally = true;
                    core.AddWebResourceRequestedFilter(
                        _uiOrigin + "*",
                        CoreWebView2WebResourceContext.All);
                }

                // Set before the navigation runs, so the window reports "local" even while the
                // bundle is still loading.
                UiSource = "local";
                Log.Info("webview2: serving the embedded bundle, uiSource=local");

                Begin(core, UiAttempt.Local, delegate
                {
                    // Abandon the page in flight before navigating again.
                    core.Stop();
                    core.Navigate(_uiUrl);
                });
            }
            catch (Exception ex)
            {
                Log.Warn("webview2: the embedded bundle could not be served: " + ex.Message);
                ShowFallback(core);
            }
        }

        // Our own page is the last resort: there is nothing left to fall back to.
        private bool ShowFallback(CoreWebView2 core)
        {
            // Set before navigating, so "fallback" is reported even if the page never finishes
            // loading.
            UiSource = "fallback";
            Log.Info("webview2: showing the fallback, uiSource=fallback");

            try
            {
                Begin(core, UiAttempt.Fallback, delegate
                {
                    core.Stop();
                    core.Navigate(OriginPolicy.FallbackOrigin);
                });
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("webview2: could not show the fallback: " + ex.Message);
                return false;
            }
        }

        private void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // Runs before the local check, so a filtered request gets the header whichever branch
            // answers it.
            AttachApiHeader(e);

            byte[] body;
            string type;

            // Stays null unless the bundle is being served, so the UI origin is only ever answered
            // locally after ServeLocally.
            string local = _serveLocally && _uiOrigin != null
                ? EmbeddedContent.RelativePath(e.Request.Uri, _uiOrigin)
                : null;

            if (local != null &&
                EmbeddedContent.TryRead(EmbeddedContent.ContentRoot.Ui, local, out body, out type))
            {
                string localHeaders =
                    "Content-Type: " + type + "\r\n" +
                    "X-Content-Type-Options: nosniff";
                e.Response = _view.CoreWebView2.Environment.CreateWebResourceResponse(
                    new MemoryStream(body), 200, "OK", localHeaders);
                return;
            }

            string path = EmbeddedContent.RelativePath(e.Request.Uri, OriginPolicy.FallbackOrigin);
            // Leaving e.Response unset lets WebView2 send the request on as usual; this is the
            // path for API requests and for paths the bundle does not hold.
            if (path == null || !EmbeddedContent.TryRead(EmbeddedContent.ContentRoot.Fallback, path, out body, out type))
            {
                return;
            }

            string headers =
                "Content-Type: " + type + "\r\n" +
                "X-Content-Type-Options: nosniff\r\n" +
                // No scripts and no network from our own page.
                "Content-Security-Policy: default-src 'none'; style-src 'unsafe-inline'";

            e.Response = _view.CoreWebView2.Environment.CreateWebResourceResponse(
                new MemoryStream(body), 200, "OK", headers);
        }

        // Adds the API credential to requests the header policy recognises; nothing
        // is added when it resolves none.
        private void AttachApiHeader(CoreWebView2WebResourceRequestedEventArgs e)
        {
            try
            {
                var header = _apiHeaders.Resolve(e.Request.Uri);
                if (header == null)
                {
                    return;
                }

                e.Request.Headers.SetHeader(header.Name, header.Value);
            }
            catch (Exception ex)
            {
                Log.Warn("webview2: the API credential could not be attached: " + ex.Message);
            }
        }

        private void OnContentLoading(object sender, CoreWebView2ContentLoadingEventArgs e)
        {
            // Marks that the navigation in flight has started producing content. Only
            // the navigation in flight counts; the page that was left behind sends its own.
            if (_awaitingNavigationId || e.NavigationId != _navigationId)
            {
                return;
            }

            _contentStarted = true;
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Identifies the navigation in flight, so an event left behind by an
            // abandoned one cannot settle the window under this one.
            if (_awaitingNavigationId)
            {
                _awaitingNavigationId = false;
                _navigationId = e.NavigationId;
            }

            // The policy runs for every top-level navigation, including the one just identified.
            if (_policy.IsNavigationAllowed(e.Uri))
            {
                return;
            }

            Log.Warn("webview2: navigation refused to " + e.Uri);
            e.Cancel = true;
            // A refused address goes to the system browser instead.
            OpenInBrowser(e.Uri);
        }

        // Child frames navigate through FrameNavigationStarting, not NavigationStarting,
        // so they are checked here as well. A refused frame is only refused, never
        // handed to a browser.
        private void OnFrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (_policy.IsNavigationAllowed(e.Uri))
            {
                return;
            }

            Log.Warn("webview2: frame navigation refused to " + e.Uri);
            e.Cancel = true;
        }

        // target=_blank and window.open never reach NavigationStarting as a user
        // navigation; without this they would open a WebView2 window with no OS chrome.
        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            OpenInBrowser(e.Uri);
        }

        private static void OpenInBrowser(string uri)
        {
            // Only http and https are handed to the shell; any other scheme is dropped here.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri target) ||
                (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
            {
                Log.Warn("webview2: refused to open " + uri);
                return;
            }

            try
            {
                // On .NET Framework, Process.Start uses shell execute by default, so the address
                // opens in the default browser.
                System.Diagnostics.Process.Start(target.AbsoluteUri);
            }
            catch (Exception ex)
            {
                Log.Warn("webview2: could not open " + target.AbsoluteUri + ": " + ex.Message);
            }
        }

        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            Log.Error("webview2: process failed: " + e.ProcessFailedKind, null);

            try
            {
                // Once the browser process has exited the core cannot be used again, so the app
                // exits. The shutdown is queued until the blocking message box is dismissed.
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                {
                    Log.Error("webview2: the browser process is gone, closing", null);
                    System.Windows.MessageBox.Show(
                        "The launcher's browser component stopped working. Please start the launcher again.",
                        "WebView2 stopped");
                    _view.Dispatcher.BeginInvoke((Action)delegate { System.Windows.Application.Current.Shutdown(); });
                    return;
                }

                // Only a page that is no longer there to show is worth a reload. Every
                // other process kind is a helper or a frame WebView2 brings back by itself.
                if (!IsRenderFailure(e.ProcessFailedKind))
                {
                    Log.Warn("webview2: a helper process failed, leaving the page alone");
                    return;
                }

                // One reload per crash budget window; a page that keeps dying moves on
                // to something else instead.
                if (!_reloadedAfterCrash || DateTime.UtcNow - _crashReloadedAtUtc >= CrashBudgetWindow)
                {
                    _reloadedAfterCrash = true;
                    _crashReloadedAtUtc = DateTime.UtcNow;
                    _view.CoreWebView2.Reload();
                    return;
                }

                // Once the bundle itself has crashed past its budget, only our own page remains.
                if (_serveLocally)
                {
                    ShowFallback(_view.CoreWebView2);
                    return;
                }

                // Not serving the bundle yet: try it before giving up on the page.
                ServeLocally(_view.CoreWebView2);
            }
            catch (Exception ex)
            {
                Log.Error("webview2: could not recover from a process failure", ex);
            }
        }

        // Only a renderer that is gone or wedged leaves a dead page behind. A
        // crashed helper is restored by WebView2 itself, and reloading over the
        // top of it would flash the page back and forth.
        private static bool IsRenderFailure(CoreWebView2ProcessFailedKind kind)
        {
            return kind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                   kind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive ||
                   kind == CoreWebView2ProcessFailedKind.FrameRenderProcessExited;
        }
    }

    public class WebViewRuntimeException : Exception
    {
        public WebViewRuntimeException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
