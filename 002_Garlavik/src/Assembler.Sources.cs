/*
 * Splits a source's text into one Statement per line, each tagged with a Location, and declares
 * small helper types for unwind data, captured encoder bytes and parsed operands.
 */
using Iced.Intel;

namespace Garlavik;

sealed partial class Assembler
{
    static IEnumerable<Statement> ReadSource(Source source)
    {
        // Drops a leading byte-order mark so it does not become part of the first line's text.
        using var reader = new StringReader(source.Text.StartsWith('\uFEFF') ? source.Text.Substring(1) : source.Text);
        var lineNumber = 0;
        while (reader.ReadLine() is { } line)
        {
            lineNumber++;
            // A mapped position wins when present; otherwise the column is indentation plus one,
            // so "  mov" starts at column 3.
            var where = source.OriginalPositions is { } positions && positions.TryGetValue(lineNumber, out var position)
                ? new Location(position.File, position.Line, position.Column, false)
                : new Location(source.Name, lineNumber, line.Length - line.TrimStart().Length + 1, source.OriginalPositions is not null);
            yield return new Statement(where, CleanLine(line), where, Array.Empty<ExpansionFrame>());
        }
    }

    sealed partial record UnwindSections(byte[] Table, byte[] Info, IReadOnlyList<(int Offset, string Name)> HandlerReferences);

    sealed class InstructionBytes : CodeWriter
    {
        public int Count { get; private set; }
        public override void WriteByte(byte value) => Buffer[Count++] = value;
        public byte[] Buffer { get; } = new byte[32];
    }

    readonly record struct ShortOperand(string Text, bool Memory, int Bits, Iced.Intel.Register Register)
    {
        /// <summary>
        /// An operand that is neither memory nor a register counts as an immediate.
        /// </summary>
        public bool Immediate => !Memory && Register == Iced.Intel.Register.None;
    }
}
