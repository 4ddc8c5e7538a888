using System;

namespace WebLauncher.Shell
{
    /// <summary>
    /// Decides which URLs the shell may navigate to and let JavaScript talk to.
    ///
    /// Only the configured HTTPS UI origin and the fixed https local fallback origin
    /// are accepted. `file://`, `data:`, `javascript:` and every other
    /// scheme are refused, and no host is ever accepted as a substitute:
    /// otherwise any site the shell navigated to could post bridge messages.
    /// </summary>
    public class OriginPolicy
    {
        /// <summary>
        /// The host the embedded fallback page is served under. IsFallback accepts it only over
        /// https on the default port.
        /// </summary>
        private const string FallbackHost = "fallback.weblauncher.local";
        private const string SecureScheme = "https";

        private readonly Uri _uiOrigin;

        /// <summary>The HTTPS origin the embedded fallback page is served from.</summary>
        public static string FallbackOrigin
        {
            get { return Uri.UriSchemeHttps + "://" + FallbackHost + "/"; }
        }

        /// <summary>
        /// Configured from WebUiUrl only. A value missing, relative or on a local scheme
        /// yields a policy that accepts no UI origin at all.
        /// </summary>
        public OriginPolicy(string webUiUrl)
        {
            Uri parsed;
            if (!string.IsNullOrEmpty(webUiUrl) &&
                Uri.TryCreate(webUiUrl, UriKind.Absolute, out parsed) &&
                IsAcceptableUiScheme(parsed))
            {
                // The whole URI is kept, but only its scheme, host and port are compared. Left
                // null, only the fallback origin is accepted.
                _uiOrigin = parsed;
            }
        }

        /// <summary>May the shell navigate the window to this URL?</summary>
        public bool IsNavigationAllowed(string uri)
        {
            return IsBridgeAllowed(uri);
        }

        /// <summary>
        /// Only the configured UI origin and the fixed local fallback origin may call
        /// bridge.invoke. This helper does not grant navigation permission.
        /// </summary>
        public bool IsBridgeAllowed(string uri)
        {
            Uri parsed;
            if (string.IsNullOrEmpty(uri) || !Uri.TryCreate(uri, UriKind.Absolute, out parsed))
                return false;

            // Checked first, so the fallback page still works when no UI origin was configured.
            if (IsFallback(parsed))
                return true;

            // No configured UI origin means the policy was built from nothing usable; reject
            // rather than assuming any particular host.
            if (_uiOrigin == null)
                return false;

            return SameOrigin(parsed, _uiOrigin);
        }

        private static bool IsFallback(Uri uri)
        {
            // Uri lower-cases the scheme, so an ordinal == comparison is enough here.
            return uri.Scheme == Uri.UriSchemeHttps &&
                   string.Equals(uri.Host, FallbackHost, StringComparison.OrdinalIgnoreCase) &&
                   uri.IsDefaultPort;
        }

        private static bool SameOrigin(Uri a, Uri b)
        {
            return string.Equals(a.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase) &&
                   a.Port == b.Port;
        }

        private static bool IsAcceptableUiScheme(Uri uri)
        {
            // Plain http is refused, along with every non-network scheme.
            return uri.Scheme == Uri.UriSchemeHttps;
        }
    }
}
