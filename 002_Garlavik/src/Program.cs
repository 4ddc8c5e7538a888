/*
 * Parses the garlavik-native command line with list patterns and runs one of four commands. It can
 * build an image from source files, print the x64 forms of a mnemonic, or build from a project
 * payload framed on standard input. It can also pass a dotnet package update on to a child
 * process. Compilation, I/O and access errors print only their message and exit 1, unrecognised
 * argument shapes print the usage text and exit 2, and any other exception is left to propagate.
 */
using System.Buffers.Binary;
using System.Diagnostics;

namespace Garlavik;

// garlavik-native: the command line of the compiler.
internal static class Program
{
    private const string Usage = """
        Использование:
          garlavik-native собрать <цель> <выход> <исходник.ф|.бз>...
          garlavik-native --инструкции <мнемоника>
          garlavik-native --сборка-из-канала-v1 <цель> <выход>
          garlavik-native пакет обновить <форт.проект> <цель> --экосистема dotnet
        """;

    private static int Main(string[] args)
    {
        try
        {
            switch (args)
            {
                // The guard requires at least one source path; "собрать" without sources falls to
                // the default and exits 2.
                case ["собрать", var target, var output, .. var paths] when paths.Length > 0:
                    var options = new BuildOptions(target) { ReadFortImport = SourceFiles.ReadFortImport, ReadGarlavikInclude = SourceFiles.Read };
                    // Select is lazy, so source files are read only as Compile enumerates them,
                    // and a read failure surfaces from inside Compile.
                    SourceFiles.WriteArtifact(output, target, Compiler.Compile(paths.Select(SourceFiles.Read), options));
                    return 0;
                case ["--инструкции", var mnemonic]:
                    foreach (var form in Compiler.X64Forms(mnemonic)) Console.WriteLine(form);
                    return 0;
                case ["--сборка-из-канала-v1", var target, var output]:
                    return BuildFromChannel(target, output);
                case ["пакет", "обновить", var manifest, var target, "--экосистема", "dotnet"]:
                    return UpdateDotNet(manifest, target);
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }
        catch (Exception error) when (error is CompilationException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }

    /// <summary>Reads the frame ProtectedProject.BuildNative writes: an Int32 little-endian length, then the payload.</summary>
    private static int BuildFromChannel(string target, string output)
    {
        using var input = Console.OpenStandardInput();
        Span<byte> length = stackalloc byte[4];
        // ReadExactly throws EndOfStreamException, an IOException, if input ends early, so a short
        // frame exits with code 1.
        input.ReadExactly(length);
        var payload = new byte[BinaryPrimitives.ReadInt32LittleEndian(length)];
        input.ReadExactly(payload);
        // The project is disposed when the method returns, after the artifact has been written.
        using var project = ProtectedProject.FromPayload(payload);
        SourceFiles.WriteArtifact(output, target, project.Build(target));
        return 0;
    }

    /// <summary>Hands the update on to Garlavik.DotNet, which the compiler kit lays beside garlavik-native.</summary>
    private static int UpdateDotNet(string manifest, string target)
    {
        // ArgumentList passes each value as a separate argument, so paths containing spaces need
        // no quoting.
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Garlavik.DotNet.dll"));
        start.ArgumentList.Add("обновить");
        start.ArgumentList.Add(manifest);
        start.ArgumentList.Add(target);
        using var process = Process.Start(start) ?? throw new IOException("Не удалось запустить Garlavik.DotNet");
        // The child's exit code becomes this program's exit code; a failed start throws
        // IOException and so exits 1.
        process.WaitForExit();
        return process.ExitCode;
    }
}
