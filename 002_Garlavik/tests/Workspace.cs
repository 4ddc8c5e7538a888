using System.Diagnostics;

namespace Garlavik.Tests;

/// <summary>A temporary folder for sources and images, and the commands that build and run them.</summary>
internal sealed class Workspace
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("garlavik-").FullName;

    public string Write(string name, string text)
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    public byte[] Build(string target, params string[] names) =>
        Compiler.Compile(names.Select(name => SourceFiles.Read(Path.Combine(Folder, name))),
            new BuildOptions(target) { ReadFortImport = SourceFiles.ReadFortImport, ReadGarlavikInclude = SourceFiles.Read });

    /// <summary>Builds a linux64 executable and runs it.</summary>
    public (int Code, string Output) BuildAndRun(params string[] names)
    {
        var image = Path.Combine(Folder, Path.GetFileNameWithoutExtension(names[0]));
        SourceFiles.WriteArtifact(image, "linux64", Build("linux64", names));
        var run = Run(image);
        return (run.Code, run.Output);
    }

    public static (int Code, string Output, string Error) Run(string program, params string[] arguments)
    {
        // dotnet ignores SIGPIPE and a child inherits that: env gives the program the default, as a shell does.
        var start = new ProcessStartInfo("env", ["--default-signal=PIPE", program, .. arguments]) { RedirectStandardOutput = true, RedirectStandardError = true };
        // Programs that call native adapters find the stand-ins that test.sh builds in stubs/.
        start.Environment["LD_LIBRARY_PATH"] = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/fort-adapters/lib"));
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }
}
