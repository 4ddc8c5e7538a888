using System.Diagnostics;
using System.IO;
using WebLauncher.Bridge;
using WebLauncher.Diagnostics;

namespace WebLauncher.Game
{
    /// <summary>
    /// Starts the game client. Kept apart so the path rule can be tested
    /// without a window or a process table.
    /// </summary>
    public class GameLauncher
    {
        private readonly string _savePath;
        private readonly string _exeRelativePath;

        public GameLauncher(string savePath, string exeRelativePath)
        {
            _savePath = savePath;
            _exeRelativePath = exeRelativePath;
        }

        /// <summary>
        /// The client's exe: its relative path under the install folder.
        /// </summary>
        public string ResolveGamePath()
        {
            // Null parts count as empty. "C:\Game" and "bin\client.exe" give
            // "C:\Game\bin\client.exe". A rooted relative path makes Path.Combine ignore the
            // install folder.
            return Path.Combine(_savePath ?? string.Empty, _exeRelativePath ?? string.Empty);
        }

        public Process Start()
        {
            var path = ResolveGamePath();
            if (!File.Exists(path))
            {
                // The page receives the code game_not_found. The path goes into Detail, which is
                // only logged.
                throw new BridgeException("game_not_found", "the game client was not found", path);
            }

            // The client is started from its own folder.
            var workingDirectory = Path.GetDirectoryName(path);

            Log.Info("game: starting " + path);

            var startInfo = new ProcessStartInfo
            {
                FileName = path,
                WorkingDirectory = workingDirectory
            };

            return Process.Start(startInfo);
        }
    }
}
