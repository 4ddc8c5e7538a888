namespace Garlavik;

public sealed record ExpansionFrame(string Macro,
    int Instance,
    string Source,
    int Line,
    string BodySource,
    int BodyLine,
    IReadOnlyDictionary<string, string> LocalLabels);

public sealed record InstructionView(
    int Offset,
    int Length,
    string Bytes,
    string Text,
    string Reads,
    string Writes,
    string FlagsRead,
    string FlagsWritten,
    string CallClobbers);

public sealed record ListingLine(
    string Source,
    int Line,
    string Section,
    int Offset,
    int Length,
    string Bytes,
    string Statement,
    IReadOnlyList<ExpansionFrame> Expansion,
    IReadOnlyList<InstructionView> Instructions,
    string Note)
{
    public int Column { get; init; }
}

public sealed record BuildResult(byte[] Image, IReadOnlyList<ListingLine> Listing);

/// <summary>
/// Message reads as "name(line,column): text", for example "a.ф(3,7): text"; DiagnosticMessage
/// keeps the bare text.
/// </summary>
public sealed class CompilationException(
    string message,
    string sourceName = "",
    int line = 0,
    int column = 0)
    : Exception(sourceName.Length == 0 ? message : $"{sourceName}({line},{column}): {message}")
{
    public string SourceName { get; } = sourceName;
    public string DiagnosticMessage { get; } = message;
    public int Line { get; } = line;
    public int Column { get; } = column;
    public string? Code { get; init; }
    public int EndLine { get; init; }
    public int EndColumn { get; init; }
    public string? ExpectedType { get; init; }
    public string? ActualType { get; init; }
    public string? Reason { get; init; }
    public string? ProblemPath { get; init; }
    public string? Hint { get; init; }
    internal bool ResolvedIndirectCallViolation { get; init; }
    internal bool AbiUndetermined { get; init; }
}

/// <summary>The one front end used by the CLI and API: feed all compilation units of a build,
/// get bytes. Multi-file builds share a single label namespace and may forward-declare
/// (<c>extern name</c>) across files. Sources in <c>.ф</c> (Модуль) form are lowered to Garlavik text
/// first — as a unit, so a program may span several files — and then assembled unchanged.</summary>
public static class Compiler
{
    public static IReadOnlyList<string> Targets { get; } =
    [
        "win64", "linux64", "x64", "rv32i",
        "win64-obj", "linux64-obj", "rv32i-obj",
        "arm64", "macos-arm64-obj", "ios-arm64-obj", "iossim-arm64-obj", "android-arm64-obj",
        "x86", "linux32-obj", "win32-obj",
        "x16",
    ];

    /// <summary>
    /// ToArray runs the lazy lowering to completion, so lowering errors surface before assembly
    /// starts.
    /// </summary>
    public static byte[] Compile(IEnumerable<Source> sources, BuildOptions options)
        => Assembler.Compile(LowerSources(sources, options).ToArray(), options, withListing: false).Image;

    /// <summary>The assembly listing — which statements bound which bytes — for trimozg and
    /// for tracing how a macro expansion became bytes.</summary>
    public static BuildResult CompileWithListing(IEnumerable<Source> sources, BuildOptions options)
        => Assembler.Compile(LowerSources(sources, options).ToArray(), options, withListing: true);

    /// <summary>Lowers each <c>.ф</c> source to Garlavik text (as one unit) and passes every other —
    /// i.e. Garlavik — source through unchanged, in order.</summary>
    private static IEnumerable<Source> LowerSources(IEnumerable<Source> sources, BuildOptions options)
    {
        // Materialized because the sources are read twice, once to collect the .ф files and once
        // in the loop; a single-pass sequence would otherwise be empty on the second read.
        var all = sources.ToArray();
        // This test must stay identical to the one in the loop, or a file could be both passed
        // through and lowered, or dropped entirely.
        var fort = all.Where(source => Path.GetExtension(source.Name).Equals(".ф", StringComparison.OrdinalIgnoreCase)).ToArray();
        var translated = false;
        foreach (var source in all)
        {
            if (!Path.GetExtension(source.Name).Equals(".ф", StringComparison.OrdinalIgnoreCase))
            {
                yield return source;
                continue;
            }

            if (translated) continue;  // the whole .ф program is lowered once, as a unit
            // The lowered unit takes the place of the first .ф source, so its position among the
            // other sources is the position of that first file; later .ф sources yield nothing.
            // With no .ф sources, Lower is never called.
            yield return FortCompiler.Lower(fort, options.Target, options.ReadFortImport);
            translated = true;
        }
    }

    public static IEnumerable<string> X64Forms(string mnemonic) => Assembler.X64Forms(mnemonic);
}
