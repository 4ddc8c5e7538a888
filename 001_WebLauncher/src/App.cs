using System;
using System.IO;
using System.Windows;
using WebLauncher.Diagnostics;
using WebLauncher.Embedded;
using WebLauncher.Localization;
using WebLauncher.Presence;
using WebLauncher.Shell;
using WebLauncher.Updating;
using WebLauncher.UtillsClasses;

namespace WebLauncher
{
    /// <summary>GARLAVIK.exe: one launcher a user, updated before it starts, then the window.</summary>
    public class App : Application
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Before any embedded assembly is touched, and before anything reads the settings.
            EmbeddedDependencies.Install();
            DefaultConfig.UseWhenNoneBesideExe();
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebLauncher");
            Log.Initialize(Log.ResolveFolder(LauncherSettings.Resolve("LogFolder"), baseDirectory, Path.Combine(appData, "logs")));

            StartupOptions options = StartupOptions.Parse(args);
            using (var instance = new SingleInstance(SingleInstance.DefaultName))
            {
                // An ordinary start takes the lock before it may replace files; the launcher's own
                // relaunch comes after the update and waits for the process it replaces.
                bool guarded = InstanceDecision.GuardsBeforeUpdate(options);
                if (guarded && !MayRun(instance, options)) return;
                if (LauncherUpdateApply.RunAtStartup(baseDirectory)) return;
                if (!guarded && !MayRun(instance, options)) return;

                EmbeddedDependencies.PreloadNativeLoader();
                CdnStats.Initialize(appData);
                AutostartRegistration.Reconcile(new RegistryAutostartStore(), WebLauncher.Properties.Settings.Default.Autostart, LauncherWindow.ExecutablePath());
                if (WebLauncher.Properties.Settings.Default.Lang >= 0) LangInfo.Lang = (Languages)WebLauncher.Properties.Settings.Default.Lang;

                var app = new App();
                var window = new LauncherWindow(LauncherSettings.Resolve("WebUiUrl"));
                // A second start brings this window forward instead of opening another.
                instance.Listen(() => window.Dispatcher.BeginInvoke(new Action(window.ShowFromTray)));
                window.Start(options.StartInTray);
                app.Run(window);
            }
        }

        private static bool MayRun(SingleInstance instance, StartupOptions options)
        {
            bool acquired = instance.TryAcquire(InstanceDecision.Wait(options));
            switch (InstanceDecision.Decide(options, acquired))
            {
                case InstanceStep.SignalAndExit:
                    instance.SignalFirst();
                    return false;
                case InstanceStep.ExitQuietly:
                    return false;
                default:
                    return true;
            }
        }
    }
}
