/*
 * Lowers Fort sources into one output source, named after the first source with a suffix. The
 * output keeps a map back to the original positions. The target name picks the platform, and a
 * single regex tokenizes the text.
 */
#pragma warning disable SYSLIB1045

namespace Garlavik;

using System.Text.RegularExpressions;

public static partial class FortCompiler {
    /// <summary>
    /// With no import reader, this overload lowers only the given source.
    /// </summary>
    public static Source Lower(Source source, string target) => Lower([source], target, null);

    public static Source Lower(IReadOnlyList<Source> sources, string target, Func<Source, string, Source>? readImport = null) {
        if (sources.Count == 0) {
            throw new ArgumentException("Укажите исходник «Форта»", nameof(sources));
        }
        FortCompiler.Platform platform = TargetPlatform(target, sources[0].Name);
        Lowering lowering = new(sources, target, platform, readImport, null, null);
        return new Source(sources[0].Name + ".бз", lowering.Run()) { OriginalPositions = lowering.OriginalPositions };
    }

    private static FortCompiler.Platform TargetPlatform(string target, string source) => target switch {
        "win64" or "win64-obj" => FortCompiler.Platform.Windows,
        "linux64" or "linux64-obj" or "x64" => FortCompiler.Platform.Linux,
        "arm64" or "macos-arm64-obj" or "ios-arm64-obj" or "iossim-arm64-obj" => FortCompiler.Platform.Apple,
        "android-arm64-obj" => FortCompiler.Platform.Android,
        _ => throw new CompilationException("Для «Форта» выберите цель x64 или ARM64", source, 1, 0)
    };

    /// <summary>
    /// \G makes each match start where the last one ended. Decimal comes before number, so "1.5" is
    /// not split. Two-character symbols such as "=&gt;" are listed before single ones. Underscores
    /// may separate digits singly, as in "1_000". The invalid group takes any other character, so
    /// scanning never stalls.
    /// </summary>
    [GeneratedRegex(
        /*lang=regex*/@"\G(?:(?<skip>\s+|//[^\r\n]*)|(?<id>[\p{L}_][\p{L}\p{N}_]*)|(?<decimal>[0-9](?:_?[0-9])*\.[0-9]+)|(?<number>0x[0-9a-fA-F](?:_?[0-9a-fA-F])*|0b[01](?:_?[01])*|[0-9](?:_?[0-9])*)|(?<string>""(?:[^""\\\r\n]|\\[^\r\n])*"")|(?<char>'(?:[^'\\\r\n]|\\[^\r\n])*')|(?<symbol>=>|==|!=|!:|<>|<=|>=|\+=|-=|[(){}\[\]?:;.,+*/=<>-])|(?<invalid>.))")]
    private static partial Regex Lexeme();
}
