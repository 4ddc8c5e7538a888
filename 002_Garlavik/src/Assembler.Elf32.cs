/*
 * Writes a relocatable 32-bit little-endian ELF object. Section symbols, generated local labels,
 * exported symbols and external symbols go into a symbol table. Each fixup is then either patched
 * straight into a copy of the code or turned into a relocation record. Finally the section bodies
 * and the header table are laid out behind the 52-byte file header. Locals must be added before
 * any global, because the .symtab header's info field holds the index of the first global. The
 * order of the section entries is fixed: symbols and links refer to .text as 1, .data as 2,
 * .symtab as 4 and .strtab as 5.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Garlavik;

// Relocatable ELF32 objects for linux32-obj (i386, REL relocations) and rv32i-obj (RISC-V,
// RELA relocations): .text, .data, the relocations of .text, .symtab, .strtab and .shstrtab.
internal sealed partial class Assembler
{
    /// <summary>
    /// entry is a code offset; it only becomes the value of the default global symbol, and the
    /// header's entry field stays zero.
    /// </summary>
    private byte[] Elf32Object(int entry)
    {
        const int Text = 1, Data = 2, SymbolSize = 16;
        // The table starts with three zeroed 16-byte symbol records: the required null symbol at
        // index 0 and the section symbols at 1 and 2. strings starts with the NUL byte that a name
        // offset of 0 points to.
        List<byte> symbolTable = [.. new byte[SymbolSize * 3]], strings = [0], relocations = [];
        // Maps each added symbol name to its table index, so duplicates are rejected and fixups to
        // externals find their symbol.
        var named = new Dictionary<string, int>(StringComparer.Ordinal);
        // Section symbols for .text and .data come first, as locals.
        symbolTable[SymbolSize + 12] = 3; Put16(CollectionsMarshal.AsSpan(symbolTable), SymbolSize + 14, Text);
        symbolTable[2 * SymbolSize + 12] = 3; Put16(CollectionsMarshal.AsSpan(symbolTable), 2 * SymbolSize + 14, Data);
        // Appends one record (name offset, value, info, section index; size stays 0) and returns
        // its index; the first call returns 3 because three records precede it.
        int AddSymbol(string name, int section, int value, int info)
        {
            int index = symbolTable.Count / SymbolSize;
            if (!named.TryAdd(name, index)) Reject($"Повторный символ «{name}»");
            symbolTable.AddRange(new byte[SymbolSize]);
            // The span is taken after AddRange, since growing the list can move its backing array.
            var record = CollectionsMarshal.AsSpan(symbolTable)[(index * SymbolSize)..];
            Put32(record, 0, strings.Count);
            strings.AddRange(Encoding.UTF8.GetBytes(name));
            strings.Add(0);
            Put32(record, 4, value);
            record[12] = (byte)info;
            Put16(record, 14, section);
            return index;
        }
        // Relocations patch this copy, not the assembler's own section.
        var code = CollectionsMarshal.AsSpan(sections[0]).ToArray();
        void Relocation(int at, int symbol, int type, int addend)
        {
            // A RELA record is 12 bytes and a REL record 8; the info word packs the symbol index
            // above an 8-bit relocation type.
            var record = new byte[RiscV ? 12 : 8];
            Put32(record, 0, at);
            Put32(record, 4, symbol << 8 | type);
            // RISC-V carries the addend in the record, i386 in the field itself.
            if (RiscV) Put32(record, 8, addend);
            else Put32(code, at, addend + BitConverter.ToInt32(code, at));
            relocations.AddRange(record);
        }
        // The pc-relative low half of a RISC-V address names the auipc through a local label.
        var riscVPairs = fixups.Where(fix => RiscV && fix.Kind == FixupKind.RiscVAddress
                && !(symbols.TryGetValue(fix.Name, out var label) && label.Section == 0))
            .ToDictionary(fix => fix, fix => AddSymbol($".Lpcrel{fix.At.Offset}", Text, fix.At.Offset, 0));
        // Every symbol added so far is local, so this index is the first global and becomes the
        // .symtab info field; riscVPairs therefore has to be built above this line.
        int firstGlobal = symbolTable.Count / SymbolSize;
        // With no exports, one global function symbol named garlavik is emitted at the entry
        // offset. Info 16 | 2 is global binding with FUNC type; below, 16 | 1 is global OBJECT for
        // data labels.
        if (exports.Count == 0) AddSymbol("garlavik", Text, entry, 16 | 2);
        foreach (var name in exports)
        {
            if (!symbols.TryGetValue(name, out var label)) Reject($"Не найдена экспортируемая метка «{name}»");
            AddSymbol(name, label.Section == 0 ? Text : Data, label.Offset, 16 | (label.Section == 0 ? 2 : 1));
        }
        foreach (var name in externals)
        {
            if (symbols.ContainsKey(name)) Reject($"Внешний символ «{name}» уже определён");
            // An external is an undefined, untyped global with section 0 and value 0; naming a
            // label defined here is rejected.
            AddSymbol(name, 0, 0, 16);
        }
        foreach (var fix in fixups)
        {
            where = fix.Where;
            var found = symbols.TryGetValue(fix.Name, out var label);
            // A name is usable when it is a label of this object or an added symbol such as an
            // external.
            if (!found && !named.ContainsKey(fix.Name)) throw MissingLabel(fix.Name);
            if (fix.At.Section != 0) Reject("Адреса в данных объекта ELF32 не поддерживаются");
            int at = fix.At.Offset;
            // A code label reached by anything other than an absolute x86 address is resolved here
            // as a distance from the field, so no relocation is emitted; a label at 0x40 and a
            // field at 0x10 pass 0x30.
            if (found && label.Section == 0 && fix.Kind != FixupKind.X86Address)
            {
                // An offset at or past the code length means the label sits after the last code
                // byte.
                if (IsJump(fix.Kind) && label.Offset >= code.Length) Reject($"Переход «{fix.Name}» должен вести в код");
                if (RiscV) PatchRiscV(code, fix, label.Offset - at); else PatchX64(code, fix, label.Offset - at);
                continue;
            }
            if (found && IsJump(fix.Kind)) Reject($"Переход «{fix.Name}» должен вести в код");
            // A label of this object is reached through its section symbol plus its offset.
            int symbol = found ? (label.Section == 0 ? 1 : 2) : named[fix.Name];
            int offset = found ? label.Offset : 0;
            switch (fix.Kind)
            {
                // Type 1 is R_386_32, an absolute symbol-plus-addend value.
                case FixupKind.X86Address: Relocation(at, symbol, 1, offset); break;
                // On i386 the pc-relative value counts from the end of the instruction, 4 bytes
                // past the field plus any trailing bytes. A data label at 0x20 with 1 trailing
                // byte gives addend 0x20 - 5 = 27. Local labels use R_386_PC32 (2), externals
                // R_386_PLT32 (4).
                case FixupKind.Jump or FixupKind.Relative when !RiscV: Relocation(at, symbol, found ? 2 : 4, offset - 4 - fix.TrailingBytes); break;
                // RISC-V types 17 and 16 are R_RISCV_JAL and R_RISCV_BRANCH, with addend 0 so the
                // jump targets the symbol itself.
                case FixupKind.RiscVJump: Relocation(at, symbol, 17, 0); break;
                case FixupKind.RiscVBranch: Relocation(at, symbol, 16, 0); break;
                case FixupKind.RiscVAddress:
                    // R_RISCV_PCREL_HI20 (23) on the auipc carries the target offset;
                    // R_RISCV_PCREL_LO12_I (24) on the next instruction names the .Lpcrel label at
                    // the auipc, which pairs the two halves.
                    Relocation(at, symbol, 23, offset);
                    Relocation(at + 4, riscVPairs[fix], 24, 0);
                    break;
                // Every other fixup kind has no relocation here.
                default: Reject("Для внешней метки используйте переход с 32-битным смещением"); break;
            }
        }
        where = default;
        string relocationName = RiscV ? ".rela.text" : ".rel.text";
        (string Name, byte[] Body, int Type, int Flags, int Link, int Info, int Alignment, int EntrySize)[] entries =
        [
            ("", [], 0, 0, 0, 0, 0, 0),
            (".text", code, 1, 6, 0, 0, Math.Max(4, alignment[0]), 0),
            (".data", [.. sections[1]], 1, 3, 0, 0, Math.Max(4, alignment[1]), 0),
            (relocationName, [.. relocations], RiscV ? 4 : 9, 0x40, 4, 1, 4, RiscV ? 12 : 8),
            (".symtab", [.. symbolTable], 2, 0, 5, firstGlobal, 4, SymbolSize),
            (".strtab", [.. strings], 3, 0, 0, 0, 1, 0),
            (".shstrtab", [], 3, 0, 0, 0, 1, 0),
        ];
        // .shstrtab is built once all section names are known; its offset 0 is the empty name of
        // the null section.
        List<byte> names = [0];
        var nameOffsets = new int[entries.Length];
        for (int index = 1; index < entries.Length; index++)
        {
            nameOffsets[index] = names.Count;
            names.AddRange(Encoding.ASCII.GetBytes(entries[index].Name));
            names.Add(0);
        }
        entries[^1].Body = [.. names];
        // Section headers are 40 bytes each, and entry 0 stays all zero as the null section
        // header.
        var headers = new byte[entries.Length * 40];
        using var stream = new MemoryStream();
        // Bodies start after the 52-byte header, which is left zero here and filled in once the
        // array exists.
        stream.SetLength(52); stream.Position = 52;
        for (int index = 1; index < entries.Length; index++)
        {
            var item = entries[index];
            var header = headers.AsSpan(index * 40);
            // Each body starts at the next multiple of its alignment; the address field at header
            // byte 12 stays 0 in a relocatable object.
            int position = Align((int)stream.Position, item.Alignment);
            Put32(header, 0, nameOffsets[index]); Put32(header, 4, item.Type); Put32(header, 8, item.Flags); Put32(header, 16, position);
            Put32(header, 20, item.Body.Length); Put32(header, 24, item.Link); Put32(header, 28, item.Info);
            Put32(header, 32, item.Alignment); Put32(header, 36, item.EntrySize);
            stream.Position = position; stream.Write(item.Body);
        }
        // The section header table follows the last body, aligned to 4.
        int sectionOffset = Align((int)stream.Position, 4);
        stream.Position = sectionOffset; stream.Write(headers);
        var result = stream.ToArray();
        "\u007fELF\u0001\u0001\u0001"u8.CopyTo(result);
        // The ident bytes set class 1 (32-bit), data 1 (little-endian) and version 1. Then come
        // e_type 1 (relocatable), machine 0xf3 for RISC-V or 3 for i386, and version 1.
        Put16(result, 16, 1); Put16(result, 18, RiscV ? 0xf3 : 3); Put32(result, 20, 1);
        // Writes the header-table offset, the 52-byte header size, the 40-byte entry size, the
        // section count and the last index as the name-string section; there are no program
        // headers.
        Put32(result, 32, sectionOffset); Put16(result, 40, 52); Put16(result, 46, 40); Put16(result, 48, entries.Length); Put16(result, 50, entries.Length - 1);
        return result;
    }
}
