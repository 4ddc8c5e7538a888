using System;
using WebLauncher.Diagnostics;
using WebLauncher.Presence;
using Newtonsoft.Json.Linq;

namespace WebLauncher.Bridge.Modules
{
    /// <summary>
    /// settings/* - the page's access to the launcher's own preferences and to the
    /// folder the game lives in.
    /// <list type="number">
    ///   <item>Save the chosen folder through the install folder storage.</item>
    ///   <item>Tell the host when the folder the launcher resolves has changed, so
    ///         the running state follows at once rather than after a restart.</item>
    /// </list>
    /// A folder that does not exist on disk is refused with <c>no_folder</c>
    /// instead of being saved.
    /// </summary>
    public class SettingsModule : IBridgeModule
    {
        private readonly IInstallFolderStorage _storage;
        private readonly IFolderPicker _picker;
        public string Domain { get { return "settings"; } }

        /// <summary>
        /// The launcher's own user preferences. Null until the host sets it, in
        /// which case get and set reject as unknown rather than crash.
        /// </summary>
        public ILauncherPreferences Preferences { get; set; }

        /// <summary>
        /// Invoked after a successful set.
        /// </summary>
        public Action PreferencesChanged { get; set; }

        /// <summary>
        /// Invoked after a save changes the folder the storage resolves.
        /// </summary>
        public Action FolderChanged { get; set; }

        /// <summary>
        /// Where the launcher asks Windows to start it at logon, handed to the
        /// autostart registration when the mode is applied.
        /// </summary>
        public IAutostartStore AutostartStore { get; set; }

        /// <summary>
        /// The running executable, handed to the autostart registration with the mode.
        /// </summary>
        public string ExecutablePath { get; set; }

        public SettingsModule(IInstallFolderStorage storage, IFolderPicker picker)
        {
            if (storage == null) throw new ArgumentNullException("storage");
            if (picker == null) throw new ArgumentNullException("picker");
            _storage = storage;
            _picker = picker;
        }

        public object Invoke(string action, JObject args)
        {
            switch (action)
            {
                case "selectFolder": return SelectFolder();

                case "get": return Read(RequirePreferences());
                case "set": return Write(RequirePreferences(), args);

                default:
                    throw new BridgeException("unknown_action", action);
            }
        }

        /// <summary>
        /// Read into a local once, so a reassignment from another thread cannot turn the checked
        /// value null before it is used. Unset preferences answer unknown_action for "settings", so
        /// get and set look absent to the page.
        /// </summary>
        private ILauncherPreferences RequirePreferences()
        {
            var preferences = Preferences;
            if (preferences == null) throw new BridgeException("unknown_action", "settings");
            return preferences;
        }

        private static object Read(ILauncherPreferences preferences)
        {
            // Both words go through the same Normalize the log and the autostart comparison use,
            // so the page sees the form the launcher compares against.
            return new
            {
                speedLimitMbps = preferences.SpeedLimitMbps,
                downloadThreads = preferences.DownloadThreads,
                backgroundCheck = preferences.BackgroundCheck,
                // <c>downloadThreadsMax</c>: the ceiling set accepts, so the page's
                // control clamps to it.
                downloadThreadsMax = 32,
                closeAction = CloseActions.Normalize(preferences.CloseAction),
                autostart = AutostartModes.Normalize(preferences.Autostart)
            };
        }

        /// <summary>
        /// Every field is read and validated before any is assigned, so one bad field rejects the
        /// whole set and nothing is stored. Absent fields keep their stored value. An empty args
        /// object still saves, logs and fires PreferencesChanged.
        /// </summary>
        private object Write(ILauncherPreferences preferences, JObject args)
        {
            // Speed limit: 0 unlimited, or whole megabytes per second.
            var speedLimitMbps = ReadInt(args, "speedLimitMbps", 0, 1000);
            // Parallel download connections - whole threads, 1..32.
            var downloadThreads = ReadInt(args, "downloadThreads", 1, 32);
            // Background updates checking on or off.
            bool? backgroundCheck = null;
            var backgroundToken = args["backgroundCheck"];
            if (backgroundToken != null)
            {
                // Only a JSON boolean passes. The string "true", 1, and an explicit JSON null (a
                // token of type Null, not a missing key) are all refused.
                if (backgroundToken.Type != JTokenType.Boolean)
                    throw new BridgeException("bad_args", "backgroundCheck must be true or false");
                backgroundCheck = (bool)backgroundToken;
            }
            var closeAction = ReadWord(args, "closeAction", CloseActions.IsValid, "\"close\" or \"tray\"");
            var autostart = ReadWord(args, "autostart", AutostartModes.IsValid, "\"off\", \"tray\" or \"window\"");
            // Taken before the assignment below, because the apply check needs the mode that was
            // in force before this call.
            var autostartBefore = AutostartModes.Normalize(preferences.Autostart);

            if (speedLimitMbps.HasValue) preferences.SpeedLimitMbps = speedLimitMbps.Value;
            if (downloadThreads.HasValue) preferences.DownloadThreads = downloadThreads.Value;
            if (backgroundCheck.HasValue) preferences.BackgroundCheck = backgroundCheck.Value;
            if (closeAction != null) preferences.CloseAction = closeAction;
            if (autostart != null) preferences.Autostart = autostart;
            preferences.Save();
            Log.Info(
                "settings: speed limit " + preferences.SpeedLimitMbps + " MB/s"
                + ", " + preferences.DownloadThreads + " download threads"
                + ", background check " + (preferences.BackgroundCheck ? "on" : "off")
                + ", close " + CloseActions.Normalize(preferences.CloseAction)
                + ", autostart " + AutostartModes.Normalize(preferences.Autostart));

            // Ask Windows to honour a newly chosen mode now, rather than at the
            // next start; "off" is applied every time it is sent.
            if (autostart != null && (autostart != autostartBefore || autostart == "off"))
                AutostartRegistration.Apply(AutostartStore, autostart, ExecutablePath);

            var onChanged = PreferencesChanged;
            if (onChanged != null) onChanged();
            return Read(preferences);
        }

        private static string ReadWord(JObject args, string name, Func<string, bool> isValid, string allowed)
        {
            var token = args[name];
            if (token == null) return null;
            // An explicit JSON null is a Null token, not a missing key, so it is refused rather
            // than treated as absent.
            if (token.Type != JTokenType.String || !isValid((string)token))
                throw new BridgeException("bad_args", name + " must be " + allowed);
            return (string)token;
        }

        private static int? ReadInt(JObject args, string name, int min, int max)
        {
            var token = args[name];
            if (token == null) return null;
            // The bounds are compared as long before the narrowing cast, so a value past int range
            // fails the range check instead of wrapping. For example 4294967297 is refused rather
            // than stored as 1. A fractional 2.0 is a Float token and is refused too.
            if (token.Type != JTokenType.Integer || (long)token < min || (long)token > max)
                throw new BridgeException("bad_args", name + " must be a whole number from " + min + " to " + max);
            return (int)token;
        }

        private object SelectFolder()
        {
            // The dialog opens on the folder the launcher resolves now, which may differ from the
            // one last saved.
            var picked = _picker.PickFolder(_storage.Resolve());
            // A cancelled dialog is an error reply, and nothing is saved.
            if (string.IsNullOrEmpty(picked)) throw new BridgeException("cancelled", "no folder was chosen");
            return Persist(picked);
        }

        /// <summary>
        /// The whole Apply: validate, save, retarget.
        /// </summary>
        public object Persist(string folder)
        {
            // Null, empty and missing folders are all refused before the storage is touched, which
            // is the precondition the storage's Write relies on.
            if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder))
                throw new BridgeException("no_folder", "that folder does not exist", "chosen folder: " + folder);

            // Resolved before the write so the hook below can compare the two.
            var before = _storage.Resolve();
            _storage.Write(folder);
            var after = _storage.Resolve();
            // The retarget hook reports that resolution changed, not that a write
            // happened: a save of the same folder (or one differing only in case)
            // does not fire it.
            var onChanged = FolderChanged;
            if (onChanged != null && !string.Equals(before, after, StringComparison.OrdinalIgnoreCase))
                onChanged();

            // Compared without case, as Windows paths are. "D:\Game" saved and "d:\game" resolved
            // counts as not overridden.
            var overridden = !string.Equals(after, folder, StringComparison.OrdinalIgnoreCase);
            if (overridden)
            {
                // Not an error - but the player chose a folder and the launcher is
                // running off another one, so the reason is written down.
                Log.Warn("settings: install folder saved as \"" + folder + "\" but the"
                         + " launcher resolves \"" + after + "\" - a SavePath in"
                         + " devsettings.local (DEBUG builds) takes priority over user"
                         + " settings, so the saved value has no effect while that"
                         + " override is there");
            }
            else
            {
                Log.Info("settings: install folder is now \"" + after + "\"");
            }

            // Both paths are returned, so the page can show what was asked for beside what is in
            // force.
            return new { savePath = after, requested = folder, overridden };
        }
    }
}
