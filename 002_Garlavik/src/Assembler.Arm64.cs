/*
 * Turns the assembler's ARM64 commands into fixed 32-bit AArch64 words. Label operands record a
 * fixup before their word is emitted, and PatchArm64 later ORs the displacement into that word, so
 * every placeholder is emitted with its offset field zero. The same partial class also holds x86
 * branch relaxation helpers: AutoBranch numbers each branch in emission order, and the range
 * checks decide which ordinals to widen or shorten on the next pass. ReadIndexedTargets lists the
 * code targets of a table-indexed jump from tracked register and memory state, and CodeViewLines
 * builds the CodeView line-number subsections for section 0.
 */
using System.Buffers.Binary;
using System.Numerics;
using Iced.Intel;

namespace Garlavik;

internal sealed partial class Assembler {
	/// <summary>
	/// Lists the code targets an indexed memory operand can reach, or null when the index range,
	/// table or any entry cannot be pinned down; a null inside the set marks an entry whose target
	/// is unknown.
	/// </summary>
	private CodeTargets? ReadIndexedTargets(State state, Decoded step, Dictionary<long, Number> indices) {
		var instruction = step.Instruction;
		// Only a fixup-free operand with both base and index in 64-bit general registers is
		// analysed.
		if (step.Fixup is not null || !instruction.MemoryBase.IsGPR64() || !instruction.MemoryIndex.IsGPR64()) return null;
		var base64 = state.Get(instruction.MemoryBase);
		var number = state.Get(instruction.MemoryIndex).Number;
		var bounds = number.Bounds();
		// A single-valued or empty range is refused, as is a maximum above long.MaxValue, which
		// would overflow the signed address arithmetic below.
		if (bounds.Min >= bounds.Max || bounds.Max > long.MaxValue) return null;
		var relative = base64.Address is not null;
		var displacement = (long)instruction.MemoryDisplacement64;
		var scale = instruction.MemoryIndexScale;
		// A base holding a tracked data address reads entries from state slots; otherwise the base
		// is a code offset and entries come from a known address table.
		var position = relative ? base64.Address : base64.CodeOffset;
		if (OffsetBy(position, (Int128)bounds.Min * scale + displacement) is not { } first ||
			OffsetBy(position, (Int128)bounds.Max * scale + displacement) is not { } last) return null;
		var tableBase = 0;
		if (relative) {
			// Refuses a range with at least as many values as there are tracked slots.
			if (bounds.Max - bounds.Min >= (ulong)state.Slots.Count) return null;
		} else {
			if (buildOptions.Target == "x64") return null;
			// Needs a table of 8-byte entries covering every byte from the first entry to the end
			// of the last one; a default tuple with zero entries means none was found.
			var table = addressTables.Find(candidate => candidate.Item1 <= first && last + 8 <= candidate.Item1 + (long)candidate.Item2 * 8);
			if (table.Item2 == 0) return null;
			tableBase = table.Item1;
		}
		var targets = new HashSet<long?>();
		// Each reachable target remembers the index values that lead to it, so a call through
		// the table can narrow the index register per target.
		void RecordTarget(long? target, ulong index) {
			targets.Add(target);
			if (target is not { } offset || indices is null) return;
			var known = Number.Known(index, 8);
			indices[offset] = indices.TryGetValue(offset, out var seen) ? seen.Common(known) : known;
		}
		// Example: bounds 2..4, scale 8 and first = F give entry addresses F, F+8 and F+16.
		for (ulong value = bounds.Min; value <= bounds.Max; value++) {
			// Skips index values that disagree with the bits already known about the index
			// register.
			if ((value & number.Mask) != number.Value) continue;
			var address = first + (long)(value - bounds.Min) * scale;
			if (relative) {
				// A missing slot or one not 8 bytes wide adds an unknown target instead of giving
				// up.
				if (!state.Slots.TryGetValue(address, out var slot) || slot.Width != 8) targets.Add(null);
				else if (slot.Value.Targets is { } table) foreach (var target in table.Offsets) RecordTarget(target, value);
				else RecordTarget(slot.Value.CodeOffset, value);
			} else if (codeAddressEntries.TryGetValue((int)address, out var entry)) RecordTarget(entry, value);
			else if ((address - tableBase) % 8 == 0) targets.Add(null);
			else return null;
		}
		// Targets are sorted, so the result does not depend on the order the index values were
		// visited.
		return targets.Count == 0 ? null : new CodeTargets([.. targets.Order()]);
	}
	/// <summary>
	/// Emits the words for one ARM64 command; label operands get a fixup before their placeholder
	/// word.
	/// </summary>
	private void AssembleArm64(string command, string rest) {
		switch (command) {
		case "прыжок" or "вызов":
			if (!IsLabel(rest)) Reject("Ожидается метка ARM64");
			Fix(FixupKind.ArmBranch, rest);
			Word(command == "вызов" ? 0x9400_0000 : 0x1400_0000);
			break;
		case "вызов_по" or "косвенно":
			var target = ArmRegister(rest);
			if (target.Bits != 64 || target.Id == 31) Reject("Для адреса перехода требуется x0…x30");
			// BLR or BR, with the target register in bits 5–9.
			Word((command == "вызов_по" ? 0xd63f_0000u : 0xd61f_0000u) | (uint)(target.Id << 5));
			break;
		case "выход":
			var source = ArmRegister(rest);
			// The value is first moved into register 0 of the same width, then RET returns through
			// x30.
			ArmCopy(new(0, source.Bits), source);
			Word(0xd65f_03c0);
			break;
		case "пусто" or "возврат" or "ловушка":
			if (rest.Length != 0) Reject("У команды ARM64 нет операндов");
			// RET, NOP or BRK #0.
			Word(command == "возврат" ? 0xd65f_03c0 : command == "пусто" ? 0xd503_201f : 0xd420_0000);
			break;
		case "начать_кадр" or "закончить_кадр":
			if (rest.Length != 0) Reject("Команда кадра ARM64 не принимает операндов");
			if (command == "начать_кадр") {
				// stp x29, x30, [sp, #-16]! followed by mov x29, sp; the closing form is the
				// matching post-indexed ldp.
				Word(0xa9bf_7bfd);
				Word(0x9100_03fd);
			} else Word(0xa8c1_7bfd);
			break;
		case "в_стек" or "из_стека":
			var stackValue = ArmRegister(rest);
			if (stackValue.Bits != 64 || stackValue.Id == 31) Reject("Для сохранения требуется x0…x30");
			if (command == "в_стек") {
				// Pushing drops sp by 16 before storing at [sp]; popping loads first and then
				// restores sp, so each pop undoes one push.
				Word(0xd100_43ff);
				Word(0xf900_03e0u | unchecked((uint)stackValue.Id));
			} else {
				Word(0xf940_03e0u | unchecked((uint)stackValue.Id));
				Word(0x9100_43ff);
			}
			break;
		case "если" or "если_знак":
			var match = Comparison().Match(rest);
			if (!match.Success || !IsLabel(match.Groups[4].Value)) Reject("Ожидается «если регистр сравнение операнд метка»");
			ArmCondition(ArmRegister(match.Groups[1].Value), match.Groups[2].Value,
				match.Groups[3].Value, match.Groups[4].Value, command == "если_знак");
			break;
		case "пока":
			// A loop tests its register at the top and leaves when it is zero, so the body runs
			// while the register is nonzero.
			var loop = new Loop($"@start{++serial}", $"@end{serial}", 0);
			Define(loop.Start); ArmCondition(ArmRegister(rest), "==", "0", loop.End, false);
			loops.Push(loop); break;
		case "конец":
			if (rest.Length != 0) Reject("У команды «конец» нет операндов");
			if (!loops.TryPop(out var started)) Reject("Ожидается «конец» открытого цикла");
			// The closing branch jumps back to the test, and the end label is defined after it so
			// the exit lands past the loop.
			Fix(FixupKind.ArmBranch, started.Start); Word(0x1400_0000);
			Define(started.End); break;
		default:
			Reject($"Команда «{command}» пока недоступна для ARM64");
			break;
		}
	}

	/// <summary>
	/// Handles assignment and compound operators on an ARM64 register from a label address, a
	/// memory operand, another register or a constant.
	/// </summary>
	private void ArmSet(string destination, string op, string source) {
		var register = ArmRegister(destination);
		var (nested, expression) = SplitCommand(source);
		if (op == "<-" && source.StartsWith('&')) {
			var label = source[1..].Trim();
			if (register.Bits != 64 || register.Id == 31 || !IsLabel(label)) Reject("Адрес метки ARM64 требует x0…x30");
			// Object output uses an ADRP plus ADD pair with page and page-offset fixups; otherwise
			// a single ADR reaches ±1 MiB.
			Fix(Arm64Object ? FixupKind.ArmPage : FixupKind.ArmAddress, label);
			Word((Arm64Object ? 0x9000_0000u : 0x1000_0000u) | (uint)register.Id);
			if (Arm64Object) {
				Fix(FixupKind.ArmPageOffset, label);
				Word(0x9100_0000u | ((uint)register.Id << 5) | (uint)register.Id);
			}
		} else if (op == "<-" && expression.StartsWith('[')) ArmMemory(expression, nested, register, true);
		else if (TryArmRegister(source, out var other)) {
			SameWidth(register, other);
			if (op == "<-") { ArmCopy(register, other); return; }
			// The shifted-register forms read register 31 as zero, not sp.
			if (register.Id == 31 || other.Id == 31) Reject("Для арифметики со SP используйте непосредственное смещение");
			var opcode = op switch { "+=" => 0x0b00_0000u, "-=" => 0x4b00_0000u,
				"&=" => 0x0a00_0000u, "|=" => 0x2a00_0000u, "^=" => 0x4a00_0000u,
				"*=" => 0x1b00_7c00u, _ => 0u };
			if (opcode == 0) Reject("Такая регистровая операция ARM64 пока недоступна");
			Word(ArmSize(register) | opcode | ((uint)other.Id << 16) | ((uint)register.Id << 5) | (uint)register.Id);
		} else {
			var value = Sized(source, register.Bits);
			if (op == "<-") {
				if (register.Id == 31) Reject("Загрузите константу в обычный регистр перед записью в SP");
				var written = false;
				// Builds the constant from 16-bit halfwords: MOVZ for the first nonzero one and
				// MOVK for later ones, each with its position in bits 21–22. Example:
				// 0x1_0000_0002 gives MOVZ #2 then MOVK #1, lsl #32. A zero value still emits one
				// MOVZ of 0 in the top halfword.
				for (var i = 0; i < register.Bits / 16; i++) {
					var part = (uint)((value >> (i * 16)) & 0xffff);
					if (part != 0 || (!written && i == register.Bits / 16 - 1)) {
						Word(ArmSize(register) | (written ? 0x7280_0000u : 0x5280_0000u)
							| ((uint)i << 21) | (part << 5) | (uint)register.Id);
						written = true;
					}
				}
			} else if (op is "+=" or "-=") Word(ArmSize(register) | (op == "+="
				? 0x1100_0000u : 0x5100_0000u) | ArmImmediate(value) | ((uint)register.Id << 5) | (uint)register.Id);
			else Reject("Для этой операции ARM64 требуется регистр с операндом");
		}
	}

	/// <summary>
	/// Emits a compare (SUBS into the zero register) followed by a conditional branch to the label.
	/// </summary>
	private void ArmCondition(Register left, string compare, string right, string destination, bool signed) {
		if (TryArmRegister(right, out var other)) {
			SameWidth(left, other);
			if (other.Id == 31 || left.Id == 31) Reject("Сравнение двух регистров не принимает SP");
			Word(ArmSize(left) | 0x6b00_001f | ((uint)other.Id << 16) | ((uint)left.Id << 5));
		} else Word(ArmSize(left) | 0x7100_001f | ArmImmediate(Sized(right, left.Bits)) | ((uint)left.Id << 5));
		// AArch64 condition codes: signed comparisons use LT, LE, GT, GE and unsigned ones LO, LS,
		// HI, HS; any unlisted comparison falls to the last arm.
		var equal = compare switch {
			"==" => 0u,
			"!=" => 1u,
			"<" => signed ? 11u : 3u,
			"<=" => signed ? 13u : 9u,
			">" => signed ? 12u : 8u,
			_ => signed ? 10u : 2u
		};
		Fix(FixupKind.ArmCondition, destination);
		Word(0x5400_0000 | equal);
	}

	/// <summary>
	/// Encodes a load or store of 8–64 bits; sub-64-bit accesses need a w register and 64-bit ones
	/// an x register.
	/// </summary>
	private void ArmMemory(string text, string width, Register value, bool read) {
		var match = MemoryOperand().Match(text);
		if (!match.Success) Reject("Ожидается адрес [xN + смещение] или [sp + смещение]");
		var address = ArmRegister(match.Groups[1].Value);
		var bits = width switch { "8" => 8, "16" => 16, "32" => 32, "64" => 64, _ => 0 };
		if (address.Bits != 64 || bits == 0 || value.Bits != Math.Max(32, bits) || value.Id == 31)
			Reject("Укажите 64-битную базу и регистр подходящей ширины для памяти ARM64");
		// The regex's second group is joined with the offset digits before Value parses them.
		var offset = match.Groups[3].Success ? (long)Value(match.Groups[2].Value + match.Groups[3].Value) : 0;
		var stride = bits / 8;
		var opcode = (uint)(BitOperations.Log2((uint)stride) << 30);
		var registers = (uint)(address.Id << 5 | value.Id);
		// Scaled unsigned-offset form first, for example a 32-bit access at +8 encodes 2 in bits
		// 10–21; otherwise the unscaled 9-bit signed form, so -4 stores 0x1fc in bits 12–20.
		if (offset >= 0 && offset % stride == 0 && offset / stride < 4096) {
			Word(opcode | 0x3900_0000u | (read ? (uint)ElfImageBase : 0) | (uint)(offset / stride) << 10 | registers);
		} else if (offset is >= -256 and <= 255) {
			Word(opcode | 0x3800_0000u | (read ? (uint)ElfImageBase : 0) | (((uint)offset & 0x1ff) << 12) | registers);
		} else Reject("Смещение памяти вне диапазона ARM64");
	}

	/// <summary>
	/// Encodes an add/sub immediate: 0–4095 directly, or a multiple of 4096 up to 4095 × 4096 with
	/// the shift bit; 0x5000 becomes 5 shifted by 12.
	/// </summary>
	private uint ArmImmediate(ulong value) {
		if (value <= 4095) return (uint)value << 10;
		if ((value & 0xfff) == 0 && value >> 12 <= 4095) return 0x0040_0000 | ((uint)(value >> 12) << 10);
		Reject("Смещение ARM64 требует 12 бит с необязательным сдвигом на 12"); return 0;
	}

	private void ArmCopy(Register destination, Register source) {
		SameWidth(destination, source);
		var to = (uint)destination.Id;
		var from = (uint)source.Id;
		// Moves involving sp use ADD #0, since ORR would read register 31 as the zero register;
		// all others use ORR from the zero register.
		Word(ArmSize(destination) | (to == 31 || from == 31 ? 0x1100_0000 | (from << 5) | to
			: 0x2a00_03e0u | (from << 16) | to));
	}

	private static uint ArmSize(Register register) => register.Bits == 64 ? 0x8000_0000u : 0;
	private void Word(uint word) => Integer(word, 4);
	private Register ArmRegister(string text) {
		if (!TryArmRegister(text, out var register)) Reject($"Неизвестный регистр ARM64 «{text}»");
		return register;
	}
	private static bool TryArmRegister(string text, out Register register) {
		register = default;
		if (text is "sp" or "wsp") { register = new(31, text == "sp" ? 64 : 32); return true; }
		// Accepts only w0–w30 and x0–x30 besides sp and wsp.
		if (text.Length < 2 || text[0] is not ('w' or 'x') || !TryUnsigned(text.AsSpan(1), 10, out var number) || number > 30)
			return false;
		register = new((int)number, text[0] == 'x' ? 64 : 32); return true;
	}

	/// <summary>
	/// ORs a resolved byte distance into the placeholder word at the fixup.
	/// </summary>
	private void PatchArm64(Span<byte> code, Fixup fix, int distance) {
		var at = fix.At.Offset;
		var word = BinaryPrimitives.ReadUInt32LittleEndian(code[at..]);
		uint bits;
		if (fix.Kind == FixupKind.ArmAddress) {
			if (distance is < -1_048_576 or >= 1_048_576) Reject("Адрес вне диапазона ADR");
			// ADR splits the distance into its low two bits at bit 29 and the next 19 bits at bit
			// 5.
			bits = (uint)((distance & 3) << 29 | (distance >> 2 & 0x7ffff) << 5);
		} else {
			var width = fix.Kind == FixupKind.ArmBranch ? 26 : 19;
			if (distance % 4 != 0 || distance / 4 < -(1 << width - 1) || distance / 4 >= 1 << width - 1)
				Reject("Переход ARM64 вне диапазона или не выровнен");
			// B and BL take a 26-bit word offset at bit 0; other kinds, such as conditional
			// branches, take 19 bits at bit 5. Example: -8 gives 0x3fffffe in a B word.
			bits = (uint)(distance / 4 & (1 << width) - 1) << (width == 26 ? 0 : 5);
		}
		Put32(code, at, (int)(word | bits));
	}

	/// <summary>
	/// Emits an x86 jump or conditional jump in short or near form; the ordinal identifies the
	/// branch by its position in emission order, so passes must emit branches in the same order.
	/// </summary>
	private void AutoBranch(byte opcode, string? label) {
		var ordinal = branchOrdinal++;
		if (isFinished || longBranches.Contains(ordinal)) {
			// Near conditional jumps are 0x0f followed by the opcode; a near JMP is 0xe9 alone.
			if (opcode != 0xe9) Emit([0x0f]);
			Emit([opcode]);
			var size = opcode == 0xe9 ? 3 : 4;
			var width = RealMode ? 2 : 4;
			Fix(RealMode ? FixupKind.Jump16 : FixupKind.Jump, label!);
			// The recorded size is how many bytes the short form saves: 3 for JMP and 4 for Jcc
			// with 32-bit offsets, 1 and 2 in real mode.
			wideBranches.Add((ordinal, fixups[^1], size - (RealMode ? 2 : 0)));
			Integer(0, width);
		} else {
			// The short form of a near Jcc opcode is 0x10 lower, and JMP becomes 0xeb.
			Emit([opcode == 0xe9 ? (byte)0xeb : (byte)(opcode - 0x10)]);
			Fix(FixupKind.Jump8, label!);
			shortBranches.Add((ordinal, fixups[^1]));
			Emit([0]);
		}
	}

	/// <summary>
	/// A short branch is out of range when its target is undefined, outside section 0, or not
	/// within -128..127 of the end of its 1-byte field.
	/// </summary>
	private IEnumerable<int> OutOfRangeBranches() {
		foreach (var (ordinal, fix) in shortBranches)
			if (!symbols.TryGetValue(fix.Name, out var target) || target.Section != 0 ||
				target.Offset - fix.At.Offset - 1 is < -128 or > 127) yield return ordinal;
	}

	/// <summary>
	/// Returns whether any out-of-range ordinal was newly added to the long set.
	/// </summary>
	private bool WidenBranches() {
		var changed = false;
		foreach (var ordinal in OutOfRangeBranches()) changed |= longBranches.Add(ordinal);
		return changed;
	}

	private bool HasNarrowBranchOutOfRange() {
		foreach (var fix in fixups) if (fix.Kind is FixupKind.Jump8 or FixupKind.Jump16) {
			if (!symbols.TryGetValue(fix.Name, out var target) || target.Section != 0 || target.Offset >= sections[0].Count) return true;
			var distance = target.Offset - fix.At.Offset;
			// Distances count from the end of the 1- or 2-byte field.
			var outside = fix.Kind == FixupKind.Jump8 ? distance - 1 is < -128 or > 127 : distance - 2 is < -32768 or > 32767;
			if (outside) return true;
		}
		return false;
	}

	/// <summary>
	/// Yields wide branches whose target would fit a short branch. Example: a Jcc field at 200 with
	/// target 75 gives -129, and adding the 4 saved bytes gives -125, so it qualifies.
	/// </summary>
	private IEnumerable<int> BranchesNearRange() {
		foreach (var (ordinal, fix, size) in wideBranches)
			if (symbols.TryGetValue(fix.Name, out var target) && target.Section == 0) {
				var shortDistance = target.Offset - fix.At.Offset - (RealMode ? 2 : 4);
				if (shortDistance < 0 && shortDistance + size >= -128 ||
					shortDistance >= 0 && shortDistance <= 127 + alignment[0]) yield return ordinal;
			}
	}

	/// <summary>
	/// Builds CodeView string-table, file-checksum and line subsections covering section 0 from
	/// non-generated listing lines, grouped by file.
	/// </summary>
	private CodeViewSection CodeViewLines() {
		var lines = listing.Where(line => line.At.Section == 0 && line.Length > 0 && !line.Where.Generated).GroupBy(line => line.Where.Name, StringComparer.Ordinal).ToArray();
		using var names = new MemoryStream();
		using var nameWriter = new BinaryWriter(names);
		using var files = new MemoryStream();
		using var fileWriter = new BinaryWriter(files);
		using var lineData = new MemoryStream();
		using var lineWriter = new BinaryWriter(lineData);
		// Lines header: offset and section fields written as zero, flags 1 for column data, then
		// the code size.
		lineWriter.Write(0); lineWriter.Write((ushort)0);
		lineWriter.Write((ushort)1); lineWriter.Write(sections[0].Count);
		nameWriter.Write((byte)0);
		foreach (var group in lines) {
			var fileRecord = (int)files.Position;
			// File record: offset of the name in the string table, then zero checksum size and
			// kind; offset 0 of that table is the empty string.
			fileWriter.Write((int)names.Position);
			fileWriter.Write(0);
			WriteString(nameWriter, Path.GetFullPath(group.Key));
			var file = group.ToArray();
			lineWriter.Write(fileRecord);
			lineWriter.Write(file.Length);
			// Block size is the 12-byte block header plus 8 bytes per line entry and 4 per column
			// pair.
			lineWriter.Write(12 + file.Length * 12);
			foreach (var span in file) {
				lineWriter.Write(span.At.Offset);
				// The high bit sets the statement flag on each line number.
				lineWriter.Write(unchecked((uint)(0x8000_0000 | span.Where.Line)));
			}
			foreach (var span in file) {
				var column = Math.Min(span.Where.Column, ushort.MaxValue);
				lineWriter.Write((ushort)column); lineWriter.Write((ushort)column);
			}
		}
		using var result = new MemoryStream();
		using var writer = new BinaryWriter(result);
		void WriteSubsection(int kind, byte[] data) {
			writer.Write(kind); writer.Write(data.Length); writer.Write(data);
			for (var pad = data.Length; pad % 4 != 0; pad++) writer.Write((byte)0);
		}
		// Signature 4 opens a C13 debug section.
		writer.Write(4);
		WriteSubsection(0xf3, names.ToArray());
		WriteSubsection(0xf4, files.ToArray());
		// Points past the kind and length words at the start of the lines payload, where the zero
		// offset and section fields sit.
		var linesOffset = (int)result.Position + 8;
		WriteSubsection(0xf2, lineData.ToArray());
		return new(result.ToArray(), linesOffset);
	}
}
