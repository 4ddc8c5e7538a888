/*
 * Runs the Garlavik.DotNet tool end to end as a separate dotnet process and checks its exit codes,
 * standard output and standard error. A shared fixture writes a manifest into a fresh temporary
 * folder and runs "подготовить" once. Every test reads that result and reuses the folder. The
 * tests re-run the tool to update, to be refused, to list cards as JSON and to publish a bundle,
 * which a C host compiled with cc then drives over standard input.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace Garlavik.DotNet.Tests;

// Runs Garlavik.DotNet as its users do, on a manifest with a served package and a standard module.
public sealed class ProgramTests : IClassFixture<ProgramTests.PreparedProject>
{
    public sealed class PreparedProject
    {
        public string Folder { get; } = Directory.CreateTempSubdirectory("garlavik-dotnet-").FullName;
        public string Manifest => Path.Combine(Folder, "форт.проект");
        /// <summary>
        /// Preparation runs once in the constructor, because xUnit builds one class fixture for all
        /// tests in the class.
        /// </summary>
        public (int Code, string Output, string Error) Prepared { get; }

        public PreparedProject()
        {
            // The manifest pins one package version under the "dotnet" section.
            File.WriteAllText(Manifest, """{ "dotnet": { "пакеты": { "Polly.Core": "8.9.1" } } }""");
            Prepared = Run("подготовить", "--базовая", "Базовая.Журнал.Serilog", Manifest, "linux64");
        }
    }

    private readonly PreparedProject project;

    public ProgramTests(PreparedProject project) => this.project = project;

    /// <summary>
    /// Runs the tool's dll from the test output folder through the dotnet host, placing the tool's
    /// arguments after the dll path.
    /// </summary>
    internal static (int Code, string Output, string Error) Run(params string[] arguments) =>
        Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "Garlavik.DotNet.dll"), .. arguments]);

    private static (int Code, string Output, string Error) Start(string program, string[] arguments, string input = "")
    {
        ProcessStartInfo start = new(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        using Process process = Process.Start(start)!;
        // Closing input right after writing lets the child see end of input instead of waiting for
        // more.
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // Standard error is drained asynchronously while standard output is read, so neither full
        // pipe can block the child.
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    [Fact]
    public void PreparesAndUpdatesTheComponent()
    {
        Assert.Equal(0, project.Prepared.Code);
        // The trimmed output is the path of the prepared component dll.
        string component = project.Prepared.Output.Trim();
        Assert.EndsWith(Path.Combine("linux-x64", "компонент", "Компонент.dll"), component);
        // Serilog.dll beside the component shows the module named by "--базовая" was laid out with
        // it.
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(component)!, "Serilog.dll")));
        var updated = Run("обновить", "--базовая", "Базовая.Журнал.Serilog", project.Manifest, "linux64");
        // An update with the same arguments must succeed and report the same path.
        Assert.Equal((0, component), (updated.Code, updated.Output.Trim()));
    }

    [Fact]
    public void RefusesWithTheMessageAndANonZeroCode()
    {
        var target = Run("подготовить", project.Manifest, "rv32i");
        Assert.Equal((1, "Для пакетов .NET цель «rv32i» не поддерживается."), (target.Code, target.Error.Trim()));
        var module = Run("подготовить", "--базовая", "Базовая.Нет", project.Manifest, "linux64");
        Assert.Equal((1, "Неизвестный раздел «Базовая.Нет» в списке пакетов «Базовой»."), (module.Code, module.Error.Trim()));
        // "карточки" without a target and query exits with 2, apart from the refusals above, which
        // exit with 1.
        Assert.Equal(2, Run("карточки", project.Manifest).Code);
    }

    [Fact]
    public void CardsNarrowToTheNameTheQueryGivesExactly()
    {
        // A query naming the type exactly yields a single card, its parameterless constructor. The
        // looser fragment below yields several cards, MinimumLevel among them.
        var exact = Run("карточки", project.Manifest, "linux64", "Serilog::Serilog.LoggerConfiguration");
        Assert.Equal(0, exact.Code);
        using JsonDocument cards = JsonDocument.Parse(exact.Output);
        Assert.Equal(["Serilog.LoggerConfiguration() → Serilog.LoggerConfiguration"],
            cards.RootElement.EnumerateArray().Select(card => card.GetProperty("Signature").GetString()));
        using JsonDocument loose = JsonDocument.Parse(Run("карточки", project.Manifest, "linux64", "LoggerConfiguration.Min").Output);
        Assert.Contains(loose.RootElement.EnumerateArray(), card => card.GetProperty("FullName").GetString() == "Serilog.LoggerConfiguration.MinimumLevel");
    }

    [Fact]
    public void PublishedBundleAnswersTheExampleNativeHost()
    {
        string kit = Directory.CreateDirectory(Path.Combine(project.Folder, "комплект")).FullName;
        File.WriteAllText(Path.Combine(kit, "libfort_dotnet.so"), "adapter");
        File.WriteAllText(Path.Combine(kit, "libnethost.so"), "nethost");
        string image = Path.Combine(project.Folder, "образ");
        File.WriteAllText(image, "#!/bin/sh\n");
        string imports = Path.Combine(project.Folder, "импорты");
        // One tab-separated import record, for constructing Serilog.LoggerConfiguration.
        File.WriteAllText(imports, "Serilog\tSerilog.LoggerConfiguration\tnew\tLoggerConfiguration\t0\t\t1\n");
        string destination = Path.Combine(project.Folder, "выход", "программа");
        var published = Run("выложить", "--базовая", "Базовая.Журнал.Serilog", project.Manifest, "linux64", image, destination, kit, imports);
        Assert.Equal((0, ""), (published.Code, published.Error));
        // Publishing copies libnethost.so from the kit next to the output program.
        Assert.True(File.Exists(destination) && File.Exists(Path.Combine(project.Folder, "выход", "libnethost.so")));

        // Walks from the runtime folder up to the dotnet root's packs folder and takes the last
        // version folder in text order. That order is not numeric: "8.0.9" sorts after "8.0.10".
        string native = Directory.GetDirectories(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location)!, "..", "..", "..", "packs", "Microsoft.NETCore.App.Host.linux-x64"))
            .Select(pack => Path.Combine(pack, "runtimes", "linux-x64", "native")).Order().Last();
        string host = Path.Combine(project.Folder, "dispatch-host");
        // Links the C host statically against libnethost.a, which also needs the C++ runtime and
        // libdl.
        var compiled = Start("cc", [Path.Combine(AppContext.BaseDirectory, "dispatch-host.c"), "-I" + native, Path.Combine(native, "libnethost.a"), "-lstdc++", "-ldl", "-o", host]);
        Assert.True(compiled.Code == 0, compiled.Error);
        string[] requests =
        [
            """{"abi":1,"operation":"open-bundled"}""",
            """{"abi":1,"operation":"call","assembly":"System.Runtime","type":"System.Math","member":"Max","args":[3,7],"format":"fort"}""",
            """{"abi":1,"operation":"new","assembly":"Serilog","type":"Serilog.LoggerConfiguration","binding":1}""",
            """{"abi":1,"operation":"new","assembly":"Serilog","type":"Serilog.Core.LoggingLevelSwitch","binding":1}""",
            """{"abi":1,"operation":"release","handle":1}""",
        ];
        // The host receives the bundle path and one JSON request per line.
        var replies = Start(host, [destination + ".dotnet"], string.Join("\n", requests) + "\n");
        string[] lines = replies.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Each request yields exactly one reply line, including a failed one.
        Assert.Equal(5, lines.Length);
        Assert.Equal("""{"ok":true,"result":{"kind":"void"}}""", lines[0]);
        // The "fort" format replies with bare text rather than JSON. Max(3, 7) gives "I7".
        Assert.Equal("I7", lines[1]);
        Assert.Contains("\"type\":\"Serilog.LoggerConfiguration\",\"handle\":1", lines[2]);
        // LoggingLevelSwitch has no import record, so its construction fails with an error
        // message.
        Assert.Equal("Сохранённая сигнатура метода .NET не найдена.", JsonDocument.Parse(lines[3]).RootElement.GetProperty("error").GetProperty("message").GetString());
        // Handle 1 is the one returned for LoggerConfiguration.
        Assert.Equal("""{"ok":true,"result":{"kind":"void"}}""", lines[4]);
    }
}
