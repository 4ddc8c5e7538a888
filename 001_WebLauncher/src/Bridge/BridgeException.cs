using System;

namespace WebLauncher.Bridge
{
    /// <summary>
    /// A failure a page is expected to handle — a missing file, a bad request,
    /// a domain that has no implementation yet. Its code and message go back
    /// to the page as they are; any other fault is answered only with a
    /// reference into the log.
    /// </summary>
    public class BridgeException : Exception
    {
        private readonly string _code;
        private readonly string _detail;

        /// <summary>
        /// Short machine-readable reason, e.g. "game_not_found".
        /// Pages match on this rather than the message, which is free to change.
        /// </summary>
        public string Code
        {
            get { return _code; }
        }

        /// <summary>
        /// Free-form extra context, written to the log but not sent to the
        /// page.
        /// </summary>
        public string Detail
        {
            get { return _detail; }
        }

        public BridgeException(string code, string message)
            : base(message)
        {
            // Detail stays null here. The dispatcher logs it only when it is non-empty.
            _code = code;
        }

        public BridgeException(string code, string message, string detail)
            : base(message)
        {
            _code = code;
            _detail = detail;
        }
    }
}
