using System;
using System.Configuration;
using System.IO;
using Newtonsoft.Json;
using WebLauncher.DataContractModels;
using WebLauncher.Updating;
using WebLauncher.ViewModels;

namespace WebLauncher.UtillsClasses
{
    /// <summary>
    /// The launcher's settings in one place: the appSettings of the configuration file and the
    /// user settings in Properties.Settings. An empty value reads as null.
    /// </summary>
    public static class LauncherSettings
    {
        /// <summary>An appSettings value, or null when it is missing or empty.</summary>
        public static string Resolve(string key)
        {
            string value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// The install folder: a SavePath in devsettings.local (DEBUG builds) first, then the saved
        /// one, then the launcher's own folder.
        /// </summary>
        public static string ResolveSavePath()
        {
            string developer = DevSettings.Get("SavePath");
            if (!string.IsNullOrEmpty(developer)) return developer;
            string saved = Properties.Settings.Default.SavePath;
            return string.IsNullOrEmpty(saved) ? AppDomain.CurrentDomain.BaseDirectory : saved;
        }

        public static string ResolvePinnedCdn()
        {
            return Empty(Properties.Settings.Default.SelectedCdn);
        }

        public static string ResolveLastGoodCdn()
        {
            return Empty(Properties.Settings.Default.LastGoodCdn);
        }

        /// <summary>Null clears the pin.</summary>
        public static void SavePinnedCdn(string id)
        {
            Properties.Settings.Default.SelectedCdn = id ?? string.Empty;
            Properties.Settings.Default.Save();
        }

        public static void SaveLastGoodCdn(string id)
        {
            Properties.Settings.Default.LastGoodCdn = id ?? string.Empty;
            Properties.Settings.Default.Save();
        }

        public static void SaveSelection(string serverId, string lang)
        {
            Properties.Settings.Default.SelectedServer = serverId ?? string.Empty;
            Properties.Settings.Default.SelectedLocale = lang ?? string.Empty;
            Properties.Settings.Default.Save();
        }

        /// <summary>The saved server and language, resolved against the feed.</summary>
        public static ServerSelection ResolveSelection(UpdateConfig feed)
        {
            return ServerCatalog.Resolve(feed, Properties.Settings.Default.SelectedServer,
                Properties.Settings.Default.SelectedLocale);
        }

        private static string Empty(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }

    /// <summary>
    /// Developer overrides from devsettings.local beside the executable, one "key=value" a line.
    /// Only DEBUG builds read it; a release build answers null for every key.
    /// </summary>
    public static class DevSettings
    {
        public const string FileName = "devsettings.local";

        public static string Get(string key)
        {
#if DEBUG
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
                if (!File.Exists(path)) return null;
                foreach (string line in File.ReadAllLines(path))
                {
                    int cut = line.IndexOf('=');
                    if (cut > 0 && string.Equals(line.Substring(0, cut).Trim(), key, StringComparison.OrdinalIgnoreCase))
                        return line.Substring(cut + 1).Trim();
                }
            }
            catch (IOException)
            {
            }
            return null;
#else
            return null;
#endif
        }
    }

    /// <summary>The saved accounts as one settings string (JSON).</summary>
    public static class AccountStore
    {
        public static string Serialize(LoginVM[] accounts)
        {
            return JsonConvert.SerializeObject(accounts ?? new LoginVM[0]);
        }

        /// <summary>Null for nothing stored or a value that is not an account list.</summary>
        public static LoginVM[] Deserialize(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return null;
            try
            {
                return JsonConvert.DeserializeObject<LoginVM[]>(stored);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
