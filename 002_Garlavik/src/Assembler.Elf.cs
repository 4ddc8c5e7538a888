/*
 * Builds ELF files by hand from the assembled sections. DynamicElf lays out a dynamically linked
 * x86-64 executable: the code page holds the program followed by a start trampoline, which is the
 * entry point. A second segment holds the data, one 8-byte slot per imported function, and the
 * symbol, string, hash, relocation and dynamic tables the loader reads. ElfObject instead emits a
 * relocatable object for x86-64 or Android's AArch64, resolving code-local fixups in place and
 * turning the rest into relocation records. The remaining methods look up registers by name and
 * emit register copies and constants for x86-64 or RISC-V.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Garlavik;

internal sealed partial class Assembler
{
	byte[] DynamicElf(int codeSize, ReadOnlySpan<byte> data, int entry)
	{
		// The libc start function is always imported first, so its slot is the first one at
		// dataOffset, the slot the trampoline's second displacement points at.
		var neededImports = new[] { new ImportRequest("@libc_start", "libc.so.6", "__libc_start_main") }.Concat(imports).ToArray();
		// Each library is named only once in the dynamic section, however many of its functions
		// are imported.
		var libraries = neededImports.Select(request => request.Library).Distinct(StringComparer.Ordinal).ToArray();
		var libraryOffsets = new int[libraries.Length];
		var functionOffsets = new int[neededImports.Length];
		byte[] result;
		int tag;
		// The string table opens with a zero byte, so offset 0 is the empty name used by symbol 0.
		List<byte> names = [0];

		// Appends a zero-terminated name and returns its offset in the string table.
		int AddName(string name)
		{
			var offset = names.Count;
			names.AddRange(Encoding.ASCII.GetBytes(name));
			names.Add(0);
			return offset;
		}

		// Writes the program header at 64 + index·56: type, flags, file offset, two address fields
		// both taken from ToVirtualAddress(offset), equal file and memory sizes, and alignment.
		void Header(int index, int type, int flags, int offset, int size, int alignment)
		{
			var header = 64 + index * 56;
			Put32(result, header, type);
			Put32(result, header + 4, flags);
			Put64(result, header + 8, offset);
			Put64(result, header + 16, ToVirtualAddress(offset));
			Put64(result, header + 24, ToVirtualAddress(offset));
			Put64(result, header + 32, size);
			Put64(result, header + 40, size);
			Put64(result, header + 48, alignment);
		}

		// Appends one 16-byte dynamic entry at tag and advances tag past it.
		void Tag(long name, long value)
		{
			Put64(result, tag, name);
			Put64(result, tag + 8, value);
			tag += 16;
		}

		for (var index = 0; index < libraries.Length; index++) libraryOffsets[index] = AddName(libraries[index]);
		for (var index = 0; index < neededImports.Length; index++) functionOffsets[index] = AddName(neededImports[index].Function);
		// The two four-byte zero runs at 23 and 29 are filled in below with displacements.
		var trampoline = new byte[] { 0x31, 0xed, 0x49, 0x89, 0xd1, 0x5e, 0x48, 0x89, 0xe2, 0x48, 0x83, 0xe4, 0xf0, 0x50, 0x54, 0x45, 0x31, 0xc0, 0x31, 0xc9, 0x48, 0x8d, 0x3d, 0, 0, 0, 0, 0xff, 0x15, 0, 0, 0, 0, 0xf4 };
		// The file opens with a page of headers, followed by the code and then the trampoline;
		// header 2 maps this whole run from file offset 0.
		var codeFile = PageSize + codeSize + trampoline.Length;
		var textSize = Align(codeFile, PageSize);
		// Import slots follow the data rounded up to 8 bytes: with 13 bytes of data, they start 16
		// bytes after textSize.
		var dataOffset = textSize + Align(data.Length, 8);
		var symbolTable = dataOffset + neededImports.Length * 8;
		// There are n+1 symbols of 24 bytes each: index 0 is the empty symbol, and import i is
		// symbol i+1.
		var stringTable = symbolTable + (neededImports.Length + 1) * 24;
		var hashTable = Align(stringTable + names.Count, 8);
		// The hash table holds two counts, one bucket and n+1 chain words, which makes n+4
		// four-byte words in all.
		var relocationTable = Align(hashTable + (neededImports.Length + 4) * 4, 8);
		var dynamicSection = relocationTable + neededImports.Length * 24;
		// One entry per library, plus the nine fixed entries written by the Tag calls below.
		var dynamicSize = (libraries.Length + 9) * 16;
		// The file ends with the dynamic section; header 3 maps everything from textSize up to
		// this point as one segment.
		result = new byte[dynamicSection + dynamicSize];
		"\u007fELF\u0002\u0001\u0001"u8.CopyTo(result);
		// The entry address is the trampoline's, immediately after the code; the file header is 64
		// bytes and is followed by six 56-byte program headers.
		Put16(result, 16, 2); Put16(result, 18, 0x3e); Put32(result, 20, 1); Put64(result, 24, ToVirtualAddress(PageSize + codeSize));
		Put64(result, 32, 64); Put16(result, 52, 64); Put16(result, 54, 56); Put16(result, 56, 6);
		// Header 0 covers the program header table itself, 6·56 = 336 bytes; header 1 covers the
		// 28-byte interpreter path at 512, which is 27 characters plus its terminator.
		Header(0, 6, 4, 64, 336, 8);
		Header(1, 3, 4, 512, 28, 1);
		Header(2, 1, 5, 0, codeFile, PageSize);
		Header(3, 1, 6, textSize, result.Length - textSize, PageSize);
		Header(4, 2, 6, dynamicSection, dynamicSize, 8);
		// The sixth header is written by hand with only type, flags and alignment set; its offset,
		// addresses and sizes stay zero.
		Put32(result, 344, 0x6474e551); Put32(result, 348, 6); Put64(result, 392, 16);
		Encoding.ASCII.GetBytes("/lib64/ld-linux-x86-64.so.2").AsSpan().CopyTo(result.AsSpan(512));
		var relocationOffsets = new Dictionary<string, int>(StringComparer.Ordinal);
		// Slot i sits at dataOffset + 8i. relocationOffsets maps the import's alias to that file
		// offset for Relocate, and a relocation binds symbol i+1 to the slot's address.
		for (var index = 0; index < neededImports.Length; index++)
		{
			var offset = dataOffset + index * 8;
			relocationOffsets.Add(neededImports[index].Alias, offset);
			var symbol = symbolTable + (index + 1) * 24;
			Put32(result, symbol, functionOffsets[index]);
			result[symbol + 4] = (1 << 4) | 2;
			var relocation = relocationTable + index * 24;
			Put64(result, relocation, ToVirtualAddress(offset));
			// The info field packs the symbol index above bit 32 and the type into the low bits.
			Put64(result, relocation + 8, ((long)(index + 1) << 32) | 6);
		}
		names.CopyTo(result, stringTable);
		// One bucket and n+1 chain entries are declared; the bucket and chain words themselves
		// stay zero.
		Put32(result, hashTable, 1); Put32(result, hashTable + 4, neededImports.Length + 1);
		tag = dynamicSection;
		foreach (var library in libraryOffsets) Tag(1, library);
		Tag(4, ToVirtualAddress(hashTable)); Tag(5, ToVirtualAddress(stringTable)); Tag(6, ToVirtualAddress(symbolTable)); Tag(7, ToVirtualAddress(relocationTable)); Tag(8, neededImports.Length * 24); Tag(9, 24);
		Tag(10, names.Count); Tag(11, 24); Tag(0, 0);
		// Each displacement counts from the end of its four-byte field. The trampoline sits at
		// PageSize + codeSize, so the first field reaches the code entry at PageSize + entry from
		// byte 27, giving entry − codeSize − 27. The second reaches the first import slot at
		// dataOffset from byte 33.
		Put32(trampoline, 23, entry - codeSize - 27); Put32(trampoline, 29, dataOffset - (PageSize + codeSize + 33));
		Relocate(textSize - PageSize, ElfImageBase + PageSize, relocationOffsets);
		WithStub(trampoline).CopyTo(result.AsSpan(PageSize));
		// The data lands at textSize, directly before the import slots and tables laid out above.
		data.CopyTo(result.AsSpan(textSize));
		return result;
	}

	/// <summary>
	/// Writes a relocatable object whose first eight sections are fixed, followed by optional debug
	/// sections, an optional .rela.data, and then each extra section, each trailed by its own .rela
	/// when it has data relocations.
	/// </summary>
	byte[] ElfObject(int entry)
	{
		List<ElfSection> entries;
		List<byte> relocations;
		List<byte> strings = [0];
		// One relocation list for each section that holds data-address fixups; each list later
		// becomes its own .rela section.
		var dataRelocations = fixups.Where(fix => fix.Kind == FixupKind.DataAddress).Select(fix => fix.At.Section).Distinct()
			.ToDictionary(index => index, _ => new List<byte>());
		// These are the ELF section indexes that get a section symbol: .text and .data, plus, with
		// debug lines, sections 8 and 10, which are .debug_abbrev and .debug_line in the list
		// built below.
		List<int> indexes = buildOptions.DebugLines ? [1, 2, 8, 10] : [1, 2];
		var sectionIndexes = new int[sections.Count];
		sectionIndexes[0] = indexes[0]; sectionIndexes[1] = indexes[1];
		// Extra sections are numbered after the fixed entries (8, or 13 with debug lines), plus
		// one more if .data has a .rela.data. Each extra section with data relocations leaves the
		// next number for its .rela. For example, with no debug lines, no .data relocations and
		// two extra sections where only the first has relocations, they get 8 and 10, with 9 for
		// the .rela. This numbering must match the order in which entries are added further down.
		var next = (buildOptions.DebugLines ? 13 : 8) + (dataRelocations.ContainsKey(1) ? 1 : 0);
		for (var index = 2; index < sections.Count; index++)
		{
			sectionIndexes[index] = next++; indexes.Add(sectionIndexes[index]);
			if (dataRelocations.ContainsKey(index)) next++;
		}
		// Maps an ELF section index to its section symbol, whose number is the section's position
		// in indexes plus one, because symbol 0 is the empty one.
		var symbolSection = indexes.Select((number, index) => (number, index)).ToDictionary(item => item.number, item => item.index + 1);
		// Appends a 24-byte record: the place, the symbol index above bit 32 with the type below
		// it, and a signed addend.
		void WriteRelocation(List<byte> destination, long at, int symbol, int type, long addend)
		{
			var offset = destination.Count;
			destination.AddRange(new byte[24]);
			var span = CollectionsMarshal.AsSpan(destination);
			Put64(span, offset, at); Put64(span, offset + 8, ((long)symbol << 32) | (uint)type); Put64(span, offset + 16, addend);
		}
		// The empty symbol plus one section symbol per entry in indexes; all of them come before
		// any named symbol, and their count becomes .symtab's info value.
		var sectionCount = indexes.Count + 1;
		var symbolTable = new List<byte>(new byte[sectionCount * 24]);
		for (var index = 0; index < indexes.Count; index++)
		{
			var offset = (index + 1) * 24;
			symbolTable[offset + 4] = 3;
			Put16(CollectionsMarshal.AsSpan(symbolTable), offset + 6, indexes[index]);
		}
		// Maps the names of exports and externals to their symbol numbers.
		var named = new Dictionary<string, int>(StringComparer.Ordinal);
		// Handles Android code fixups. Page and page-offset fixups become relocations against the
		// label's section symbol, with the label's offset as addend. A branch to a found label is
		// patched in place and must land inside the code. A branch to an external name becomes a
		// relocation of type 283 when the instruction's top six bits match 0x94000000, and 282
		// otherwise.
		void RelocateArm64(Fixup fix, bool found, Address label)
		{
			var offset = fix.At.Offset;
			if (fix.Kind is FixupKind.ArmPage or FixupKind.ArmPageOffset)
			{
				if (!found)
				{
					if (externals.Contains(fix.Name)) Reject("Для внешнего адреса Android нужен импорт через GOT");
					throw MissingLabel(fix.Name);
				}
				AddRelocation(offset, symbolSection[sectionIndexes[label.Section]], fix.Kind == FixupKind.ArmPage ? 275 : 277, label.Offset);
				return;
			}
			var code = CollectionsMarshal.AsSpan(sections[0]);
			if (found)
			{
				if (label.Section != 0 || label.Offset >= code.Length) Reject($"Переход «{fix.Name}» должен вести в код");
				PatchArm64(code, fix, label.Offset - offset);
				return;
			}
			if (!named.TryGetValue(fix.Name, out var target)) throw MissingLabel(fix.Name);
			if (fix.Kind != FixupKind.ArmBranch) Reject("Для внешнего символа Android используйте вызов или безусловный переход");
			var instruction = BinaryPrimitives.ReadUInt32LittleEndian(code[offset..]);
			AddRelocation(offset, target, (instruction & 0xfc000000) == 0x94000000 ? 283 : 282, 0);
		}
		void AddDataRelocations(int index, string name)
		{
			if (dataRelocations.TryGetValue(index, out var relocationBody))
			{
				entries.Add(new(".rela" + name, relocationBody.ToArray(), 4, 0x40, 4, sectionIndexes[index], 8, 24));
			}
		}
		void AddRelocation(long at, int symbol, int type, int addend) => WriteRelocation(relocations, at, symbol, type, addend);

		// A symbol's number is its record offset divided by 24, and a second symbol with the same
		// name is rejected. Every named symbol gets binding bit 16, with type 2 for code labels, 1
		// for data and 0 for externals, which are placed in section 0.
		void AddSymbol(string name, int section, int offset, int type)
		{
			var index = symbolTable.Count;
			if (!named.TryAdd(name, index / 24)) Reject($"Повторный символ «{name}»");
			symbolTable.AddRange(new byte[24]);
			var record = CollectionsMarshal.AsSpan(symbolTable)[index..];
			Put32(record, 0, strings.Count);
			strings.AddRange(Encoding.UTF8.GetBytes(name));
			strings.Add(0);
			record[4] = (byte)(16 | type);
			Put16(record, 6, section);
			Put64(record, 8, offset);
		}
		// Without exports, the entry point is exported as "garlavik", a code symbol in .text.
		if (exports.Count == 0) AddSymbol("garlavik", 1, entry, 2);
		foreach (var name in exports)
		{
			if (!symbols.TryGetValue(name, out var label)) Reject($"Не найдена экспортируемая метка «{name}»");
			AddSymbol(name, sectionIndexes[label.Section], label.Offset, label.Section == 0 ? 2 : 1);
		}
		foreach (var name in externals)
		{
			if (symbols.ContainsKey(name)) Reject($"Внешний символ «{name}» уже определён");
			AddSymbol(name, 0, 0, 0);
		}
		relocations = new();
		foreach (var fix in fixups)
		{
			where = fix.Where;
			var found = symbols.TryGetValue(fix.Name, out var label);
			var offset = fix.At.Offset;
			// On Android, every fixup other than a data address goes through RelocateArm64.
			if (AndroidObject && fix.Kind != FixupKind.DataAddress) { RelocateArm64(fix, found, label); continue; }
			if (fix.Kind == FixupKind.DataAddress)
			{
				long dataAddend = fix.Addend;
				// A fixup to a named symbol relocates against that symbol with only the fixup's
				// addend. Otherwise the label's section symbol is used with the label's offset
				// added: a label at 0x20 in .data with addend 4 gives the .data symbol and addend
				// 0x24.
				if (!named.TryGetValue(fix.Name, out var target))
				{
					if (!found) throw MissingLabel(fix.Name);
					target = symbolSection[sectionIndexes[label.Section]];
					dataAddend += label.Offset;
				}
				// R_AARCH64_ABS64 (257) or R_X86_64_64 (1).
				WriteRelocation(dataRelocations[fix.At.Section], offset, target, AndroidObject ? 257 : 1, dataAddend);
				continue;
			}
			if (fix.Kind == FixupKind.CodeAddress)
			{
				// An offset listed in codeAddressEntries relocates against symbol 1, the .text
				// section symbol, with the recorded value as addend; any other offset relocates
				// against its named symbol. Both cases use type 1.
				if (codeAddressEntries.TryGetValue(offset, out var callback)) AddRelocation(offset, 1, 1, callback);
				else AddRelocation(offset, named[fix.Name], 1, 0);
				continue;
			}
			var jump = IsJump(fix.Kind);
			// A target inside the code section is patched right away with its distance and needs
			// no relocation, but a jump must land within the code bytes.
			if (found && label.Section == 0)
			{
				if (jump && label.Offset >= sections[0].Count) Reject($"Переход «{fix.Name}» должен вести в код");
				PatchX64(CollectionsMarshal.AsSpan(sections[0]), fix, label.Offset - offset);
				continue;
			}
			if (fix.Kind is FixupKind.Jump8) Reject("Для внешней метки используйте переход с 32-битным смещением");
			// The field is four bytes and is measured from the end of the instruction, so bytes
			// after the field lower the addend further: one trailing byte gives −5.
			var addend = -4 - fix.TrailingBytes;
			var type = 2;
			int symbol;
			// A label in another section relocates against that section's symbol; only external
			// names may be jump targets, and those relocations use type 4.
			if (found)
			{
				if (jump) Reject($"Переход «{fix.Name}» должен вести в код");
				symbol = symbolSection[sectionIndexes[label.Section]];
				addend += label.Offset;
			}
			else
			{
				if (!named.TryGetValue(fix.Name, out symbol)) throw MissingLabel(fix.Name);
				if (jump) type = 4;
			}
			AddRelocation(offset, symbol, type, addend);
		}
		where = default;
		// These eight positions are fixed because other values depend on them: .rela.text applies
		// to section 1 and links to 4, .symtab links to 5, and the file header names 6 as the
		// section-name table.
		entries = new List<ElfSection>
		{
			new("", [], 0, 0, 0, 0, 0, 0),
			new(".text", sections[0].ToArray(), 1, 6, 0, 0, Math.Max(16, alignment[0])),
			new(".data", sections[1].ToArray(), 1, 3, 0, 0, Math.Max(16, alignment[1])),
			new(".rela.text", relocations.ToArray(), 4, 0x40, 4, 1, 8, 24),
			new(".symtab", symbolTable.ToArray(), 2, 0, 5, sectionCount, 8, 24),
			new(".strtab", strings.ToArray(), 3, 0, 0, 0, 1),
			new(".shstrtab", [], 3, 0, 0, 0, 1),
			new(".note.GNU-stack", [], 1, 0, 0, 0, 1)
		};
		// The debug sections take indexes 8 to 12, and their relocation sections apply to 9 and
		// 10.
		if (buildOptions.DebugLines)
		{
			var dwarf = DwarfLines();
			entries.AddRange([
				new(".debug_abbrev", dwarf.Abbrev, 1, 0, 0, 0, 1),
				new(".debug_info", dwarf.Info, 1, 0, 0, 0, 1),
				new(".debug_line", dwarf.Lines, 1, 0, 0, 0, 1),
				new(".rela.debug_info", dwarf.InfoRelocations, 4, 0x40, 4, 9, 8, 24),
				new(".rela.debug_line", dwarf.LineRelocations, 4, 0x40, 4, 10, 8, 24)
			]);
		}
		// .rela.data, when present, comes right after the fixed and debug entries, matching the
		// numbering above.
		AddDataRelocations(1, ".data");
		for (var index = 2; index < sections.Count; index++)
		{
			var section = namedSections[index];
			var content = sections[index];
			// An init array must hold whole 8-byte entries, and its entry size is set to 8.
			if (section.Type == ElfSectionType.InitArray && content.Count % 8 != 0) Reject("Секция инициализации требует целое число 8-байтных записей");
			entries.Add(new ElfSection(section.Name, content.ToArray(), section.Type, section.Flags, 0, 0, alignment[index],
				section.Type == ElfSectionType.InitArray ? 8 : 0, IsNoBits(index) ? section.ZeroSize : null));
			AddDataRelocations(index, section.Name);
		}
		List<byte> shstrings = [0];
		var shOffsets = new int[entries.Count];
		for (var index = 1; index < entries.Count; index++)
		{
			shOffsets[index] = shstrings.Count;
			shstrings.AddRange(Encoding.ASCII.GetBytes(entries[index].Name));
			shstrings.Add(0);
		}
		// Section names are known only at this point, so .shstrtab's body is replaced in place.
		entries[6] = entries[6] with { Body = shstrings.ToArray() };
		var headers = new byte[entries.Count * 64];
		using var stream = new MemoryStream();
		// The first 64 bytes are reserved for the file header, which is written last.
		stream.SetLength(64); stream.Position = 64;
		for (var index = 1; index < entries.Count; index++)
		{
			var elfSection = entries[index];
			var span = headers.AsSpan(index * 64);
			// Each body starts at its own alignment. A no-bits section gets an offset and its
			// ZeroSize but writes nothing, so the next section may start at the same offset.
			var offset = Align((int)stream.Position, elfSection.Alignment);
			Put32(span, 0, shOffsets[index]); Put32(span, 4, elfSection.Type); Put64(span, 8, elfSection.Flags); Put64(span, 24, offset);
			Put64(span, 32, elfSection.Size ?? elfSection.Body.Length); Put32(span, 40, elfSection.Link); Put32(span, 44, elfSection.Info);
			Put64(span, 48, elfSection.Alignment); Put64(span, 56, elfSection.EntrySize);
			if (elfSection.Type != ElfSectionType.NoBits) { stream.Position = offset; stream.Write(elfSection.Body); }
		}
		// The section header table follows the last body, aligned to 8; header 0 stays all zero.
		var sectionOffset = Align((int)stream.Position, 8);
		stream.Position = sectionOffset; stream.Write(headers);
		var result = stream.ToArray();
		"\u007fELF\u0002\u0001\u0001"u8.CopyTo(result);
		Put16(result, 16, 1); Put16(result, 18, AndroidObject ? 0xb7 : 0x3e); Put32(result, 20, 1);
		// Offset 62 holds 6, the index of .shstrtab.
		Put64(result, 40, sectionOffset); Put16(result, 52, 64); Put16(result, 58, 64); Put16(result, 60, entries.Count); Put16(result, 62, 6);
		return result;
	}

	/// <summary>
	/// Lookup order is a value of the current function, then an alias, then р0–р3, then the
	/// target's own names, and the first match wins. р0–р3 map to 8–11 on x86-64 and 10–13 on
	/// RISC-V and are always 32 bits wide, so р2 gives 10 or 12.
	/// </summary>
	bool TryRegister(string name, out Register register)
	{
		if (function is not null && function.Values.TryGetValue(name, out var value))
		{
			register = value.Register;
			return true;
		}
		if (aliases.TryGetValue(name, out register)) return true;
		if (name.Length == 2 && name[0] == 'р' && name[1] is >= '0' and <= '3')
		{
			register = new(name[1] - '0' + (RiscV ? 10 : 8), 32);
			return true;
		}
		// On RISC-V, the x86 name tables are never consulted.
		if (RiscV)
		{
			// Accepts x0 to x31; NumberStyles.None rejects signs and spaces, and the round-trip
			// comparison rejects leading zeros such as "x05".
			if (name.StartsWith('x') && int.TryParse(name.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var number)
				&& number is >= 0 and < 32 && name == $"x{number}")
			{
				register = new(number, 32);
				return true;
			}
			return false;
		}
		// A name's position in X64Dwords or X64Qwords is its register number; dword names give 32
		// bits and qword names 64.
		var index = Array.IndexOf(X64Dwords, name);
		if (index >= 0)
		{
			register = new(index, 32);
			return true;
		}
		index = Array.IndexOf(X64Qwords, name);
		if (index < 0) return false;
		register = new(index, 64);
		return true;
	}

	void SameWidth(Register left, Register right)
	{
		if (left.Bits != right.Bits) Reject("У регистров должна совпадать ширина");
	}

	/// <summary>
	/// Register-direct form: the low three bits of field and register go to bits 3–5 and 0–2, so
	/// field 1 and register 10 give 0xca. Bit 3 of each is carried by the REX prefix instead.
	/// </summary>
	static byte ModRegister(int field, int register) => (byte)(0xc0 | (field & 7) << 3 | register & 7);

	/// <summary>
	/// Bit 3 of register and operand moves to bits 2 and 0 of the prefix, and wide sets bit 3: wide
	/// with register 9 and operand 2 gives 0x4c. The prefix is emitted only when it carries a bit
	/// or is forced, and emitting one for i386 is rejected.
	/// </summary>
	void Rex(bool wide, int register, int operand, bool force = false)
	{
		var prefix = 0x40 | (wide ? 8 : 0) | (register & 8) >> 1 | (operand & 8) >> 3;
		if (prefix != 0x40 || force)
		{
			if (X86) Reject("Код i386 не поддерживает REX");
			Emit([(byte)prefix]);
		}
	}

	/// <summary>
	/// The source goes in the reg field and the destination in r/m, and the width follows the
	/// destination.
	/// </summary>
	void BinaryRegister(byte opcode, Register destination, Register source)
	{
		Rex(destination.Bits == 64, source.Id, destination.Id);
		Emit([opcode, ModRegister(source.Id, destination.Id)]);
	}

	void Copy(Register destination, Register source)
	{
		SameWidth(destination, source);
		// On RISC-V, a copy is RiscVI with a zero immediate.
		if (RiscV)
		{
			RiscVI(19, destination.Id, 0, source.Id, 0);
			return;
		}
		BinaryRegister(0x89, destination, source);
	}

	void LoadConstant(Register destination, ulong value)
	{
		if (RiscV)
		{
			// Only the low 32 bits are loaded. Adding 0x800 rounds upper so that the 12-bit
			// immediate, read as signed, brings the value back: 0x12345FFF gives upper 0x12346000
			// and immediate 0xFFF, which is −1. Values below 0x800, and 0xFFFFFFFF whose sum
			// overflows to an upper of 0, need only the second instruction, based on register 0;
			// exact multiples of 0x1000 need only the first.
			var low = (uint)value;
			var upper = (low + 0x800) & 0xfffff000;
			var immediate = (int)low & 0xfff;
			// Emits a four-byte word holding upper, with the destination at bit 7.
			if (upper != 0) Integer(upper | (uint)destination.Id << 7 | 0x37, 4);
			if (upper == 0 || immediate != 0) RiscVI(19, destination.Id, 0, upper == 0 ? 0 : destination.Id, immediate);
			return;
		}
		// A REX prefix is emitted only for a 64-bit destination or a high register, followed by
		// 0xb8 plus the low three bits and an immediate of Bits/8 bytes: 64-bit register 9 gives
		// 0x49, 0xb9 and eight bytes.
		Rex(destination.Bits == 64, 0, destination.Id);
		Emit([(byte)(0xb8 + (destination.Id & 7))]);
		Integer(value, destination.Bits / 8);
	}
}
