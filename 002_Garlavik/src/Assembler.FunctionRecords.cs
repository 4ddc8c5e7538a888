namespace Garlavik;

sealed partial class Assembler
{
    /// <summary>A named value, with the location where it was defined</summary>
    private sealed partial record ValueName
    {
        private Location defined = Defined;

        /// <summary>
        /// Stored in defined. The init accessor allows it only at creation or in a
        /// with-expression.
        /// </summary>
        public Location Defined
        {
            get => defined;
            init => defined = value;
        }
    }

    /// <summary>A change in the lifetime of a named value at a code offset</summary>
    private sealed record LifetimeEvent(int Offset, Location Where, Lifetime Kind, ValueName Value);

    /// <summary>A function in the listing, with its extent, unwind information, values, spans and lifetime events</summary>
    private sealed record Function(string Name, int Start, Location Opening, CallingConvention? Abi)
    {
        /// <summary>
        /// End and Closing are set after construction, unlike Start and Opening. As record members
        /// they count in equality and hashing, so the hash changes when they are set.
        /// </summary>
        public int End { get; set; }
        public Location Closing { get; set; }
        public int? UnwindPrologueEnd { get; set; }
        public Iced.Intel.Register UnwindFrameRegister { get; set; }
        public string? UnwindHandler { get; set; }
        /// <summary>
        /// Names compare by exact characters, case-sensitive and culture-independent.
        /// </summary>
        public Dictionary<string, ValueName> Values { get; } = new(StringComparer.Ordinal);
        public List<ListingSpan> Spans { get; } = [];
        public List<LifetimeEvent> Events { get; } = [];
        public Dictionary<string, int> LabelEvents { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>A decoded instruction, the source it came from, its offset and fixup</summary>
    private sealed record Decoded(ListingSpan Source, Iced.Intel.Instruction Instruction, int Offset, Fixup Fixup)
    {
        /// <summary>The offset just past the instruction</summary>
        public int End => Offset + Instruction.Length;

        public ListingSpan Span => Source;
    }

    /// <summary>A symbol for Mach-O output</summary>
    private sealed record MachSymbol(string Key, string Name, Address? Address, bool Global);

    /// <summary>An output section given by name, type and flags</summary>
    private sealed partial record NamedSection(string Name, int Type, int Flags)
    {
        /// <summary>
        /// Unlike Name, Type and Flags, this can change later, and it still counts in record
        /// equality.
        /// </summary>
        public int ZeroSize { get; set; }
    }
}
