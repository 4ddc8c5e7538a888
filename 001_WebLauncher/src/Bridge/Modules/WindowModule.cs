using System;
using WebLauncher.Presence;
using Newtonsoft.Json.Linq;

namespace WebLauncher.Bridge.Modules
{
    /// <summary>
    /// The window chrome. <c>close</c> honours the player's close mode, which is
    /// read from the setting at close time rather than remembered here.
    /// </summary>
    public class WindowModule : IBridgeModule
    {
        private readonly IWindowCommands _window;
        public string Domain { get { return "window"; } }

        /// <summary>
        /// Read at close time, so a change made in settings/set is live at once -
        /// the module holds no copy of the stored value.
        /// </summary>
        public Func<string> CloseAction { get; set; }

        /// <summary>
        /// Invoked when the stored close action asks to hide to tray. Unset means
        /// close outright.
        /// </summary>
        public Action HideToTray { get; set; }

        public WindowModule(IWindowCommands window)
        {
            if (window == null) throw new ArgumentNullException("window");
            _window = window;
        }

        public object Invoke(string action, JObject args)
        {
            switch (action)
            {
                case "minimize": _window.Minimize(); return Done();
                case "close": Close(); return Done();
                case "drag": _window.BeginDrag(); return Done();
                default: throw new BridgeException("unknown_action", action);
            }
        }

        /// <summary>
        /// The setting is read at each close. Passing whether HideToTray is set lets Decide fall
        /// back to closing when no tray hook exists.
        /// </summary>
        private void Close()
        {
            var reader = CloseAction;
            var stored = reader == null ? null : reader();
            var step = CloseDecision.Decide(stored, HideToTray != null);
            if (step == CloseStep.HideToTray) { HideToTray(); return; }
            _window.Close();
        }

        /// <summary>
        /// An empty object, so these actions reply {} rather than null.
        /// </summary>
        private static object Done() { return new { }; }
    }
}
