/*
 * Token holds text plus its source, line, column and form; Unit holds tokens, namespace and
 * collected imports.
 */
namespace Garlavik;

public static partial class FortCompiler
{
	private record struct Token(string Text, string Source, int Line, int Column, Form Form);

	private sealed partial record Unit(Token[] Tokens, string Space, bool Standard = false,
		string Project = "") { public List<Token> Imports { get; } = []; }
}
