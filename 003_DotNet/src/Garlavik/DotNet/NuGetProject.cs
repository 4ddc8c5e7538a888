/*
 * Builds a temporary .NET project from exact NuGet pins and publishes it into a per-runtime
 * profile directory. The pins come from the manifest's dotnet section, merged with pins tied to
 * standard modules. Prepare validates settings and takes an exclusive per-RID file lock. It stages
 * the project, lock file and embedded adapter sources in a uniquely named sibling directory, runs
 * dotnet restore and publish, checks the output, then swaps the staged result into the profile by
 * renaming directories. An existing lock file is enforced in locked mode, unless an update is
 * requested or only standard-module pins differ, in which case retained packages must keep their
 * hash and resolved version.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
namespace Garlavik.DotNet;

internal static class NuGetProject
{
    private const string Tfm = "net10.0";
    private const string LockName = "packages.lock.json";
    private const string Component = "Компонент";
    private const string PublishName = "компонент";
    private const string Marker = ".fort-dotnet";
    private const string DefaultSource = "https://api.nuget.org/v3/index.json";
    /// <summary>
    /// Accepts 1 to 100 characters whose first is a letter, digit or underscore.
    /// </summary>
    private static readonly Regex PackageId = new(@"\A[A-Za-z0-9_][A-Za-z0-9_.-]{0,99}\z");
    /// <summary>
    /// Two to four numeric parts plus an optional prerelease tail: "34.1.0" and "1.0.0-beta.2"
    /// match, while "1" and ranges such as "[1.0,2.0)" do not.
    /// </summary>
    private static readonly Regex ExactVersion = new(@"\A[0-9]+(?:\.[0-9]+){1,3}(?:-[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?\z");
    /// <summary>
    /// Expanded by ReadStandardPackages for requested modules; OnlyStandardReferencesChanged also
    /// searches every entry here to recognise a dropped automatic package.
    /// </summary>
    private static readonly Dictionary<string, (string Id, string Version)[]> StandardPackages = new(StringComparer.Ordinal)
    {
        ["Базовая.Excel"] = [("ClosedXML", "0.105.0")],
        ["Базовая.CSV"] = [("CsvHelper", "34.1.0")],
        ["Базовая.Штрихкоды"] =
        [
            ("ZXing.Net", "0.16.11"),
            ("ZXing.Net.Bindings.SkiaSharp", "0.16.25"),
            ("SkiaSharp", "4.157.0"),
            ("SkiaSharp.NativeAssets.Linux.NoDependencies", "4.157.0")
        ],
        ["Базовая.PDF.Чтение"] = [("PdfPig", "0.1.16")],
        ["Базовая.PDF.Создание"] = [("QuestPDF", "2026.9.2")],
        ["Базовая.Журнал.Serilog"] = [("Serilog", "4.4.0"), ("Serilog.Sinks.File", "7.0.0")],
        ["Базовая.Веб.Polly"] = [("Polly.Core", "8.9.1")]
    };

    internal static string Prepare(
        string manifest,
        string target,
        bool update,
        Action<string>? stageOutput = null,
        Action? commitOutput = null,
        string[]? standardModules = null)
    {
        // Unsupported targets throw before the manifest is read or any directory is created.
        string rid = target switch
        {
            "win64" => "win-x64",
            "linux64" => "linux-x64",
            _ => throw new ArgumentException("Для пакетов .NET цель «" + target + "» не поддерживается.")
        };
        manifest = Path.GetFullPath(manifest);
        string dir = Path.GetDirectoryName(manifest)!;
        using JsonDocument manifestDocument = JsonDocument.Parse(File.ReadAllText(manifest), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        // Read before the dotnet check so a manifest without that section is still accepted when
        // modules supply packages.
        Dictionary<string, string> automatic = ReadStandardPackages(standardModules);
        bool hasExplicitSettings = manifestDocument.RootElement.TryGetProperty("dotnet", out JsonElement settings);
        if (!hasExplicitSettings && automatic.Count == 0)
            throw new ArgumentException("Для явных пакетов .NET укажите секцию dotnet в форт.проект.");
        // tfm is optional, but if present it must be the string "net10.0".
        if (hasExplicitSettings && (settings.ValueKind != JsonValueKind.Object || (settings.TryGetProperty("tfm", out JsonElement tfm) && (tfm.ValueKind != JsonValueKind.String || tfm.GetString() != Tfm))))
            throw new ArgumentException("Секция dotnet должна быть объектом. Если указан tfm, ожидается «net10.0».");
        // Without a dotnet section, settings stays a default element, which ReadPackages and
        // ReadSources treat as no packages and the default source.
        SortedDictionary<string, string> references = ReadPackages(settings);
        // An explicit manifest pin wins over a module pin for the same id, compared
        // case-insensitively.
        foreach ((string id, string version) in automatic)
            references.TryAdd(id, version);
        string[] sources = ReadSources(dir, settings);
        string lockRoot = Path.Combine(dir, "зависимости", "nuget", Tfm);
        Directory.CreateDirectory(lockRoot);
        using FileStream mutex = new(Path.Combine(lockRoot, "." + rid + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        string profile = Path.Combine(lockRoot, rid);
        string lockFile = Path.Combine(profile, LockName);
        // Runs before anything is staged, so a profile holding unrelated entries is rejected
        // instead of being moved into the backup.
        CheckProfile(profile);
        // A unique staging directory per call keeps failed or concurrent leftovers from colliding.
        string next = Path.Combine(lockRoot, "." + rid + "-" + Guid.NewGuid().ToString("N"));
        string stagedOutput = Path.Combine(next, "готово");
        string output = Path.Combine(stagedOutput, PublishName);
        string backup = Path.Combine(next, "предыдущий-профиль");
        bool committed = false;
        Directory.CreateDirectory(stagedOutput);
        try
        {
            string project = Path.Combine(next, "Компонент.csproj");
            string stagedLock = Path.Combine(stagedOutput, LockName);
            using JsonDocument? previous = File.Exists(lockFile) && !update ? JsonDocument.Parse(File.ReadAllBytes(lockFile)) : null;
            // Three modes result: no previous lock creates one; a matching one is enforced with
            // --locked-mode; a standard-only change restores with the copied lock as a seed, then
            // checks retained identities.
            bool standardOnly = previous is not null && OnlyStandardReferencesChanged(previous.RootElement, references, automatic);
            bool locked = previous is not null && !standardOnly;
            // The project points NuGetLockFilePath at the staged copy, so restore reads and writes
            // that copy and never the live profile.
            if (previous is not null) File.Copy(lockFile, stagedLock);
            string configuration = Path.Combine(next, "NuGet.Config");
            WriteProject(project, stagedLock, references);
            WriteAdapters(next, references);
            WriteConfig(configuration, sources);
            try
            {
                Run(next, "restore", project, "-r", rid, "--configfile", configuration, locked ? "--locked-mode" : "--use-lock-file");
            }
            catch (InvalidOperationException error) when (locked && error.Message.Contains("NU1004", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Манифест расходится с packages.lock.json. Выполните garlavik-native пакет обновить форт.проект " + target + " --экосистема dotnet.\n" + error.Message, error);
            }
            if (!File.Exists(stagedLock)) throw new IOException("NuGet не сформировал packages.lock.json.");
            // Even a successful locked restore must leave the lock byte-identical to the committed
            // one.
            if (locked && !File.ReadAllBytes(stagedLock).AsSpan().SequenceEqual(File.ReadAllBytes(lockFile))) throw new IOException("NuGet изменил зафиксированный граф зависимостей.");
            if (standardOnly) CheckRetainedIdentities(previous!.RootElement, stagedLock, target);
            // --no-restore relies on the assets produced by the restore above for the same RID.
            Run(next, "publish", project, "-c", "Release", "-r", rid, "--no-restore", "--self-contained", "false", "-o", output);
            string[] outputNames = [Component + ".dll", Component + ".deps.json", Component + ".runtimeconfig.json"];
            foreach (string name in outputNames)
                if (!File.Exists(Path.Combine(output, name))) throw new IOException("В результате публикации отсутствует «" + name + "».");
            // CheckProfile later accepts the publish directory only when this marker is present.
            File.WriteAllText(Path.Combine(output, Marker), "1\n");
            // The callback sees the staged path before the swap; after commit the files live under
            // the profile path returned below.
            stageOutput?.Invoke(output);
            ReplaceProfile(profile, stagedOutput, backup, commitOutput);
            committed = true;
            return Path.Combine(profile, PublishName, Component + ".dll");
        }
        finally
        {
            // The staging directory is kept only when an uncommitted run still holds the previous
            // profile in backup, so that copy is not deleted.
            if (committed || !Directory.Exists(backup))
                TryDelete(next);
        }
    }

    /// <summary>
    /// Uses an OrdinalIgnoreCase sorted map, so "Serilog" and "serilog" count as duplicates and are
    /// rejected, and the project's item order is stable.
    /// </summary>
    private static SortedDictionary<string, string> ReadPackages(JsonElement settings)
    {
        SortedDictionary<string, string> references = new(StringComparer.OrdinalIgnoreCase);
        // Undefined is checked first because TryGetProperty cannot be called on a default
        // JsonElement.
        if (settings.ValueKind == JsonValueKind.Undefined || !settings.TryGetProperty("пакеты", out JsonElement packages)) return references;
        if (packages.ValueKind != JsonValueKind.Object) throw new ArgumentException("В dotnet.пакеты ожидается объект имён и точных версий NuGet.");
        foreach (JsonProperty package in packages.EnumerateObject())
        {
            string? version = package.Value.ValueKind == JsonValueKind.String ? package.Value.GetString() : null;
            // A non-string version such as a JSON number is rejected along with malformed ids,
            // inexact versions and duplicates.
            if (!PackageId.IsMatch(package.Name) || version is null || !ExactVersion.IsMatch(version) || !references.TryAdd(package.Name, version))
                throw new ArgumentException("Для пакета «" + package.Name + "» укажите уникальное имя и точную версию NuGet.");
        }
        return references;
    }

    /// <summary>
    /// Modules may share a package only at the same version; a repeat with an equal version is
    /// merged silently, and a null list yields no packages.
    /// </summary>
    private static Dictionary<string, string> ReadStandardPackages(string[]? modules)
    {
        Dictionary<string, string> references = new(StringComparer.OrdinalIgnoreCase);
        foreach (string module in modules ?? [])
        {
            if (!StandardPackages.TryGetValue(module, out (string Id, string Version)[]? packages))
                throw new ArgumentException("Неизвестный раздел «" + module + "» в списке пакетов «Базовой».");
            foreach ((string id, string version) in packages)
            {
                if (references.TryGetValue(id, out string? declared) && declared != version)
                    throw new InvalidOperationException("Разделы «Базовой» требуют разные версии пакета «" + id + "».");
                references[id] = version;
            }
        }
        return references;
    }

    /// <summary>
    /// Decides whether the difference from the old lock's direct net10.0 dependencies is confined
    /// to standard-module pins. The set named unchanged starts with every current reference and
    /// loses each one found in the lock at the same exact version, so it ends holding newly added
    /// references. Example: lock has ClosedXML "[0.105.0, 0.105.0]" and references add CsvHelper
    /// 34.1.0 from a module; the set ends as {CsvHelper}, which is automatic at that version, so
    /// the result is true.
    /// </summary>
    private static bool OnlyStandardReferencesChanged(
        JsonElement previous,
        SortedDictionary<string, string> references,
        Dictionary<string, string> automatic)
    {
        if (previous.ValueKind != JsonValueKind.Object ||
            !previous.TryGetProperty("dependencies", out JsonElement groups) ||
            groups.ValueKind != JsonValueKind.Object ||
            !groups.TryGetProperty(Tfm, out JsonElement direct) ||
            direct.ValueKind != JsonValueKind.Object)
            return false;
        HashSet<string> unchanged = new(references.Keys, StringComparer.OrdinalIgnoreCase);
        bool removedAutomatic = false;
        foreach (JsonProperty package in direct.EnumerateObject())
        {
            // A direct entry without a type makes the result false, leaving the run in locked
            // mode; non-Direct entries are skipped.
            string? type = PackageField(package.Value, "type");
            if (type is null)
                return false;
            if (type != "Direct") continue;
            string? requested = PackageField(package.Value, "requested");
            if (references.TryGetValue(package.Name, out string? version))
            {
                // The lock records an exact "[v]" request as "[v, v]"; any other form, such as a
                // changed explicit version, returns false.
                if (requested != "[" + version + ", " + version + "]") return false;
                unchanged.Remove(package.Name);
                continue;
            }
            // A direct package no longer referenced is tolerated only if it matches some standard
            // pin exactly.
            if (!StandardPackages.Values.SelectMany(packages => packages)
                    .Any(entry => entry.Id.Equals(package.Name, StringComparison.OrdinalIgnoreCase) && requested == "[" + entry.Version + ", " + entry.Version + "]"))
                return false;
            removedAutomatic = true;
        }
        // Requires some change, and every added reference must be an automatic pin at its table
        // version.
        return (removedAutomatic || unchanged.Count != 0) &&
            unchanged.All(id => automatic.TryGetValue(id, out string? version) && version == references[id]);
    }

    /// <summary>
    /// Compares package identities across all dependency groups. Every previous entry that
    /// reappears by name in the staged lock, matched case-insensitively, must keep both contentHash
    /// and resolved. A previous entry lacking either field fails as soon as a match exists.
    /// Packages absent from the new lock are not checked.
    /// </summary>
    private static void CheckRetainedIdentities(JsonElement previous, string stagedLock, string target)
    {
        using JsonDocument staged = JsonDocument.Parse(File.ReadAllBytes(stagedLock));
        ILookup<string, JsonProperty> packages = staged.RootElement.GetProperty("dependencies").EnumerateObject()
            .SelectMany(group => group.Value.EnumerateObject())
            .ToLookup(package => package.Name, StringComparer.OrdinalIgnoreCase);
        foreach (JsonProperty group in previous.GetProperty("dependencies").EnumerateObject())
        {
            if (group.Value.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("В packages.lock.json ожидаются группы зависимостей NuGet.");
            foreach (JsonProperty package in group.Value.EnumerateObject())
                foreach (JsonProperty replacement in packages[package.Name])
                {
                    string? contentHash = PackageField(package.Value, "contentHash");
                    string? resolved = PackageField(package.Value, "resolved");
                    if (contentHash is null || resolved is null || PackageField(replacement.Value, "contentHash") != contentHash || PackageField(replacement.Value, "resolved") != resolved)
                        throw new InvalidOperationException(
                            $"Подключение раздела «Базовой» меняет зафиксированный пакет «{package.Name}». " +
                            $"Проверьте зависимости и выполните garlavik-native пакет обновить форт.проект {target} --экосистема dotnet.");
                }
        }
    }

    /// <summary>
    /// Returns null for a non-object element, a missing field or a non-string value.
    /// </summary>
    private static string? PackageField(JsonElement package, string name)
    {
        return package.ValueKind == JsonValueKind.Object && package.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// An https URL without user info is normalised through Uri.AbsoluteUri. Any other string,
    /// including an http URL or an https URL with credentials, is resolved as a directory relative
    /// to the manifest directory and must exist.
    /// </summary>
    private static string[] ReadSources(string directory, JsonElement settings)
    {
        if (settings.ValueKind == JsonValueKind.Undefined || !settings.TryGetProperty("источники", out JsonElement sources)) return [DefaultSource];
        if (sources.ValueKind != JsonValueKind.Array || sources.GetArrayLength() == 0) throw new ArgumentException("В dotnet.источники ожидается непустой массив HTTPS-адресов или местных каталогов.");
        return sources.EnumerateArray().Select(source =>
        {
            string? value = source.ValueKind == JsonValueKind.String ? source.GetString() : null;
            if (value is null || value.Length == 0) throw new ArgumentException("Путь источника NuGet должен быть непустой строкой.");
            if (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && uri.UserInfo.Length == 0)
                return uri.AbsoluteUri;
            string local = Path.GetFullPath(value, directory);
            if (!Directory.Exists(local)) throw new DirectoryNotFoundException("Не найден каталог NuGet «" + local + "».");
            return local;
        }).ToArray();
    }

    /// <summary>
    /// "[v]" is NuGet's exact-version range. The lock path is set explicitly so restore uses the
    /// staged copy.
    /// </summary>
    private static void WriteProject(string path, string lockPath, SortedDictionary<string, string> packages)
    {
        new XElement("Project",
            new XAttribute("Sdk", "Microsoft.NET.Sdk"),
            new XElement("PropertyGroup",
                new XElement("TargetFramework", Tfm),
                new XElement("SelfContained", false),
                new XElement("UseAppHost", false),
                new XElement("EnableDynamicLoading", true),
                new XElement("GenerateRuntimeConfigurationFiles", true),
                new XElement("RestorePackagesWithLockFile", true),
                new XElement("NuGetLockFilePath", lockPath)),
            new XElement("ItemGroup",
                packages.Select(package => new XElement("PackageReference", new XAttribute("Include", package.Key), new XAttribute("Version", "[" + package.Value + "]")))))
            .Save(path);
    }

    private static void WriteConfig(string path, string[] sources)
    {
        // Не наследуем глобальный NuGet.Config: зависимости проекта должны
        // быть воспроизводимы на любой машине с тем же набором источников.
        new XElement("configuration",
            new XElement("packageSources",
                new XElement("clear"),
                sources.Select((source, index) => new XElement("add", new XAttribute("key", "fort" + index), new XAttribute("value", source)))))
            .Save(path);
    }

    private static void WriteAdapters(string directory, SortedDictionary<string, string> packages)
    {
        var assembly = typeof(NuGetProject).Assembly;
        foreach (string resource in assembly.GetManifestResourceNames().Where(name => name.StartsWith("Garlavik.DotNet.ProjectAdapters.", StringComparison.Ordinal) && name.EndsWith(".cs", StringComparison.Ordinal)))
        {
            // The resource prefix and ".cs" are stripped, e.g.
            // "Garlavik.DotNet.ProjectAdapters.CsvHelper.cs" becomes "CsvHelper", matched
            // case-insensitively.
            string package = resource["Garlavik.DotNet.ProjectAdapters.".Length..^3];
            if (!packages.ContainsKey(package)) continue;
            using Stream source = assembly.GetManifestResourceStream(resource)!;
            using FileStream target = File.Create(Path.Combine(directory, "Adapter." + package + ".cs"));
            // Written into the project directory, where the SDK's default Compile globbing
            // includes them in the build.
            source.CopyTo(target);
        }
    }

    /// <summary>
    /// A missing profile passes. Otherwise it may contain only the lock file and the publish
    /// directory carrying the marker.
    /// </summary>
    private static void CheckProfile(string profile)
    {
        if (!Directory.Exists(profile)) return;
        foreach (string entry in Directory.EnumerateFileSystemEntries(profile))
        {
            string name = Path.GetFileName(entry);
            if (name == LockName && File.Exists(entry)) continue;
            if (name == PublishName && File.Exists(Path.Combine(entry, Marker))) continue;
            throw new IOException("В профиле NuGet есть посторонний файл или каталог «" + entry + "».");
        }
    }

    private static void ReplaceProfile(string profile, string next, string backup, Action? commitOutput)
    {
        // Новый профиль готовится рядом, сохраняются lock и публикация вместе.
        // Путь меняется только атомарными переименованиями каталога; при ошибке
        // после перемещения next предыдущий профиль возвращается обратно.
        if (Directory.Exists(profile)) Directory.Move(profile, backup);
        bool moved = false;
        try
        {
            Directory.Move(next, profile);
            moved = true;
            // The callback runs after the rename, so a failure in it also undoes the swap.
            commitOutput?.Invoke();
        }
        catch
        {
            // The new profile is moved back to the staging path first, freeing the profile path
            // for the backup to return.
            if (moved) Directory.Move(profile, next);
            if (Directory.Exists(backup)) Directory.Move(backup, profile);
            throw;
        }
    }

    /// <summary>
    /// Best effort: IO and access errors are swallowed, leaving the directory behind.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { Directory.Delete(path, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void Run(string directory, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = directory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using Process process = Process.Start(start) ?? throw new IOException("Не удалось запустить .NET SDK.");
        // Both streams are drained concurrently before waiting, so a child that fills one pipe
        // cannot block while the other is unread.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        string diagnostic = (output.GetAwaiter().GetResult() + "\n" + error.GetAwaiter().GetResult()).Trim();
        // args[0] is the dotnet subcommand, and the message carries stdout and stderr combined.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"dotnet {args[0]} завершился с кодом {process.ExitCode}. {diagnostic}");
    }
}
