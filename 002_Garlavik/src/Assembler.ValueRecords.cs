/*
 * Holds the small value types the assembler passes around: numbers with a mask, bounds, flag-test
 * operands, jump-target lists, section bytes, addresses, source locations, registers, fixups and
 * loop label pairs. Records give most of them equality by value, and CodeTargets adds its own
 * equality by content.
 */
namespace Garlavik;

internal sealed partial class Assembler
{
    private partial record struct Number
    {
        /// <summary>
        /// Cuts Value down to the given width. It succeeds only for widths from 1 to 8 where every
        /// bit of the width mask is also set in Mask.
        /// </summary>
        public bool TryGet(int bytes, out ulong result)
        {
            var mask = Assembler.WidthMask(bytes);
            // The result is written before the check, so callers get the truncated value even when
            // this returns false.
            result = Value & mask;
            return bytes > 0 && bytes <= 8 && ((Mask & mask) == mask);
        }
    }

    private readonly record struct Bounds(ulong Min, ulong Max);

    private readonly record struct FlagTest(Number Left, Number Right, int Width, bool IsTest, Iced.Intel.Register LeftRegister, Iced.Intel.Register RightRegister);

    /// <summary>
    /// Equality and hashing follow the contents of the offset array, so two instances with the same
    /// offsets in the same order match as dictionary keys.
    /// </summary>
    private sealed class CodeTargets(long?[] offsets) : IEquatable<CodeTargets>
    {
        private long?[] offsetValues = offsets;
        public IEnumerable<long?> Offsets => offsetValues;

        public bool Equals(Assembler.CodeTargets? other)
        {
            // Compares the offsets in order, with null entries compared like any other value.
            return other != null && Enumerable.SequenceEqual(offsetValues, other.Offsets);
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as CodeTargets);
        }

        public override int GetHashCode()
        {
            var hashCode = new HashCode();
            // Adds each offset in order, so hashing agrees with the ordered comparison in Equals.
            foreach (var item in offsetValues) hashCode.Add(item);
            return hashCode.ToHashCode();
        }
    }

    private sealed record class CodeViewSection(byte[] Bytes, int RelocationOffset);

    private readonly record struct Address(int Section, int Offset);

    private readonly record struct Location(string Name, int Line, int Column = 0, bool Generated = false);

    private readonly record struct Register(int Id, int Bits);

    private sealed record class Fixup(FixupKind Kind, string Name, Address At, Location Where, int TrailingBytes = 0, long Addend = 0)
    {
        /// <summary>The code offset of the field, the key a call analysis looks fixups up by; -1 outside code.</summary>
        public int Target => At.Section == 0 ? At.Offset : -1;
        public int Section => At.Section;
        public int Offset => At.Offset;
    }

    private sealed partial record class Loop(string Start, string End, int Defined)
    {
        public string Start { get; init; } = Start;

        public string End { get; init; } = End;
    }
}
