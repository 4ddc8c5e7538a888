namespace WebLauncher.Bridge
{
    /// <summary>
    /// Window chrome actions the <c>window</c> domain forwards to the host.
    /// </summary>
    public interface IWindowCommands
    {
        /// <summary>
        /// Forwarded from window/minimize with no arguments. The reply is an empty object.
        /// </summary>
        void Minimize();

        /// <summary>Close the window.</summary>
        void Close();

        /// <summary>
        /// Begin dragging the window from its chrome bar.
        /// </summary>
        void BeginDrag();
    }
}
