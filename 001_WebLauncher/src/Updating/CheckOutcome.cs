/*
 * Holds the result of an update check: whether an update is needed, its file and byte counts,
 * type, and both versions.
 */
using WebLauncher.Models;

namespace WebLauncher.Updating
{
    public class CheckOutcome
    {
        public bool NeedsUpdate { get; set; }
        public int Files { get; set; }
        public long Bytes { get; set; }
        public UpdateTypes Type { get; set; }
        public int ClientVersion { get; set; }
        public int ServerVersion { get; set; }
    }
}
