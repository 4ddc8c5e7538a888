using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace WebLauncher.Embedded
{
    /// <summary>
    /// Carries the launcher's dependencies inside GARLAVIK.exe itself.
    /// 
    /// Managed assemblies and the native WebView2 loader travel as embedded
    /// resources. Native bytes cannot be mapped straight from a resource, so
    /// they are written once into the user's profile and handed to
    /// LoadLibrary from there; the copy is keyed by content and verified by
    /// size, so a second run reuses it.
    /// </summary>
    internal static class EmbeddedDependencies
    {
        public const string AssemblyPrefix = "embedded.assembly.";
        public const string NativePrefix = "embedded.native.";

        /// <summary>
        /// Null until PreloadNativeLoader runs; afterwards one line saying how the loader was
        /// found.
        /// </summary>
        public static string NativeNote { get; private set; }

        public static void Install()
        {
            // AssemblyResolve fires only after normal probing fails, so a copy beside the exe is
            // used before an embedded one. Install must run before any embedded type is touched.
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            // Only the simple name is used. Version, culture and key are ignored, so any requested
            // version gets the one embedded copy.
            var name = new AssemblyName(args.Name).Name;

            // Satellite resource assemblies are not embedded; a culture
            // request falls back to the invariant resources.
            if (name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Resolve can be raised on several threads. Loaded hands back the same Assembly on
            // every request, because loading the bytes twice gives two assemblies whose types do
            // not match.
            lock (Gate)
            {
                Assembly existing;
                if (Loaded.TryGetValue(name, out existing))
                {
                    return existing;
                }

                // For example "embedded.assembly.Newtonsoft.Json.dll".
                var bytes = ReadResource(AssemblyPrefix + name + ".dll");
                if (bytes == null)
                {
                    // Null lets the load fail in the usual way.
                    return null;
                }

                // An assembly loaded from bytes has an empty Location.
                var assembly = Assembly.Load(bytes);
                Loaded[name] = assembly;
                return assembly;
            }
        }

        /// <summary>
        /// Makes WebView2's native loader resolvable before the first
        /// WebView2 type is touched.
        /// 
        /// Loading WebView2Loader.dll first by full path pins that exact copy:
        /// the module is already in the process by the time WebView2 asks
        /// for it.
        /// </summary>
        public static void PreloadNativeLoader()
        {
            try
            {
                var rid = NativeRid();
                var bytes = ReadResource(NativePrefix + rid + ".WebView2Loader.dll");
                if (bytes == null)
                {
                    // Without this resource the loader is looked for beside
                    // the executable, as usual.
                    NativeNote = "no embedded WebView2 loader for " + rid +
                                 "; relying on one beside the executable";
                    return;
                }

                // The folder is named by content, so a different loader gets a new folder and
                // never overwrites a copy another process has loaded.
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "WebLauncher", "native", HashOf(bytes));
                var path = Path.Combine(folder, "WebView2Loader.dll");

                // Only the size is compared with the embedded bytes, not the content.
                if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length)
                {
                    Directory.CreateDirectory(folder);

                    // Write-then-rename, so a second process starting on the
                    // same machine can never load a half-written copy.
                    var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    File.WriteAllBytes(temporary, bytes);
                    try
                    {
                        // File.Move throws IOException when the target already exists.
                        File.Move(temporary, path);
                    }
                    catch (IOException)
                    {
                        // Another process won the race with a good copy.
                        File.Delete(temporary);
                    }
                }

                // SetLastError is true on the import, so GetLastWin32Error reports this call's
                // failure.
                if (LoadLibraryW(path) == IntPtr.Zero)
                {
                    NativeNote = "could not load " + path + " (error " +
                                 Marshal.GetLastWin32Error() + ")";
                    return;
                }

                NativeNote = "WebView2 loader: " + path;
            }
            catch (Exception error)
            {
                NativeNote = "WebView2 loader preload failed: " + error.Message;
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string fileName);

        /// <summary>
        /// Every architecture other than Arm64 and X64 maps to win-x86.
        /// </summary>
        private static string NativeRid()
        {
            switch (RuntimeInformation.ProcessArchitecture)
            {
                case Architecture.Arm64:
                    return "win-arm64";
                case Architecture.X64:
                    return "win-x64";
                default:
                    return "win-x86";
            }
        }

        private static string HashOf(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                // The first 6 of the 32 hash bytes give 12 lowercase hex characters, for example
                // "3f9a0c12be47".
                return BitConverter.ToString(sha.ComputeHash(bytes), 0, 6)
                    .Replace("-", string.Empty)
                    .ToLowerInvariant();
            }
        }

        private static byte[] ReadResource(string name)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    return null;
                }

                // Read loops because a single Read may return fewer bytes than asked.
                var bytes = new byte[stream.Length];
                var read = 0;
                while (read < bytes.Length)
                {
                    var n = stream.Read(bytes, read, bytes.Length - read);
                    if (n <= 0)
                    {
                        break;
                    }

                    read += n;
                }

                return bytes;
            }
        }

        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Assembly> Loaded =
            new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
    }
}
