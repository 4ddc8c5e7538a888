/*
 * Holds a file name together with a line and column.
 */
namespace Garlavik;

internal readonly record struct SourcePosition(string File, int Line, int Column);
