/*
 * Nested private records of the assembler that hold output data: listing spans, DWARF and ELF
 * section contents, and import requests and tables.
 */
namespace Garlavik;

internal sealed partial class Assembler {
    private sealed partial record Loop;

    private sealed record ListingSpan(Location Where, Address At, int Length, string Statement, IReadOnlyList<ExpansionFrame> Expansion, string? Note = null);

    private sealed record DwarfSections(byte[] Abbrev, byte[] Info, byte[] Lines, byte[] InfoRelocations, byte[] LineRelocations);

    /// <summary>
    /// EntrySize defaults to zero and Size to null, so a caller can omit both.
    /// </summary>
    private sealed record ElfSection(string Name, byte[] Body, int Type, int Flags, int Link, int Info, int Alignment, int EntrySize = 0, int? Size = null);

    /// <summary>
    /// Alias is nullable, so a request may give only the library and function.
    /// </summary>
    private sealed record ImportRequest(string? Alias, string Library, string Function);
    private sealed record ImportTable(byte[] Bytes, Dictionary<string, int> Addresses, int DescriptorSize, int IatStart, int IatSize);

    private sealed partial record ValueName(string Name, Register Register, ulong Tag, Location Defined);
}
