using System;

namespace WebLauncher.Presence
{
    /// <summary>
    /// What a process found on its command line.
    /// 
    /// --tray starts the launcher resident in the tray rather than with a
    /// window in front of the user.
    /// 
    /// --restarted is what a launcher that updated itself passes when it
    /// starts the replacement, so the replacement is not turned away by the
    /// copy that is just on its way out.
    /// </summary>
    public class StartupOptions
    {
        public const string TrayArgument = "--tray";
        public const string RestartArgument = "--restarted";

        public bool StartInTray { get; private set; }

        public bool AfterRestart { get; private set; }

        public static StartupOptions Parse(string[] arguments)
        {
            var options = new StartupOptions();
            if (arguments == null)
            {
                // Null arguments give an ordinary start with both flags false.
                return options;
            }

            // Unknown arguments are ignored. Flags match in any case and any position, and a
            // repeated flag changes nothing.
            foreach (var argument in arguments)
            {
                if (string.Equals(argument, TrayArgument, StringComparison.OrdinalIgnoreCase))
                {
                    options.StartInTray = true;
                }
                else if (string.Equals(argument, RestartArgument, StringComparison.OrdinalIgnoreCase))
                {
                    options.AfterRestart = true;
                }
            }

            return options;
        }
    }
}
