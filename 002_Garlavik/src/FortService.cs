/*
 * Declares immutable records for a symbol's signature, parameters, definition and call sites, and
 * for a syntax reference card.
 */
namespace Garlavik;

public sealed record FortSymbolInfo(string Name, string Signature, string ResultType,
    IReadOnlyList<FortParameterInfo> Parameters, FortSourcePoint? Definition,
    IReadOnlyList<FortSourcePoint> Calls);

public sealed record FortSyntaxCard(string Name, string Signature, string Description, string Example)
{
    public string Section { get; init; } = "";
}
