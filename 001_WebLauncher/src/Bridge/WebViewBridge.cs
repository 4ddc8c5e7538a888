using System;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebLauncher.Diagnostics;
using WebLauncher.Shell;

namespace WebLauncher.Bridge
{
    /// <summary>
    /// The bridge's side of the wire: receives messages from the page, sends events to it.
    /// </summary>
    /// <remarks>
    /// Glue, not logic. It turns <c>WebMessageReceived</c> into a <c>BridgeDispatcher.Handle</c> call and
    /// posts whatever comes back. Everything testable happened above it.
    /// </remarks>
    public class WebViewBridge : IBridgeEvents
    {
        private readonly CoreWebView2 _core;
        private readonly BridgeDispatcher _dispatcher;
        private readonly OriginPolicy _policy;
        private readonly System.Windows.Threading.Dispatcher _ui;

        public WebViewBridge(CoreWebView2 core, BridgeDispatcher dispatcher, OriginPolicy policy, System.Windows.Threading.Dispatcher ui)
        {
            _core = core;
            _dispatcher = dispatcher;
            _policy = policy;
            _ui = ui;

            // Subscribed as soon as the bridge exists. Detach is the only place it is removed.
            _core.WebMessageReceived += OnWebMessageReceived;
        }

        /// <summary>Stops listening. The window calls this rather than leaving a handler on a closed webview.</summary>
        public void Detach()
        {
            try
            {
                _core.WebMessageReceived -= OnWebMessageReceived;
            }
            catch (Exception error)
            {
                Log.Warn("bridge: could not detach: " + error.Message);
            }
        }

        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Gate first: a message from anywhere but the local UI is dropped before it can do anything.
            if (!_policy.IsBridgeAllowed(e.Source))
            {
                Log.Warn("bridge: message refused from " + e.Source);
                return;
            }

            string reply;
            try
            {
                // The page's message arrives as JSON text, and Handle's reply is JSON text as
                // well.
                reply = _dispatcher.Handle(e.WebMessageAsJson);
            }
            catch (Exception error)
            {
                // Handle never throws by design; this is the backstop, not the expected path.
                Log.Error("bridge: dispatcher threw", error);
                return;
            }

            // A null reply means there is nothing to answer.
            if (reply != null)
            {
                // WebMessageReceived is raised on the UI thread, so unlike Send this needs no
                // marshalling.
                _core.PostWebMessageAsJson(reply);
            }
        }

        /// <inheritdoc />
        public void Send(string name, object payload)
        {
            // A null payload gives an envelope that holds only "event".
            JObject envelope = payload == null ? new JObject() : JObject.FromObject(payload);
            // Written after the payload is copied, so it replaces any payload property also named
            // "event".
            envelope["event"] = name;

            string json = envelope.ToString(Formatting.None);

            // Progress comes off a worker thread; the webview must be touched on the UI thread.
            if (_ui.CheckAccess())
            {
                Post(json);
            }
            else
            {
                // BeginInvoke queues the post without waiting, so a worker thread is never blocked
                // behind the UI thread.
                _ui.BeginInvoke(new Action<string>(Post), json);
            }
        }

        private void Post(string json)
        {
            try
            {
                _core.PostWebMessageAsJson(json);
            }
            catch (Exception error)
            {
                // The window may be closing, or the script may be gone; either way there is nothing to do.
                Log.Warn("bridge: could not post an event: " + error.Message);
            }
        }
    }
}
