/*
 * Packs a project directory into one encrypted file and later opens it so it can be compiled from
 * memory. Create walks the directory into a length-prefixed payload: a file count, then for each
 * file its name length, data length, name and data. Seal encrypts that payload with AES-GCM, using
 * either a 32-byte key file or a key stretched from a passphrase with Argon2id. Open reverses
 * this, and the private constructor indexes the payload by name as offsets into one shared byte
 * array. Build and BuildNative compile from that array, ReadMember hands out views of it, and
 * Dispose zeroes it, so views handed out earlier then read zeros.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Konscious.Security.Cryptography;

namespace Garlavik;

public sealed class ProtectedProject : IDisposable {
    /// <summary>
    /// The kind is stored in header byte 9 and authenticated with the rest of the header, so Open
    /// derives the key the same way Seal did.
    /// </summary>
    public enum KeyKind : byte {
        Passphrase = 1,
        RandomKey = 2,
    }

    /// <summary>
    /// Header layout: bytes 0-7 hold the magic, 8 the version (1), 9 the key kind, 10-11 zero,
    /// 12-19 the payload length as a little-endian Int64, 20-35 the salt and 36-47 the nonce. The
    /// 16-byte tag follows the ciphertext.
    /// </summary>
    private const int HeaderSize = 48;
    private const int SaltOffset = 20;
    private const int SaltSize = 16;
    private const int NonceOffset = 36;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;
    /// <summary>
    /// Caps the plaintext at 64 MiB. Create preallocates this much, and Open rejects larger lengths
    /// before allocating.
    /// </summary>
    private const int MaximumPayload = 64 * 1024 * 1024;
    private const int MaximumFiles = 4096;
    private const int MaximumName = 4096;
    private const string ManifestName = "форт.проект";
    /// <summary>
    /// Throws on invalid UTF-8 instead of substituting characters, so a malformed name or source
    /// fails rather than being silently altered.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private static ReadOnlySpan<byte> Magic => "BAZAPKG\0"u8;
    private readonly byte[] data;
    /// <summary>
    /// Maps each member name, case-insensitively, to its data offset and length inside data, plus
    /// the name as stored, which Build uses to keep the original casing.
    /// </summary>
    private readonly SortedDictionary<string, (int start, int length, string name)> files;
    private bool disposed;

    /// <summary>
    /// Parses the payload without copying it. The count must be in 1..4096, and each file needs a
    /// name length in 1..4096 and a non-negative data length, both checked against the bytes left
    /// before anything is read. Comparing against data.Length - position, rather than adding to
    /// position, keeps these checks free of overflow. The walk must end exactly at data.Length and
    /// the manifest must be present, or the package counts as corrupted.
    /// </summary>
    private ProtectedProject(byte[] data) {
        this.data = data;
        files = new(StringComparer.OrdinalIgnoreCase);
        var position = 0;
        int Int32() {
            // Each read is bounds-checked first, so a truncated payload throws InvalidContents
            // rather than an out-of-range exception.
            if (data.Length - position < 4) throw InvalidContents();
            var value = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(position, 4));
            position += 4;
            return value;
        }
        var count = Int32();
        if (count < 1 || count > MaximumFiles) throw InvalidContents();
        for (var file = 0; file < count; ++file) {
            var nameLength = Int32();
            var fileLength = Int32();
            // Example: in a 30-byte payload, position is 12 after the three integers. A nameLength
            // of 10 leaves 8 bytes, so a fileLength up to 8 passes and 9 fails.
            if (nameLength < 1 || nameLength > MaximumName || fileLength < 0 ||
                nameLength > data.Length - position || fileLength > data.Length - position - nameLength) throw InvalidContents();
            var name = Utf8.GetString(data, position, nameLength);
            position += nameLength;
            ValidateMemberName(name);
            // Names that differ only by case collide here and make the package invalid, matching
            // the check in Create.
            if (!files.TryAdd(name, (position, fileLength, name))) throw InvalidContents();
            position += fileLength;
        }
        if (position != data.Length || !files.ContainsKey(ManifestName)) throw InvalidContents();
    }
    /// <summary>The package of a plaintext payload, as the native compiler's channel build receives it.</summary>
    internal static ProtectedProject FromPayload(byte[] payload) => new(payload);
    /// <summary>
    /// The keys are sorted by the dictionary's case-insensitive comparer.
    /// </summary>
    public IReadOnlyCollection<string> FileNames => files.Keys;
    /// <summary>
    /// Writes 32 random bytes to a new owner-only file and fails if the path already exists. The
    /// local copy is zeroed either way.
    /// </summary>
    public static void GenerateKey(string path) {
        var key = RandomNumberGenerator.GetBytes(KeySize);
        try { WritePrivateFile(path, key, overwrite: false); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
    /// <summary>
    /// Returns a fresh 32-byte key that the caller owns. The length is checked before and after
    /// reading, so a file that grows meanwhile is rejected, and the buffer is zeroed on any
    /// failure.
    /// </summary>
    public static byte[] ReadKeyFile(string path) {
        using var file = File.OpenRead(path);
        if (file.Length != KeySize) throw new CompilationException("Файл ключа должен содержать ровно 32 байта");
        var key = new byte[KeySize];
        try {
            file.ReadExactly(key);
            if (file.ReadByte() >= 0) throw new CompilationException("Размер файла ключа изменился при чтении");
            return key;
        }
        catch {
            CryptographicOperations.ZeroMemory(key);
            throw;
        }
    }
    /// <summary>
    /// Throws when the key lies inside the project directory. Example: directory /p with key /p/k
    /// gives "k", which throws, while key /k gives "../k" and passes. A key on another Windows
    /// drive yields a rooted path and also passes.
    /// </summary>
    public static void CheckKeyLocation(string directory, string keyPath) {
        var relative = Path.GetRelativePath(directory, keyPath);
        if (!Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
            throw new CompilationException("Храните файл ключа за пределами каталога проекта");
    }
    /// <summary>
    /// Builds the whole payload in memory, then seals it. It fails up front if output exists, if
    /// the manifest is missing or if the root is a link.
    /// </summary>
    public static void Create(string directory, string output, ReadOnlySpan<byte> secret, KeyKind kind) {
        var root = Path.GetFullPath(directory);
        if (File.Exists(output)) throw new IOException("Файл защищённого проекта уже существует");
        if (!File.Exists(Path.Combine(root, ManifestName))) throw new CompilationException("Не найден файл форт.проект в каталоге проекта");
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("Каталог защищаемого проекта должен быть обычным каталогом");
        // The stream's buffer holds plaintext and is zeroed in the outer finally.
        using var payload = new MemoryStream(MaximumPayload);
        try {
            using (var file = new BinaryWriter(payload, Utf8, true)) {
            // Placeholder for the file count, overwritten at offset 0 once the walk is done.
            file.Write(0);
            // Depth-first walk with an explicit stack. Entries inside each directory are taken in
            // ordinal order, and subdirectories are pushed, so they are visited after that
            // directory's files, the last pushed first. The order only affects the payload layout,
            // since opening indexes by name.
            var directories = new Stack<string>();
            directories.Push(root);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var buffer = new byte[64 * 1024];
            try {
                while (directories.TryPop(out var current)) {
                    foreach (var entry in Directory.EnumerateFileSystemEntries(current).OrderBy(path => path, StringComparer.Ordinal)) {
                        var attributes = File.GetAttributes(entry);
                        // Any link, whether to a file or a directory, aborts the whole package.
                        if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Ссылки и точки повторной обработки внутри проекта не поддерживаются");
                        if ((attributes & FileAttributes.Directory) != 0) directories.Push(entry);
                        else {
                            // Member names always use forward slashes, the separator that
                            // ValidateMemberName and Build expect.
                            var relative = Path.GetRelativePath(root, entry).Replace(Path.DirectorySeparatorChar, '/');
                            ValidateMemberName(relative);
                            var nameBytes = Utf8.GetBytes(relative);
                            // The set compares case-insensitively, like the constructor's index,
                            // so two names differing only in case abort packing.
                            if (!names.Add(relative)) throw new IOException("Повторное имя файла проекта «" + relative + "»");
                            using var source = new FileStream(entry, FileMode.Open, FileAccess.Read, FileShare.Read);
                            var fileLength = source.Length;
                            // The 8 covers the two Int32 length prefixes. Example: with
                            // payload.Length at 1000 and a 10-byte name, the file may hold up to
                            // 67,108,864 - 1018 bytes. names.Count was just incremented, so the
                            // 4097th file trips the count limit. The size bound also makes the int
                            // cast below lossless.
                            if (names.Count > MaximumFiles || nameBytes.Length > MaximumName || fileLength > MaximumPayload - payload.Length - nameBytes.Length - 8)
                                throw new IOException("Защищённый проект превышает ограничения на размер или число файлов");
                            file.Write(nameBytes.Length);
                            file.Write((int)fileLength);
                            file.Write(nameBytes);
                            // Copies in 64 KiB chunks. ReadExactly throws if the file shrinks, and
                            // the ReadByte check afterwards catches a file that grew.
                            while (fileLength > 0) {
                                var read = (int)Math.Min(buffer.Length, fileLength);
                                source.ReadExactly(buffer.AsSpan(0, read));
                                file.Write(buffer.AsSpan(0, read));
                                fileLength -= read;
                            }
                            if (source.ReadByte() >= 0) throw new IOException("Один из файлов изменился при упаковке проекта");
                        }
                    }
                }
                // GetBuffer returns the stream's underlying array, whose first four bytes receive
                // the final count.
                BinaryPrimitives.WriteInt32LittleEndian(payload.GetBuffer(), names.Count);
            }
            finally { CryptographicOperations.ZeroMemory(buffer); }

            // Only the written length is sealed, not the unused tail of the preallocated buffer.
            // With overwrite false, the move fails if output has appeared since the earlier check.
            Seal(output, payload.GetBuffer().AsSpan(0, (int)payload.Length), secret, kind, overwrite: false);
            }
        }
        finally {
            // Защита проекта держит здесь открытый текст всех файлов до завершения AES-GCM.
            CryptographicOperations.ZeroMemory(payload.GetBuffer());
        }
    }
    /// <summary>
    /// The opening counterpart of Seal: checks the header, derives the key the same way and
    /// decrypts; a wrong key or an altered package fails as a CompilationException.
    /// </summary>
    public static ProtectedProject Open(string path, ReadOnlySpan<byte> secret) {
        // The whole file is read into memory. A file shorter than 48 bytes yields a short header
        // span, which the check below rejects.
        var sealed_ = File.ReadAllBytes(path);
        var header = sealed_.AsSpan(0, Math.Min(HeaderSize, sealed_.Length));
        // The version byte must be 1, bytes 10-11 must be zero, and the key kind must be one of
        // the two known values.
        if (header.Length < HeaderSize || !header[..8].SequenceEqual(Magic) || header[8] != 1 || header[10] != 0 || header[11] != 0
            || header[9] is not ((byte)KeyKind.Passphrase or (byte)KeyKind.RandomKey))
            throw new CompilationException("Файл не является защищённым проектом этой версии");
        var length = BinaryPrimitives.ReadInt64LittleEndian(header[12..20]);
        // The total size must match exactly. Example: a 100-byte payload gives a file of 48 + 100
        // + 16 = 164 bytes.
        if (length < 0 || length > MaximumPayload || sealed_.Length != HeaderSize + length + TagSize)
            throw new CompilationException("Повреждён защищённый проект");
        var payload = new byte[length];
        // Kind and salt come from the header. Because the header is authenticated data, altering
        // either makes decryption fail instead of quietly using another key.
        var key = DeriveKey(secret, (KeyKind)header[9], header[SaltOffset..(SaltOffset + SaltSize)]);
        try {
            using var gcm = new AesGcm(key, TagSize);
            // The full 48-byte header is passed as associated data, mirroring Seal.
            gcm.Decrypt(header[NonceOffset..(NonceOffset + NonceSize)], sealed_.AsSpan(HeaderSize, (int)length),
                sealed_.AsSpan(HeaderSize + (int)length, TagSize), payload, header);
            // The payload array passes to the new instance. If parsing throws, the general catch
            // below zeroes it.
            return new ProtectedProject(payload);
        }
        catch (AuthenticationTagMismatchException) {
            // A wrong passphrase or key cannot be told apart from an altered byte here, so both
            // give one message.
            throw new CompilationException("Неверный ключ или изменённый защищённый проект");
        }
        catch {
            CryptographicOperations.ZeroMemory(payload);
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
    /// <summary>
    /// Reseals the current plaintext under a new secret or key kind, with a fresh salt and nonce,
    /// replacing any file at path.
    /// </summary>
    public void Resave(string path, ReadOnlySpan<byte> secret, KeyKind kind) {
        ObjectDisposedException.ThrowIf(disposed, this);
        Seal(path, data, secret, kind, overwrite: true);
    }
    /// <summary>
    /// Returns a view into data rather than a copy, and Dispose zeroes those same bytes.
    /// </summary>
    public ReadOnlyMemory<byte> ReadMember(string name) {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!files.TryGetValue(name, out var file)) throw new CompilationException("В защищённом проекте отсутствует файл «" + name + "»");
        return data.AsMemory(file.start, file.length);
    }

    /// <summary>
    /// Hands the plaintext to an external compiler over stdin and moves the compiler's output into
    /// place, so this method never writes the plaintext to a file. It requires a free destination
    /// that does not carry a source extension.
    /// </summary>
    public void BuildNative(string compiler, string target, string output, string? language = null) {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (target != "win64" && target != "linux64") throw new CompilationException("Для защищённой сборки выберите win64 или linux64");
        if (!File.Exists(compiler)) throw new IOException("Рядом с утилитой защиты отсутствует нативный компилятор");
        var destination = Path.GetFullPath(output);
        SourceFiles.CheckArtifactPath(destination);
        if (File.Exists(destination) || Directory.Exists(destination)) throw new IOException("Для защищённой сборки укажите свободный выходной файл");
        // The scratch directory sits beside the destination under a random name. The compiler
        // writes built there, and only a successful run moves it to destination.
        var workspace = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(destination)!, $".garlavik-build-{Guid.NewGuid():N}"));
        var built = Path.Combine(workspace.FullName, target == "win64" ? "program.exe" : "program");
        try {
            var start = new ProcessStartInfo(Path.GetFullPath(compiler)) {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Utf8, StandardErrorEncoding = Utf8,
            };
            // The language is passed only through the child's environment. When it is null, the
            // child keeps the environment inherited from this process.
            if (language != null) start.Environment["GARLAVIK_LANG"] = language;
            start.ArgumentList.Add("--сборка-из-канала-v1");
            start.ArgumentList.Add(target);
            start.ArgumentList.Add(built);
            using var process = Process.Start(start) ?? throw new IOException("Не удалось запустить нативный компилятор");
            // Both output pipes are drained asynchronously before stdin is written, so a compiler
            // that prints a lot while still reading cannot stall both processes.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            IOException? writeFailure = null;
            try {
                using var stdin = process.StandardInput.BaseStream;
                // Channel framing is a 4-byte little-endian length followed by the payload.
                // Disposing stdin closes the pipe, which marks the end of the input.
                Span<byte> length = stackalloc byte[4];
                BinaryPrimitives.WriteInt32LittleEndian(length, data.Length);
                stdin.Write(length);
                stdin.Write(data);
            }
            catch (IOException failure) { writeFailure = failure; }
            process.WaitForExit();
            var error = stderr.GetAwaiter().GetResult();
            var standardOutput = stdout.GetAwaiter().GetResult();
            // The message is stderr if that is non-empty, else stdout, else a generic text with
            // the exit code.
            if (process.ExitCode != 0) throw new CompilationException((error.Length != 0 ? error : standardOutput).Trim() is { Length: > 0 } message ? message : $"Защищённая сборка завершилась с кодом {process.ExitCode}");
            if (writeFailure != null) throw new IOException("Передача защищённого проекта завершилась с ошибкой", writeFailure);
            File.Move(built, destination);
        }
        finally {
            // File.Delete does nothing when built has already been moved, so this only cleans up
            // after a failure.
            File.Delete(built);
            workspace.Delete();
        }
    }
    /// <summary>
    /// Compiles in-process from the package, as the manifest directs. It needs a non-empty
    /// «исходники» list, rejects a python section, and requires «цели» to hold this target as an
    /// object whose properties other than «выход» are all empty arrays. The disposed check happens
    /// in ReadMember.
    /// </summary>
    public byte[] Build(string target) {
        if (target != "win64" && target != "linux64") throw new CompilationException("Для защищённой сборки выберите win64 или linux64");
        try {
            var manifestBytes = ReadMember(ManifestName);
            var bom = new byte[] { 0xEF, 0xBB, 0xBF };
            if (manifestBytes.Span.StartsWith(bom)) manifestBytes = manifestBytes[bom.Length..];
            using var manifest = JsonDocument.Parse(manifestBytes, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
            var root = manifest.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("исходники", out var sources)
                || sources.ValueKind != JsonValueKind.Array || sources.GetArrayLength() == 0) throw new CompilationException("В защищённом проекте требуется список «исходники»");
            if (root.TryGetProperty("python", out _)) throw new CompilationException("Окружение Python развёртывается при сборке обычного проекта");
            if (!root.TryGetProperty("цели", out var targets) || targets.ValueKind != JsonValueKind.Object || !targets.TryGetProperty(target, out var targetValue) || targetValue.ValueKind != JsonValueKind.Object)
                throw new CompilationException($"В манифесте защищённого проекта нет цели «{target}»");
            foreach (var property in targetValue.EnumerateObject()) {
                if (property.Name != "выход" && (property.Value.ValueKind != JsonValueKind.Array || property.Value.GetArrayLength() != 0))
                    throw new CompilationException($"Защищённая сборка пока требует прямой цели без параметра «{property.Name}»");
            }
            // Sources get names under a made-up directory at the current drive root. Nothing is
            // read from there; the paths only let the compiler resolve imports, which are then
            // mapped back to member names.
            var virtualRoot = Path.Combine(Path.GetPathRoot(Path.GetFullPath("."))!, "garlavik-protected");
            // Loads one member as a source. The name must be valid, the extension must be .ф or
            // .бз in any case, and the text is decoded strictly as UTF-8 with a leading BOM
            // removed. The Source name uses the casing stored in the package, not the casing
            // requested.
            Source Read(string relative) {
                ValidateMemberName(relative);
                var extension = Path.GetExtension(relative).ToLowerInvariant();
                if (extension != ".ф" && extension != ".бз") throw new CompilationException($"Ожидается исходник .ф или .бз «{relative}»");
                var text = Utf8.GetString(ReadMember(relative).Span);
                return new Source(Path.Combine(virtualRoot, files[relative].name), text.StartsWith('\uFEFF') ? text[1..] : text);
            }
            Source SourceFromElement(JsonElement entry) => entry.ValueKind == JsonValueKind.String && entry.GetString() is { Length: > 0 } text
                ? Read(text.Replace('\\', '/'))
                : throw new CompilationException("В списке исходников требуется имя файла");
            // Resolves an import against the importing source's directory, then maps it back to a
            // member name. Example: from garlavik-protected/lib/a.ф, "../b.ф" becomes "b.ф", while
            // an import that escapes the virtual root keeps a ".." segment that ValidateMemberName
            // rejects.
            Source ReadFortImport(Source from, string relative) => Read(Path.GetRelativePath(virtualRoot, Path.GetFullPath(relative.Replace('\\', '/'), Path.GetDirectoryName(from.Name)!)).Replace('\\', '/'));
            // Maps an include path to a member name relative to virtualRoot, and a result that
            // leaves the root fails validation in Read.
            Source ReadGarlavikInclude(string path) => Read(Path.GetRelativePath(virtualRoot, path).Replace('\\', '/'));
            var sourceFiles = sources.EnumerateArray().Select(SourceFromElement).ToArray();
            return Compiler.Compile(sourceFiles, new BuildOptions(target) { ReadFortImport = ReadFortImport, ReadGarlavikInclude = ReadGarlavikInclude });
        }
        catch (JsonException error) {
            // The line and byte position in JsonException are zero-based, hence the +1 in the
            // reported location.
            throw new CompilationException("Некорректный манифест защищённого проекта", ManifestName, (int)error.LineNumber.GetValueOrDefault() + 1, (int)error.BytePositionInLine.GetValueOrDefault() + 1);
        }
    }
    /// <summary>
    /// Calling it twice is harmless. It zeroes the plaintext, which also blanks every view returned
    /// by ReadMember.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        CryptographicOperations.ZeroMemory(data);
    }

    /// <summary>
    /// Fills the header, draws the salt and nonce together, derives the key and encrypts. The
    /// header must be complete before Encrypt because it is the associated data and the tag covers
    /// it. Bytes 10-11 stay zero from the new array, as Open requires.
    /// </summary>
    private static void Seal(string path, ReadOnlySpan<byte> payload, ReadOnlySpan<byte> secret, KeyKind kind, bool overwrite) {
        var sealed_ = new byte[HeaderSize + payload.Length + TagSize];
        var header = sealed_.AsSpan(0, HeaderSize);
        Magic.CopyTo(header);
        header[8] = 1;
        header[9] = (byte)kind;
        BinaryPrimitives.WriteInt64LittleEndian(header[12..20], payload.Length);
        // 28 = 16 salt bytes + 12 nonce bytes, covering bytes 20 through 47.
        RandomNumberGenerator.Fill(header[SaltOffset..(SaltOffset + 28)]);
        var key = DeriveKey(secret, kind, header[SaltOffset..(SaltOffset + 16)]);
        try {
            using var gcm = new AesGcm(key, TagSize);
            gcm.Encrypt(header[NonceOffset..(NonceOffset + NonceSize)], payload,
                sealed_.AsSpan(HeaderSize, payload.Length), sealed_.AsSpan(HeaderSize + payload.Length, TagSize), header);
            WritePrivateFile(path, sealed_, overwrite);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
    /// <summary>
    /// A random key is used as-is and the salt is ignored, while a passphrase of 1 to 4096 bytes is
    /// stretched with Argon2id. The Argon2id parameters are not stored in the header, so changing
    /// them makes existing passphrase packages fail as if the key were wrong. The caller owns the
    /// returned array and zeroes it.
    /// </summary>
    private static byte[] DeriveKey(ReadOnlySpan<byte> secret, KeyKind kind, ReadOnlySpan<byte> salt) {
        if (kind == KeyKind.RandomKey) {
            if (secret.Length != KeySize) throw new CompilationException("Файл ключа должен содержать ровно 32 байта");
            return secret.ToArray();
        }
        if (kind != KeyKind.Passphrase || secret.Length is < 1 or > 4096) throw new CompilationException("Укажите непустую парольную фразу длиной до 4096 байт UTF-8");
        var secretBytes = secret.ToArray();
        try {
            using var argon = new Argon2id(secretBytes) {
                Salt = salt.ToArray(), MemorySize = 64 * 1024, Iterations = 3, DegreeOfParallelism = 4,
            };
            return argon.GetBytes(KeySize);
        }
        finally { CryptographicOperations.ZeroMemory(secretBytes); }
    }
    /// <summary>
    /// Accepts only relative, slash-separated names. Example: "src/main.ф" passes, while "/x",
    /// "a//b", "a/../b", "a\b", "c:x" and "name." are all rejected.
    /// </summary>
    private static void ValidateMemberName(string name) {
        if (name.Length == 0 || name.Any(char.IsControl) || name.IndexOfAny(['\\', ':', '?', '*', '"', '<', '>', '|']) >= 0 ||
            name.Split('/').Any(part => part.Length == 0 || part == "." || part == ".." || part.EndsWith(' ') || part.EndsWith('.')))
            throw new CompilationException("В защищённом проекте ожидается относительное имя файла внутри пакета");
    }
    private static CompilationException InvalidContents() => new("Повреждён список файлов защищённого проекта");
    // Замена создаётся атомарно, чтобы прерывание записи не оставило нечитаемый ключ или проект.
    private static void WritePrivateFile(string path, ReadOnlySpan<byte> content, bool overwrite) {
        var destination = Path.GetFullPath(path);
        var temporary = Path.Combine(Path.GetDirectoryName(destination)!, $".garlavik-locked-{Guid.NewGuid():N}");
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        var created = false;
        try {
            using (var target = new FileStream(temporary, options)) {
                created = true;
                target.Write(content);
                target.Flush(true);
            }
            File.Move(temporary, destination, overwrite);
        }
        finally {
            if (created) File.Delete(temporary);
        }
    }
}
