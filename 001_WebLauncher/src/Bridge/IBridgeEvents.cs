namespace WebLauncher.Bridge
{
    /// <summary>
    /// Launcher-to-page events, kept off the dispatcher so that modules can reach
    /// the page without knowing the transport.
    /// </summary>
    public interface IBridgeEvents
    {
        /// <summary>Emit an event to the current page.</summary>
        void Send(string name, object payload);
    }
}
