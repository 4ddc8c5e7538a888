/*
 * Turns the assembled sections into images and listings. It builds a 64-bit x86-64 ELF executable
 * with load and stack program headers, and a PE32+ image whose imports, base relocations and
 * unwind data sit in sections after the code and data. Its listing lines decode x86 code with Iced
 * and report registers, flags and call clobbers. Throughout, code starts one PageSize past the
 * image base and data sits dataStart bytes past the code. Label helpers scope names to the open
 * function, and FunctionDirective records functions, named values and unwind settings that the
 * listing reads later.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using Iced.Intel;

namespace Garlavik;

sealed partial class Assembler {
	/// <summary>
	/// The file has no section headers. Page 0 holds the 64-byte header and the program headers,
	/// code starts at file offset PageSize and data at PageSize + dataStart. Every file offset maps
	/// to ElfImageBase plus that offset, and without data the file ends right after the code.
	/// </summary>
	static byte[] Elf(ReadOnlySpan<byte> code, ReadOnlySpan<byte> data, int entry, int dataStart) {
		int dataPage = PageSize + dataStart;
		int length = data.IsEmpty ? PageSize + code.Length : dataPage + data.Length;
		byte[] image = new byte[length];
		"\u007fELF\u0002\u0001\u0001"u8.CopyTo(image);
		// Writes e_type 2 (executable), machine 62 (x86-64) and version 1, then the entry address,
		// program headers at offset 64, a 64-byte header and 56-byte program header entries.
		BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(16), 2);
		BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(18), 62);
		BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(20), 1);
		BinaryPrimitives.WriteUInt64LittleEndian(image.AsSpan(24), (ulong)(ElfImageBase + PageSize + entry));
		BinaryPrimitives.WriteUInt64LittleEndian(image.AsSpan(32), 64);
		BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(52), 64);
		BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(54), 56);
		// There are two headers without data (code load plus stack) and three with data; with data
		// the stack header lands at 64 + 2 * 56 = 176.
		int count = data.IsEmpty ? 2 : 3;
		BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(56), (ushort)count);
		// Writes a PT_LOAD entry whose virtual and physical addresses are the image base plus the
		// file offset, with equal file and memory sizes and PageSize alignment.
		void WriteLoad(int at, int flags, int offset, int size) {
			BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(at), 1);
			BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(at + 4), (uint)flags);
			BinaryPrimitives.WriteUInt64LittleEndian(image.AsSpan(at + 8), (ulong)offset);
			BinaryPrimitives.WriteUInt64LittleEndian(image.AsSpan(at + 16), (ulong)(ElfImageBase + offset));
			BinaryPrimitives.WriteUInt64LittleEndian(image.AsSpan(at + 24), (ulong)(ElfImageBase + offset));
			BinaryPrimitives.WriteUInt64LittleEndian(image.AsSpan(at + 32), (ulong)size);
			BinaryPrimitives.WriteUInt64LittleEndian(image.AsSpan(at + 40), (ulong)size);
			BinaryPrimitives.WriteUInt64LittleEndian(image.AsSpan(at + 48), PageSize);
		}
		// Flags 5 (read, execute) cover offset 0 through the end of the code, so the headers are
		// mapped with it; data gets flags 6 (read, write).
		WriteLoad(64, 5, 0, PageSize + code.Length);
		if (!data.IsEmpty) {
			WriteLoad(64 + 56, 6, dataPage, data.Length);
			data.CopyTo(image.AsSpan(dataPage));
		}
		int stack = 64 + ((count - 1) * 56);
		// This is PT_GNU_STACK with read and write but no execute; its other fields stay zero
		// apart from alignment 16.
		BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(stack), 0x6474_E551);
		BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(stack + 4), 6);
		BinaryPrimitives.WriteUInt64LittleEndian(image.AsSpan(stack + 48), 16);
		code.CopyTo(image.AsSpan(PageSize));
		return image;
	}

	/// <summary>
	/// Lays out an import directory at the given RVA. It holds 20-byte descriptors with a zero
	/// terminator, an 8-aligned lookup table, an address table of the same size, then DLL names and
	/// hint/name entries. Each library gets one 8-byte slot per function plus a zero end slot. For
	/// 2 libraries and 3 functions: descriptors 60 bytes, lookup table at 64, address table at 104,
	/// strings from 144.
	/// </summary>
	static ImportTable BuildImports(ImportRequest[] requests, int rva) {
		// Library names are grouped ignoring case, so differently cased spellings share one
		// descriptor.
		var groups = requests.GroupBy(request => request.Library, StringComparer.OrdinalIgnoreCase).ToArray();
		int descriptorsSize = (groups.Length + 1) * 20;
		int iltStart = Align(descriptorsSize, 8);
		int iatSize = (groups.Length + requests.Length) * 8;
		int iatStart = iltStart + iatSize;
		int addressTable = iatStart;
		var bytes = new List<byte>(iatStart + iatSize);
		// Both tables are preallocated as zeros, so their terminator slots need no writes; strings
		// are appended behind them.
		bytes.AddRange(new byte[iatStart + iatSize]);
		var thunks = new Dictionary<string, int>(StringComparer.Ordinal);
		for (int groupIndex = 0; groupIndex < groups.Length; groupIndex++) { var group = groups[groupIndex];
			int nameOffset = bytes.Count;
			bytes.AddRange(Encoding.ASCII.GetBytes(group.Key));
			bytes.Add(0);
			var image = CollectionsMarshal.AsSpan(bytes);
			// Descriptor fields: lookup table RVA at 0, name RVA at 12 and address table RVA at
			// 16, each pointing at this group's first slot.
			BinaryPrimitives.WriteInt32LittleEndian(image[(groupIndex * 20)..], rva + iltStart);
			BinaryPrimitives.WriteInt32LittleEndian(image[(groupIndex * 20 + 12)..], rva + nameOffset);
			BinaryPrimitives.WriteInt32LittleEndian(image[(groupIndex * 20 + 16)..], rva + iatStart);
			foreach (var request in group) {
				// Each hint/name entry starts on an even offset; its 2-byte hint is left 0 and the
				// name is NUL-terminated.
				if ((bytes.Count & 1) != 0) bytes.Add(0);
				int entry = bytes.Count;
				bytes.Add(0); bytes.Add(0);
				bytes.AddRange(Encoding.ASCII.GetBytes(request.Function));
				bytes.Add(0);
				// The span is refreshed because appending may have moved the list's storage.
				image = CollectionsMarshal.AsSpan(bytes);
				BinaryPrimitives.WriteUInt64LittleEndian(image[iltStart..], checked((ulong)(rva + entry)));
				// Both tables get the same hint/name RVA. Code reaches the function through the
				// address-table slot, whose RVA is recorded under the request's alias. A repeated
				// alias makes Add throw.
				BinaryPrimitives.WriteUInt64LittleEndian(image[iatStart..], checked((ulong)(rva + entry)));
				thunks.Add(request.Alias, rva + iatStart);
				iltStart += 8;
				iatStart += 8;
			}
			// Skips the zero slot that ends this library's list.
			iltStart += 8;
			iatStart += 8;
		}
		// addressTable is the offset of the address table within these bytes.
		return new(bytes.ToArray(), thunks, descriptorsSize, addressTable, iatSize);
	}

	/// <summary>
	/// Emits base relocation blocks for code offsets holding absolute addresses, one block per
	/// PageSize page. A block holds the page RVA (code is at RVA PageSize), then a byte size of 8
	/// plus 2 per entry with the count rounded up to even, then type-0xA (64-bit) entries carrying
	/// the in-page offset. Three entries give size 8 + 4 * 2 = 16, including one zero padding
	/// entry.
	/// </summary>
	byte[] PeRelocations() {
		using var stream = new MemoryStream(); using var writer = new BinaryWriter(stream);
		foreach (var page in codeAddressEntries.Keys.GroupBy(offset => offset / PageSize).OrderBy(page => page.Key)) {
			int count = page.Count();
			writer.Write(PageSize + (page.Key * PageSize));
			writer.Write(8 + (Align(count, 2) * 2));
			foreach (int offset in page) writer.Write(unchecked((ushort)(0xA000 | offset % PageSize)));
			if ((count & 1) != 0) writer.Write((ushort)0);
		}
		// With no addresses, a single 12-byte block with two zero entries is written, so the
		// directory is never empty.
		if (stream.Length == 0) { writer.Write(PageSize); writer.Write(12); writer.Write(0); }
		return stream.ToArray();
	}

	/// <summary>
	/// Builds a PE32+ x86-64 image. In the file every part is padded to 512 bytes, in the order
	/// headers, code, data, imports, relocations, unwind. In memory code is at RVA PageSize, data
	/// and imports at the given offsets from it, and relocations and unwind data each start on the
	/// page after the previous block.
	/// </summary>
	byte[] Pe(
		ReadOnlySpan<byte> code,
		ReadOnlySpan<byte> data,
		int entry,
		int dataStart,
		int importStart,
		ImportTable imports,
		byte[] relocations,
		List<UnwindFrame> frames
	) {
		const int subsystemConsole = 3;
		const int subsystemGraphical = 2;
		bool unwind = frames.Count != 0;
		// Section headers start at 328. Four of them end at 488 and fit in 512 bytes; a fifth
		// .pdata header ends at 528, so the headers grow to 1024.
		int headers = unwind ? 1024 : 512;
		int codeRawSize = Align(code.Length, 512);
		int dataRawSize = Align(data.Length, 512);
		int importRva = PageSize + importStart;
		int codeStart = headers, dataFileStart = headers + codeRawSize;
		int importFileStart = dataFileStart + dataRawSize;
		int importRawSize = Align(imports.Bytes.Length, 512);
		int relocationRva = importRva + Align(imports.Bytes.Length, PageSize);
		int relocationStart = importFileStart + importRawSize;
		int relocationRawSize = Align(relocations.Length, 512);
		int unwindRva = relocationRva + Align(relocations.Length, PageSize);
		// The 12-byte function table entries come first in .pdata, with unwind info right after
		// them; 4 frames put the info 48 bytes past unwindRva.
		var unwindData = BuildUnwind(frames, PageSize, unwindRva + (frames.Count * 3 * sizeof(uint)));
		int unwindBytes = unwindData.Table.Length + unwindData.Info.Length;
		int unwindRawSize = Align(unwindBytes, 512);
		int unwindStart = relocationStart + relocationRawSize;
		int fileSize = unwindStart + unwindRawSize;
		byte[] image = new byte[fileSize];
		"MZ"u8.CopyTo(image);
		BinaryPrimitives.WriteInt32LittleEndian(image.AsSpan(60), 64);
		"PE\0\0"u8.CopyTo(image.AsSpan(64));
		BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(68), 0x8664);
		// Machine 0x8664 and the section count: .text, .idata and .reloc, plus .data when present
		// and .pdata when there are unwind frames.
		BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(70), (ushort)((data.IsEmpty ? 3 : 4) + (unwind ? 1 : 0)));
		// Optional header size 240 and characteristics 0x22: executable image, large address
		// aware.
		BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(84), 240);
		BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(86), 0x22);
		var optional = image.AsSpan(88);
		// Magic 0x20B marks PE32+; then code size, initialized data size, entry RVA and base of
		// code.
		BinaryPrimitives.WriteUInt16LittleEndian(optional, 0x20B);
		BinaryPrimitives.WriteUInt32LittleEndian(optional[4..], (uint)codeRawSize);
		BinaryPrimitives.WriteUInt32LittleEndian(optional[8..], (uint)(dataRawSize + importRawSize + relocationRawSize + unwindRawSize));
		BinaryPrimitives.WriteUInt32LittleEndian(optional[16..], (uint)(PageSize + entry)); BinaryPrimitives.WriteUInt32LittleEndian(optional[20..], PageSize);
		BinaryPrimitives.WriteUInt64LittleEndian(optional[24..], PeImageBase);
		// Section alignment is PageSize and file alignment 512, matching the layout above.
		BinaryPrimitives.WriteUInt32LittleEndian(optional[32..], PageSize); BinaryPrimitives.WriteUInt32LittleEndian(optional[36..], 512);
		BinaryPrimitives.WriteUInt16LittleEndian(optional[40..], 6); BinaryPrimitives.WriteUInt16LittleEndian(optional[48..], 6);
		// SizeOfImage runs to the page end of the unwind block, which is last in memory;
		// SizeOfHeaders is the padded header size, which is also the code's file offset.
		BinaryPrimitives.WriteUInt32LittleEndian(optional[56..], (uint)(unwindRva + Align(unwindBytes, PageSize)));
		BinaryPrimitives.WriteUInt32LittleEndian(optional[60..], (uint)codeStart);
		BinaryPrimitives.WriteUInt16LittleEndian(optional[68..], (ushort)(buildOptions.WindowsGui ? subsystemGraphical : subsystemConsole));
		// DLL characteristics 0x160 are high-entropy address space, dynamic base and NX
		// compatible. Stack and heap then each reserve 1 MiB and commit 4 KiB.
		BinaryPrimitives.WriteUInt16LittleEndian(optional[70..], 0x160);
		BinaryPrimitives.WriteUInt64LittleEndian(optional[72..], 0x10_0000);
		BinaryPrimitives.WriteUInt64LittleEndian(optional[80..], 0x1000);
		BinaryPrimitives.WriteUInt64LittleEndian(optional[88..], 0x10_0000);
		BinaryPrimitives.WriteUInt64LittleEndian(optional[96..], 0x1000);
		// Sixteen data directories follow at optional-header byte 112: imports at 120, exceptions
		// at 136, base relocations at 152 and the import address table at 208.
		BinaryPrimitives.WriteUInt32LittleEndian(optional[108..], 16);
		BinaryPrimitives.WriteUInt32LittleEndian(optional[120..], (uint)importRva);
		// The import directory size covers only the descriptors and their terminator.
		BinaryPrimitives.WriteUInt32LittleEndian(optional[124..], (uint)imports.DescriptorSize);
		BinaryPrimitives.WriteUInt32LittleEndian(optional[152..], (uint)(relocationRva));
		BinaryPrimitives.WriteUInt32LittleEndian(optional[156..], (uint)relocations.Length);
		if (unwind) {
			BinaryPrimitives.WriteUInt32LittleEndian(optional[136..], (uint)unwindRva);
			BinaryPrimitives.WriteUInt32LittleEndian(optional[140..], (uint)unwindData.Table.Length);
		}
		BinaryPrimitives.WriteUInt32LittleEndian(optional[208..], (uint)(importRva + imports.IatStart));
		BinaryPrimitives.WriteUInt32LittleEndian(optional[212..], (uint)imports.IatSize);
		// The section table starts right after the optional header: 88 + 240 = 328.
		int section = 328;
		void WriteSectionTableEntry(ReadOnlySpan<byte> name, int size, int address, int rawSize, int rawPosition, uint flags) {
			name.CopyTo(image.AsSpan(section));
			BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(section + 8), (uint)size);
			BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(section + 12), (uint)address);
			BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(section + 16), (uint)rawSize);
			BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(section + 20), (uint)rawPosition);
			BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(section + 36), flags);
			section += 40;
		}
		// .text flags 0x60000020 mean code, execute and read. .data and .idata use 0xC0000040,
		// initialized read-write, so import address slots are writable. .reloc uses 0x42000040,
		// discardable read, and .pdata uses 0x40000040, read only.
		WriteSectionTableEntry(".text"u8, code.Length, PageSize, codeRawSize, codeStart, 0x6000_0020);
		code.CopyTo(image.AsSpan(codeStart));
		if (!data.IsEmpty) {
			WriteSectionTableEntry(".data"u8, data.Length, PageSize + dataStart, dataRawSize, dataFileStart, 0xC000_0040);
			data.CopyTo(image.AsSpan(dataFileStart));
		}
		WriteSectionTableEntry(".idata"u8, imports.Bytes.Length, importRva, importRawSize, importFileStart, 0xC000_0040);
		WriteSectionTableEntry(".reloc"u8, relocations.Length, relocationRva, relocationRawSize, relocationStart, 0x4200_0040);
		relocations.CopyTo(image.AsSpan(relocationStart));
		if (unwind) {
			WriteSectionTableEntry(".pdata"u8, unwindBytes, unwindRva, unwindRawSize, unwindStart, 0x4000_0040);
			unwindData.Table.CopyTo(image.AsSpan(unwindStart));
			unwindData.Info.CopyTo(image.AsSpan(unwindStart + unwindData.Table.Length));
		}
		imports.Bytes.CopyTo(image.AsSpan(importFileStart));
		return image;
	}

	/// <summary>
	/// Only win64 and linux64 targets have a default calling convention; all others get null.
	/// </summary>
	CallingConvention? TargetAbi => buildOptions.Target switch {
			"win64" or "win64-obj" => CallingConvention.Windows,
			"linux64" or "linux64-obj" => CallingConvention.SystemV,
			_ => null
		};

	/// <summary>
	/// A label is a Name match, optionally after one leading dot that marks a function-local label.
	/// </summary>
	static bool IsLabel(string name) =>
		Name().IsMatch(name) ||
		(name.StartsWith('.') && Name().IsMatch(name[1..]));

	string ScopedLabel(string name) {
		if (name.StartsWith("_макрос_", StringComparison.Ordinal) &&
			currentExpansion.Any(frame => frame.LocalLabels.Values.Contains("@" + name, StringComparer.Ordinal)))
			return "@" + name;
		if (!name.StartsWith('.')) return name;
		if (function is null) Reject($"Локальная метка «{name}» требует явной функции");
		return "@" + function.Name + ":" + name;
	}

	static string VisibleLabel(string key) => key.StartsWith('@') && key.Contains(':') ? key[(key.IndexOf(':') + 1)..] : key;

	/// <summary>
	/// Builds, without throwing, the error for an unresolved key. A scoped key is reported with the
	/// function name taken between the @ and the colon. A suggestion is offered only when exactly
	/// one label in the same scope is one letter away; a second match cancels it.
	/// </summary>
	CompilationException MissingLabel(string key) {
		string name = VisibleLabel(key);
		string prefix = key[..^name.Length];
		string message = prefix.Length > 0
			? $"Локальная метка «{name}» не найдена в функции «{prefix[1..^1]}»"
			: $"Не найдена метка «{name}»";
		var runes = name.EnumerateRunes().ToArray();
		string? suggestion = null;
		foreach (string candidate in symbols.Keys) {
			string visible = VisibleLabel(candidate);
			if (!candidate.AsSpan(0, candidate.Length - visible.Length).SequenceEqual(prefix.AsSpan())) continue;
			if (!OneLetterApart(runes, visible.EnumerateRunes().ToArray())) continue;
			if (suggestion is not null) { suggestion = null; break; }
			suggestion = visible;
		}
		if (suggestion is not null) message += $". Возможно, имелась в виду «{suggestion}»";
		return new CompilationException(message, where.Name ?? "", where.Line, where.Column);
	}

	/// <summary>
	/// True when the two rune sequences differ by exactly one substitution, insertion or deletion,
	/// after dropping their common prefix. метка vs метко leaves а and о, equal lengths with
	/// matching empty tails. ab vs abc leaves nothing vs c, and the shorter equals the longer
	/// without its first rune. Identical names give false.
	/// </summary>
	static bool OneLetterApart(ReadOnlySpan<Rune> left, ReadOnlySpan<Rune> right) {
		if (Math.Abs(left.Length - right.Length) > 1) return false;
		while (!left.IsEmpty && !right.IsEmpty && left[0] == right[0]) { left = left[1..]; right = right[1..]; }
		if (left.Length == right.Length) return !left.IsEmpty && left[1..].SequenceEqual(right[1..]);
		return left.Length < right.Length ? left.SequenceEqual(right[1..]) : left[1..].SequenceEqual(right);
	}

	/// <summary>
	/// Handles function-related directives, all acting at the current code offset, and returns
	/// false for any other command so it can be tried elsewhere.
	/// </summary>
	bool FunctionDirective(string command, string rest) {
		switch (command) {
		case "функция": {
				if (function is not null || section != 0 || loops.Count != 0) Reject("Функция должна начинаться в секции кода вне другой функции и цикла");
				(string name, string conventionWord) = SplitCommand(rest);
				if (!Name().IsMatch(name)) Reject("Ожидается «функция имя [win64|sysv]»");
				// With no convention word the target default applies, which is null except on
				// win64 and linux64 targets.
				CallingConvention? convention = conventionWord switch {
					"" => TargetAbi,
					"win64" => CallingConvention.Windows,
					"sysv" => CallingConvention.SystemV,
					_ => throw new CompilationException($"Неизвестное соглашение вызова «{conventionWord}»", where.Name, where.Line, 0)
				};
				// On these targets any non-null convention, explicit or from the target default,
				// is rejected.
				if (RiscV || Arm64 || X86) {
					if (convention is not null) Reject("Соглашения win64 и sysv применимы к x86-64");
				}
				// The function starts at the current code offset and is added to functions only
				// when closed.
				Define(name); function = new(name, Position.Offset, where, convention); defined = 0; return true;
			}
		case "конец_функции":
			if (function is null || rest.Length != 0 || loops.Count != 0) Reject("«конец_функции» требует открытой функции и закрытых циклов");
			// A function must contain at least one byte.
			if (function.Start == Position.Offset) Reject($"Пустая функция «{function.Name}»");
			function.End = Position.Offset; function.Closing = where; functions.Add(function); function = null; defined = 0; return true;
		case "значение": {
				if (function?.Abi is null) Reject("Именованные значения требуют функции с x86-64 ABI");
				var parts = rest.Split('=', 2, StringSplitOptions.TrimEntries);
				// The name must be new, not a register and not a constant.
				if (parts.Length != 2 || !Name().IsMatch(parts[0]) || TryRegister(parts[0], out _) || constants.ContainsKey(parts[0])) Reject("Ожидается «значение уникальное_имя = регистр»");
				if (function.Values.Count == 32) Reject("В одной функции допускается 32 именованных значения");
				var source = RequiredRegister(parts[1]);
				if (source.Id == 4) Reject("RSP и ESP нельзя связывать с именованным значением");
				// Each value gets its own bit above bit 31, because + binds tighter than <<; the
				// third value (count 2) gets 1UL << 34. A 64-bit mask has room for exactly 32 such
				// bits, hence the limit.
				var value = new ValueName(parts[0], source, 1UL << 32 + function.Values.Count, where);
				function.Values.Add(value.Name, value);
				// Binds the value to its register from this offset on; обновить adds another Bind
				// and завершить an End.
				function.Events.Add(new(Position.Offset, where, Lifetime.Bind, value));
				return true;
			}
		case "раскрутка":
			// Allowed once per Windows x64 function on a Windows target, outside loops.
			if (TargetAbi is not CallingConvention.Windows || function is null || function.Abi is not CallingConvention.Windows || function.UnwindPrologueEnd is not null || loops.Count != 0)
				Reject("«раскрутка» указывается один раз после пролога функции Windows x64");
			{
				string kind, operand;
				(kind, operand) = SplitCommand(rest);
				if (kind == "кадр") {
					string framePart, options;
					(framePart, options) = SplitCommand(operand);
					var frame = RequiredRegister(framePart);
					// The frame register must be a 64-bit register that Windows x64 preserves,
					// checked on its Iced equivalent.
					var native = Physical(frame);
					if (frame.Bits != 64 || !Preserved(CallingConvention.Windows).Contains(native)) Reject("Для кадра нужен сохраняемый 64-битный регистр Windows x64");
					function.UnwindFrameRegister = native;
					(kind, operand) = SplitCommand(options);
				}
				// After the optional кадр part only обработчик with a label may follow, and the
				// handler is stored as a scoped key.
				if (kind == "обработчик" && IsLabel(operand)) function.UnwindHandler = ScopedLabel(operand);
				else if (kind.Length != 0) Reject("Ожидается «раскрутка [кадр регистр] [обработчик метка]»");
				// Marks the prologue end at the current offset; once set, a second раскрутка is
				// rejected.
				function.UnwindPrologueEnd = Position.Offset;
			}
			return true;
		case "обновить":
		case "завершить":
			// Also rejects when no function is open, since the null result is not equal to true.
			if (function?.Values.ContainsKey(rest) != true) Reject($"Именованное значение «{rest}» не объявлено в текущей функции");
			function.Events.Add(new(Position.Offset, where, command == "завершить" ? Lifetime.End : Lifetime.Bind, function.Values[rest]));
			return true;
		default: return false;
		}
	}

	/// <summary>
	/// Assumes Register.Id follows Iced's 64-bit register order, in which Id 4 is RSP.
	/// </summary>
	static Iced.Intel.Register Physical(Assembler.Register register) => Iced.Intel.Register.RAX + register.Id;

	/// <summary>
	/// Builds one listing line per recorded span. Only x86 code is decoded; for RISC-V and ARM64
	/// the lookup stays empty and lines carry bytes only.
	/// </summary>
	ListingLine[] MakeListing() {
		var fixupsByOffset = fixups.Where(fixup => fixup.Section == 0)
			.ToLookup(fixup => fixup.Offset);
		var factory = new InstructionInfoFactory();
		var formatter = new IntelFormatter();
		// One formatter output is reused and cleared by ToStringAndReset after each instruction.
		var text = new StringOutput();
		var decoded = RiscV || Arm64 ? Enumerable.Empty<Decoded>().ToLookup(item => item.Span) :
			DecodeSpans(listing, fixupsByOffset).ToLookup(decoded => decoded.Span);
		static string Hex(ReadOnlySpan<byte> bytes) => string.Join(" ", bytes.ToArray().Select(value => value.ToString("X2")));
		static string Names(IEnumerable<Iced.Intel.Register> registers) => RegisterList(registers.Select(register => register.ToString().ToLowerInvariant()));
		ListingLine Line(ListingSpan span) {
			// Sections without file bytes show no bytes, and any line shows at most its first 16.
			var bytes = IsNoBits(span.At.Section) ? [] : CollectionsMarshal.AsSpan(sections[span.At.Section]).Slice(span.At.Offset, span.Length);
			var instructions = decoded[span].Select(step => {
				formatter.Format(step.Instruction, text);
				var info = factory.GetInfo(step.Instruction);
				var call = step.Instruction.FlowControl is FlowControl.Call or FlowControl.IndirectCall;
				// Read and written registers come from Iced's used-register info, deduplicated by
				// name; for calls the clobber list follows the callee's ABI.
				return new InstructionView(step.Offset, step.Instruction.Length,
					Hex(CollectionsMarshal.AsSpan(sections[0]).Slice(step.Offset, step.Instruction.Length)), text.ToStringAndReset(),
					Names(info.GetUsedRegisters().Where(used => Reads(used.Access)).Select(used => used.Register)),
					Names(info.GetUsedRegisters().Where(used => Writes(used.Access)).Select(used => used.Register)),
					Flags(step.Instruction.RflagsRead), Flags(step.Instruction.RflagsModified),
					call ? Names(CallClobbers(InstructionAbi(step, LocalCallTarget(step), TargetAbi ?? CallingConvention.SystemV))) : "");
			}).ToArray();
			// Sections 0 and 1 have fixed names; the others come from namedSections.
			var sectionName = span.At.Section switch { 0 => "код", 1 => "данные", var index => namedSections[index].Name };
			return new ListingLine(span.Where.Name, span.Where.Line, sectionName, span.At.Offset, span.Length,
				Hex(bytes[..Math.Min(16, bytes.Length)]), span.Statement, span.Expansion, instructions, span.Note!) { Column = span.Where.Column };
		}
		return listing.Select(Line).ToArray();
	}

	static string Flags(RflagsBits flags) => flags == 0 ? "" : flags.ToString();

	static string RegisterList(IEnumerable<string> registers) => string.Join(", ", registers.Distinct(StringComparer.Ordinal));

	/// <summary>
	/// Splits non-empty code spans into decoder runs. Text, reserve and address-table statements
	/// are skipped as non-instructions. A raw data directive is joined with following contiguous
	/// ones, so an instruction spread over several directives decodes whole. Every other span is
	/// decoded alone.
	/// </summary>
	IEnumerable<Decoded> DecodeSpans(IEnumerable<ListingSpan> spans, ILookup<int, Fixup> references) {
		var code = spans.Where(span => span.At.Section == 0 && span.Length > 0).ToArray();
		// Function starts and ends; a joined run never crosses one.
		var boundaries = functions.SelectMany(item => new[] { item.Start, item.End }).ToHashSet();
		int index = 0;
		while (index < code.Length) {
			if (IsCodeData(code[index].Statement)) { index++; continue; }
			int first = index;
			if (IsMachineInsertion(code[first].Statement)) {
				// Only consecutive spans without a function boundary form one decoder run.
				while (index + 1 < code.Length && IsMachineInsertion(code[index + 1].Statement) &&
					code[index].At.Offset + code[index].Length == code[index + 1].At.Offset &&
					!boundaries.Contains(code[index + 1].At.Offset)) index++;
			}
			foreach (var item in Decode(code, first, index, references)) yield return item;
			index++;
		}
	}

	/// <summary>
	/// Decodes bytes from the first span's start to the last span's end, with the instruction
	/// pointer set to the start offset, so instruction.IP is the offset in the code section. Each
	/// instruction is attached to the span holding its first byte, and to the first fixup found at
	/// any of its byte offsets.
	/// </summary>
	Decoded[] Decode(ListingSpan[] spans, int first, int last, ILookup<int, Fixup> references) {
		int start = spans[first].At.Offset, end = spans[last].At.Offset + spans[last].Length;
		var span = CollectionsMarshal.AsSpan(sections[0]);
		var reader = new ByteArrayCodeReader(span[start..end].ToArray());
		var decoder = Iced.Intel.Decoder.Create(X86Bits, reader, (ulong)start);
		var result = new List<Decoded>();
		int at = first;
		while (reader.CanReadByte) {
			var instruction = decoder.Decode();
			int offset = (int)instruction.IP;
			while (at < last && offset >= spans[at + 1].At.Offset) at++;
			Fixup? fixup = null;
			for (int target = offset; target < (int)instruction.NextIP && fixup is null; target++)
				fixup = references[target].FirstOrDefault();
			result.Add(new(spans[at], instruction, offset, fixup));
		}
		return [.. result];
	}

	static bool IsMachineInsertion(string statement) =>
		SplitCommand(statement).Name is "байты" or "полуслова" or "слова" or "двойные" or "смещение";

	static bool IsCodeData(string statement) =>
		SplitCommand(statement).Name is "текст" or "резерв" or "таблица_адресов";

	static bool Reads(OpAccess access) => access is OpAccess.Read or OpAccess.CondRead or OpAccess.ReadWrite or OpAccess.ReadCondWrite;

	static bool Writes(OpAccess access) => access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;

	/// <summary>
	/// Folds a register to its full form, naming vector registers by XMM number: EAX becomes RAX
	/// and YMM3 becomes XMM3.
	/// </summary>
	static Iced.Intel.Register Canonical(Iced.Intel.Register register) {
		var full = register.GetFullRegister();
		return full is >= Iced.Intel.Register.ZMM0 and <= Iced.Intel.Register.ZMM31 ? Iced.Intel.Register.XMM0 + (full - Iced.Intel.Register.ZMM0) : full;
	}

	/// <summary>
	/// Callee-saved registers are RBX, RBP and R12 to R15 for both conventions; Windows adds RDI,
	/// RSI and XMM6 through XMM15.
	/// </summary>
	static Iced.Intel.Register[] Preserved(CallingConvention abi) {
		var common = new[] { Iced.Intel.Register.RBX, Iced.Intel.Register.RBP, Iced.Intel.Register.R12, Iced.Intel.Register.R13, Iced.Intel.Register.R14, Iced.Intel.Register.R15 };
		if (abi != CallingConvention.Windows) return common;
		var result = new List<Iced.Intel.Register>(common) { Iced.Intel.Register.RDI, Iced.Intel.Register.RSI };
		result.AddRange(Enumerable.Range(6, 10).Select(i => Iced.Intel.Register.XMM0 + i));
		return [.. result];
	}

	/// <summary>
	/// A call may overwrite every general, XMM, mask and tile register except RSP and the
	/// callee-saved ones; under SystemV that includes all XMM registers.
	/// </summary>
	static Iced.Intel.Register[] CallClobbers(CallingConvention abi) {
		var preserved = Preserved(abi);
		return [.. Enumerable.Range(0, 16).Select(i => Iced.Intel.Register.RAX + i)
			.Concat(Enumerable.Range(0, 32).Select(i => Iced.Intel.Register.XMM0 + i))
			.Concat(Enumerable.Range(0, 8).Select(i => Iced.Intel.Register.K0 + i))
			.Concat(Enumerable.Range(0, 8).Select(i => Iced.Intel.Register.TMM0 + i))
			.Where(register => register != Iced.Intel.Register.RSP && !preserved.Contains(register))];
	}

	/// <summary>
	/// Returns the function a direct near call lands on, or null. If a fixup covers the call, it
	/// must name a code label at exactly the decoded target, and import calls never count. Targets
	/// past the code, or not at a function start, give null.
	/// </summary>
	Function? LocalCallTarget(Decoded step) {
		if (!step.Instruction.IsCallNear || step.Instruction.Op0Kind != OpKind.NearBranch64) return null;
		ulong target = step.Instruction.NearBranchTarget;
		if (step.Fixup is not null && (step.Fixup.Kind is FixupKind.Import ||
			!symbols.TryGetValue(step.Fixup.Name, out var address) ||
			address.Section != 0 || address.Offset != (long)target)) {
			return null;
		}
		if (target >= (ulong)sections[0].Count) return null;
		return FunctionAtCodeOffset(checked((long)target));
	}

	Function? FunctionAtCodeOffset(long offset) {
		return functions.FirstOrDefault(item => item.Start == offset);
	}

	/// <summary>
	/// Calls through imports are treated as Windows calls; otherwise the callee's ABI is used, and
	/// the fallback when that is missing.
	/// </summary>
	static CallingConvention InstructionAbi(Decoded step, Function? target, CallingConvention fallback) =>
		step.Fixup?.Kind == FixupKind.Import ? CallingConvention.Windows : target?.Abi ?? fallback;
}
