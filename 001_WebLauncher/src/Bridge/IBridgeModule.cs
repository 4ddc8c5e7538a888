using Newtonsoft.Json.Linq;

namespace WebLauncher.Bridge
{
    /// <summary>
    /// One domain of the bridge API.
    /// </summary>
    public interface IBridgeModule
    {
        /// <summary>The name the page uses for this domain - "settings" in settings/get.</summary>
        string Domain { get; }

        /// <summary>
        /// Perform one action. The return value is JSON-serialised and becomes the
        /// reply. May throw <see cref="BridgeException"/> for a returnable failure,
        /// or anything else for the dispatcher to report as an internal fault.
        /// </summary>
        object Invoke(string action, JObject args);
    }
}
