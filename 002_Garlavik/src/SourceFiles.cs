/*
 * Reads sources as strict UTF-8, and writes saved text and build artifacts to a temporary file
 * that is then moved over the target. Relative imports resolve against the importing file's
 * directory, and artifacts may not use a source extension.
 */
using System.Text;

namespace Garlavik;
public static class SourceFiles {
    private static readonly UTF8Encoding Utf8 = new(false, true);
    public static Source Read(string path) {
        try {
            var text = Utf8.GetString(File.ReadAllBytes(path));
            return new Source(path, text.StartsWith('\uFEFF') ? text[1..] : text);
        }
        catch (DecoderFallbackException) { throw new CompilationException("Исходник должен быть в UTF-8", path, 1, 0); }
    }
    // Сохранение пишет сначала во временный файл, а затем только заменяет цель.
    public static void Save(string path, string text, bool overwrite = true) => WriteAtomic(path, Utf8.GetBytes(text), executable: false, overwrite);
    /// <summary>
    /// Example: from /p/src/a.ф, "../lib/b.ф" reads /p/lib/b.ф.
    /// </summary>
    public static Source ReadFortImport(Source source, string relativePath) {
        var directory = Path.GetDirectoryName(Path.GetFullPath(source.Name))!;
        return Read(Path.GetFullPath(relativePath, directory));
    }
    /// <summary>
    /// Native targets get executable permissions outside Windows, and every other target gets read
    /// and write only.
    /// </summary>
    public static void WriteArtifact(string path, string target, byte[] data, bool overwrite = true) {
        CheckArtifactPath(path);
        WriteAtomic(path, data, executable: target is "linux64" or "win64", overwrite);
    }

    /// <summary>
    /// Permissions are set on the temporary file before the move, so the target never appears with
    /// the default mode: 0755 for executables, 0644 otherwise. Deleting the temporary file in
    /// finally does nothing after a successful move.
    /// </summary>
    private static void WriteAtomic(string path, byte[] data, bool executable, bool overwrite) {
        var destination = Path.GetFullPath(path);
        var temporary = Path.Combine(Path.GetDirectoryName(destination)!, $".garlavik-{Guid.NewGuid():N}");
        try {
            using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                target.Write(data);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temporary, executable
                ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute
                : UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
            File.Move(temporary, destination, overwrite);
        }
        finally { File.Delete(temporary); }
    }

    /// <summary>
    /// Extensions are compared case-insensitively, so out.Ф is refused too. BuildNative applies the
    /// same check to its destination.
    /// </summary>
    internal static void CheckArtifactPath(string path) {
        var extension = Path.GetExtension(path);
        if (extension.Equals(".бз", StringComparison.OrdinalIgnoreCase) || extension.Equals(".ф", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Укажите отдельный файл для результата");
    }
}
