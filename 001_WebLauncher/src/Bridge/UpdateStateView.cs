using Newtonsoft.Json;

namespace WebLauncher.Bridge
{
    /// <summary>
    /// What the update confirmation has to know, shaped for the webview.
    /// </summary>
    /// <remarks>
    /// The wire names are set explicitly on each property, so the camelCase shape the page reads
    /// does not depend on the serializer settings of whoever sends it.
    /// </remarks>
    public class UpdateStateView
    {
        [JsonProperty("checked")]
        public bool HasChecked { get; set; }

        [JsonProperty("needsUpdate")]
        public bool NeedsUpdate { get; set; }

        [JsonProperty("files")]
        public int Files { get; set; }

        [JsonProperty("bytes")]
        public long Bytes { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// A null Version leaves the "version" key out entirely. Type, by contrast, is always
        /// written, as null when unset.
        /// </summary>
        [JsonProperty("version", NullValueHandling = NullValueHandling.Ignore)]
        public object Version { get; set; }
    }
}
