using System;

namespace WebLauncher.Presence
{
    /// <summary>
    /// What a later start does with the launcher that is already running.
    /// Kept apart from the presence window so the rule can be tested on its
    /// own.
    /// </summary>
    public static class InstanceDecision
    {
        /// <summary>
        /// How long a replacement waits for the launcher it replaces.
        /// 
        /// A launcher that updated itself starts its replacement with
        /// --restarted while the old process is still on its way out; the
        /// replacement waits this long for the old one to let go of the lock.
        /// </summary>
        public static readonly TimeSpan RestartWait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// True unless <paramref name="options"/> is the launcher's own
        /// relaunch.
        /// </summary>
        public static bool GuardsBeforeUpdate(StartupOptions options)
        {
            // A null options counts as an ordinary start, so it is guarded like one.
            return options == null || !options.AfterRestart;
        }

        /// <summary>
        /// How long to let the lock test wait. An ordinary start asks at
        /// once. A relaunch waits out the process it is replacing.
        /// </summary>
        public static TimeSpan Wait(StartupOptions options)
        {
            // Null options also means no wait: with TimeSpan.Zero the lock test returns at once.
            return options != null && options.AfterRestart
                ? RestartWait
                : TimeSpan.Zero;
        }

        /// <summary>
        /// Another copy holds the lock, so this process is a second start.
        /// A relaunch that still finds the old process alive runs anyway,
        /// a start in the tray leaves quietly, and any other start asks the
        /// running copy to come forward.
        /// </summary>
        public static InstanceStep Decide(StartupOptions options, bool acquired)
        {
            // Holding the lock makes this the only copy, so the flags do not matter.
            if (acquired)
            {
                return InstanceStep.Run;
            }

            // Tested before the tray flag, so "--restarted --tray" runs anyway instead of leaving
            // quietly.
            if (options != null && options.AfterRestart)
            {
                return InstanceStep.RunAnyway;
            }

            if (options != null && options.StartInTray)
            {
                // Asked to stay quiet, so it must not bring a window up over
                // what the user is already doing.
                return InstanceStep.ExitQuietly;
            }

            return InstanceStep.SignalAndExit;
        }
    }
}
