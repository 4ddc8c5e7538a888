using System;
using System.IO;
using WebLauncher.Diagnostics;

namespace WebLauncher.Updating
{
    /// <summary>
    /// Answers whether an install already contains the client a selected server needs, by asking
    /// the server's record where that client lives rather than assuming one global layout.
    /// </summary>
    public static class InstallProbe
    {
        /// <summary>
        /// exists is required. A missing selection, exe path or save path answers false. Any
        /// exception from building the path or from exists is logged and also answers false.
        /// </summary>
        public static bool IsInstalled(string savePath, ServerSelection selection, Func<string, bool> exists)
        {
            if (exists == null)
            {
                throw new ArgumentNullException("exists");
            }
            if (selection == null || string.IsNullOrEmpty(selection.ExeRelativePath) || string.IsNullOrEmpty(savePath))
            {
                return false;
            }
            try
            {
                return exists(Path.Combine(savePath, selection.ExeRelativePath));
            }
            catch (Exception ex)
            {
                Log.Warn("install: could not probe the client: " + ex.Message);
                return false;
            }
        }
    }
}
