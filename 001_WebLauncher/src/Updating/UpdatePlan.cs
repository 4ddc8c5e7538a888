using System.Collections.Generic;
using System.IO;
using System.Linq;
using WebLauncher.DataContractModels;
using WebLauncher.Models;
using WebLauncher.UtillsClasses;

namespace WebLauncher.Updating
{
    /// <summary>Where one update run looks: the client and server bases on the mirrors, and the locale folder.</summary>
    public class UpdateTarget
    {
        public string ClientBaseUrl { get; set; }

        public string ServerBaseUrl { get; set; }

        public string LocaleDir { get; set; }
    }

    /// <summary>
    /// The files one run is about. The client manifest holds the game, the server manifest the
    /// patch with one top folder per locale; a patch file replaces the client file of the same place.
    /// </summary>
    public static class UpdatePlan
    {
        public static FileModel[] Build(UpdateInfoModel clientInfo, string clientBaseUrl,
            UpdateInfoModel serverInfo, string serverBaseUrl, string localeDir, UpdateTypes type)
        {
            var plan = new Dictionary<string, FileModel>(System.StringComparer.OrdinalIgnoreCase);
            localeDir = localeDir ?? string.Empty;
            if (clientInfo != null && clientInfo.Folder != null)
                Add(plan, clientInfo.Folder, clientInfo.Folder.Name, clientBaseUrl, localeDir, type);

            FolderModel root = serverInfo == null ? null : serverInfo.Folder;
            if (root == null) return plan.Values.ToArray();
            if (localeDir.Length == 0)
            {
                Add(plan, root, root.Name, serverBaseUrl, localeDir, type);
                return plan.Values.ToArray();
            }
            FolderModel locale = (root.Folders ?? new List<FolderModel>())
                .FirstOrDefault(folder => string.Equals(folder.Name, localeDir, System.StringComparison.OrdinalIgnoreCase));
            if (locale == null) throw new LocaleMissingException(localeDir);
            Add(plan, locale, Path.Combine(root.Name ?? string.Empty, locale.Name), serverBaseUrl, localeDir, type);
            return plan.Values.ToArray();
        }

        private static void Add(Dictionary<string, FileModel> plan, FolderModel folder, string path,
            string baseUrl, string localeDir, UpdateTypes type)
        {
            int rootLength = (path ?? string.Empty).Length;
            foreach (FileModel file in UpdateUtills.GetAllFileInfos(folder, type, path ?? string.Empty))
            {
                // The folders below the manifest's top folder are where the file goes under the locale.
                string below = file.Path.Length > rootLength ? file.Path.Substring(rootLength).TrimStart('/', '\\') : string.Empty;
                file.BaseUrl = baseUrl;
                file.SavePath = Path.Combine(localeDir, below);
                plan[Path.Combine(file.SavePath, file.Name)] = file;
            }
        }
    }
}
