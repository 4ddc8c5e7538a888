using System;
using System.IO;
using System.Text;

namespace WebLauncher.Embedded
{
    /// <summary>
    /// Supplies GARLAVIK.exe.config when none sits beside the executable.
    /// 
    /// Without a config the runtime would not read userSettings, and the
    /// launcher would start without its saved settings. A config that
    /// already exists beside the exe is left alone; otherwise a fixed one is
    /// written to the user's profile and used in its place.
    /// </summary>
    internal static class DefaultConfig
    {
        private const string Content =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
            "<configuration>\r\n" +
            "  <configSections>\r\n" +
            "    <sectionGroup name=\"userSettings\" type=\"System.Configuration.UserSettingsGroup, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089\">\r\n" +
            "      <section name=\"WebLauncher.Properties.Settings\" type=\"System.Configuration.ClientSettingsSection, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089\" allowExeDefinition=\"MachineToLocalUser\" requirePermission=\"false\" />\r\n" +
            "    </sectionGroup>\r\n" +
            "  </configSections>\r\n" +
            "  <startup>\r\n" +
            "    <supportedRuntime version=\"v4.0\" sku=\".NETFramework,Version=v4.8\" />\r\n" +
            "  </startup>\r\n" +
            "</configuration>\r\n";

        /// <summary>
        /// Must run before anything reads settings. Any failure is swallowed and leaves the
        /// runtime's own config path in place.
        /// </summary>
        public static void UseWhenNoneBesideExe()
        {
            try
            {
                // The config file the runtime chose for this domain, normally GARLAVIK.exe.config
                // beside the exe.
                var beside = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                if (!string.IsNullOrEmpty(beside) && File.Exists(beside))
                {
                    return;
                }

                // Under the same LocalApplicationData folder as the native loader cache.
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "WebLauncher");
                var path = Path.Combine(dir, "GARLAVIK.exe.config");

                // Written only when missing or different, so an unchanged file is not rewritten on
                // every start.
                if (!File.Exists(path) || File.ReadAllText(path, Encoding.UTF8) != Content)
                {
                    Directory.CreateDirectory(dir);
                    // Written without a BOM. ReadAllText drops a BOM when it reads, so the
                    // comparison above holds either way.
                    File.WriteAllText(path, Content, new UTF8Encoding(false));
                }

                // Set before anything reads the configuration.
                AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", path);
            }
            catch
            {
            }
        }
    }
}
