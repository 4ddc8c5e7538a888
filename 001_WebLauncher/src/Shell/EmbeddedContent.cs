using System;
using System.IO;
using System.Reflection;
using System.Text;
using WebLauncher.UtillsClasses;

namespace WebLauncher.Shell
{
    /// <summary>
    /// Adds the launcher's credentials to the web UI's calls to its API: the API key under
    /// &lt;UI origin&gt;/api/ and the wiki token under &lt;UI origin&gt;/wiki/. Nothing is added
    /// anywhere else, nor when the value is not configured.
    /// </summary>
    public class ApiHeaderPolicy
    {
        private readonly string _apiKey;
        private readonly string _wikiToken;

        public ApiHeaderPolicy(string apiKey, string wikiToken)
        {
            _apiKey = apiKey;
            _wikiToken = wikiToken;
        }

        /// <summary>One request header.</summary>
        public class Header
        {
            public string Name { get; set; }
            public string Value { get; set; }
        }

        /// <summary>The request filters that bring API calls through the host.</summary>
        public static string[] Filters()
        {
            string origin = UiOrigin();
            return origin == null ? new string[0] : new[] { origin + "api/*", origin + "wiki/*" };
        }

        /// <summary>The header for a request, or null when none belongs to it.</summary>
        public Header Resolve(string uri)
        {
            string origin = UiOrigin();
            if (origin == null || string.IsNullOrEmpty(uri)) return null;
            if (!string.IsNullOrEmpty(_apiKey) && uri.StartsWith(origin + "api/", StringComparison.OrdinalIgnoreCase))
                return new Header { Name = "X-Api-Key", Value = _apiKey };
            if (!string.IsNullOrEmpty(_wikiToken) && uri.StartsWith(origin + "wiki/", StringComparison.OrdinalIgnoreCase))
                return new Header { Name = "Authorization", Value = "Bearer " + _wikiToken };
            return null;
        }

        private static string UiOrigin()
        {
            Uri ui;
            string url = LauncherSettings.Resolve("WebUiUrl");
            return url != null && Uri.TryCreate(url, UriKind.Absolute, out ui) && ui.Scheme == Uri.UriSchemeHttps
                ? ui.GetLeftPart(UriPartial.Authority) + "/"
                : null;
        }
    }

    /// <summary>
    /// Pages the launcher serves itself, from resources in GARLAVIK.exe: the bundled copy of the
    /// UI (content/ui/…) and the fallback and splash pages (content/fallback/…).
    /// </summary>
    public static class EmbeddedContent
    {
        public enum ContentRoot
        {
            Ui,
            Fallback
        }

        /// <summary>
        /// The path of a request under an origin, without query or fragment; index.html for the
        /// origin itself. Null for another origin or a path that climbs out.
        /// </summary>
        public static string RelativePath(string uri, string origin)
        {
            if (string.IsNullOrEmpty(uri) || string.IsNullOrEmpty(origin)
                || !uri.StartsWith(origin, StringComparison.OrdinalIgnoreCase)) return null;
            string path = uri.Substring(origin.Length);
            int cut = path.IndexOfAny(new[] { '?', '#' });
            if (cut >= 0) path = path.Substring(0, cut);
            path = Uri.UnescapeDataString(path);
            if (path.Length == 0 || path.EndsWith("/", StringComparison.Ordinal)) path += "index.html";
            foreach (string part in path.Split('/'))
                if (part.Length == 0 || part == "." || part == ".." || part.IndexOf('\\') >= 0) return null;
            return path;
        }

        public static bool TryRead(ContentRoot root, string path, out byte[] body, out string type)
        {
            body = Resource("content/" + (root == ContentRoot.Ui ? "ui/" : "fallback/") + path);
            type = body == null ? null : ContentType(path);
            return body != null;
        }

        internal static byte[] Resource(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null) return null;
                var copy = new MemoryStream();
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        private static string ContentType(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".html": case ".htm": return "text/html; charset=utf-8";
                case ".js": return "application/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".json": return "application/json; charset=utf-8";
                case ".svg": return "image/svg+xml";
                case ".png": return "image/png";
                case ".ico": return "image/x-icon";
                default: return "application/octet-stream";
            }
        }
    }

    /// <summary>The script put into every page that gives it window.bridge over WebView2's messages.</summary>
    public static class BridgeShim
    {
        public static string Read()
        {
            return Encoding.UTF8.GetString(EmbeddedContent.Resource("content/bridge-shim.js"));
        }
    }

    /// <summary>The script put into every page that lets it move and drag the frameless window.</summary>
    public static class AppChrome
    {
        public static string Read()
        {
            return Encoding.UTF8.GetString(EmbeddedContent.Resource("content/app-chrome.js"));
        }
    }
}
