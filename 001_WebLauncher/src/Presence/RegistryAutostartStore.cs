/*
 * Keeps a single autostart command as a string value named GARLAVIK under the current user's Run
 * key, and reads, writes or removes it there.
 */
using Microsoft.Win32;

namespace WebLauncher.Presence
{
    /// <summary>
    /// Autostart through Software\Microsoft\Windows\CurrentVersion\Run under
    /// HKCU — per user, no elevation.
    /// </summary>
    public class RegistryAutostartStore : IAutostartStore
    {
        private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private const string EntryName = "GARLAVIK";

        public string Read()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: false))
            {
                // Returns null when the key is absent, or when the value is missing or is not a
                // string.
                return key == null ? null : key.GetValue(EntryName) as string;
            }
        }

        public void Write(string command)
        {
            // CreateSubKey opens the key for writing and creates it first if it does not exist.
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue(EntryName, command, RegistryValueKind.String);
            }
        }

        public void Delete()
        {
            // When neither the key nor the value exists, this does nothing and throws nothing.
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true))
            {
                if (key != null)
                {
                    key.DeleteValue(EntryName, throwOnMissingValue: false);
                }
            }
        }
    }
}
