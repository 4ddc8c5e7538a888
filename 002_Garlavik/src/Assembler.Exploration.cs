/*
 * Explores one instruction during abstract function analysis and writes COFF symbols, section
 * headers and relocations, 24-byte relocation records and Mach-O section entries.
 * ExploreInstruction applies lifetime events at an offset and checks the offset. It then models
 * the instruction's control flow and puts successor items into analysis.work as tuples of offset,
 * event floor, state and a backward-jump flag. The COFF helpers share CoffBuildState: symbolTable
 * grows in 18-byte records, longer names go to stringTable, and named maps each name to its symbol
 * index. State holds per-register Cells and stack slots.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using Iced.Intel;

namespace Garlavik;

/// <summary>Ассемблер x86-64: разбор числовых выражений, секции, исправления и запись объектных файлов;
/// декодирование инструкций выполняет Iced.Intel.</summary>
internal sealed partial class Assembler
{
    /// <summary>Исполняет одну инструкцию для состояния: применяет события жизни значений
    /// с индексом от eventFloor и выше, передаёт управление и ставит преемников в очередь.</summary>
    private void ExploreInstruction(int offset, int eventFloor, State state, ref FunctionAnalysis analysis)
    {
        // Only events whose index is at or above eventFloor are applied. A branch to a label
        // passes that label's event index, so events listed earlier at the same offset are
        // skipped; fall-through and call resumption pass 0 and apply every event.
        foreach (var (lifetime, _) in analysis.events[offset].Where(item => item.Item2 >= eventFloor))
        {
            var register = Physical(lifetime.Value.Register);
            if (lifetime.Kind == Lifetime.Bind) Bind(state, lifetime.Value);
            else
            {
                // A non-bind event removes the value's tag from the Active mask and from the tags
                // of the physical register that held it.
                state.Active &= ~lifetime.Value.Tag;
                state.Registers[register] = state.Get(register) with { Tags = state.Get(register).Tags & ~lifetime.Value.Tag };
            }
        }

        // Reaching item.End means execution would fall off the end of the function.
        if (offset == analysis.item.End) Unknown("управление доходит до конца функции без возврата", analysis.item.Closing);
        if (analysis.data.TryGetValue(offset, out var datum)) Unknown("управление попадает в данные секции кода", datum.Where);
        if (!analysis.machine.TryGetValue(offset, out var decoded)) Unknown("переход ведёт за пределы инструкции текущей функции", analysis.item.Opening);

        where = decoded.Source.Where;
        var instruction = decoded.Instruction;
        if (instruction.IsInvalid) Unknown("неполную или некорректную машинную инструкцию x86-64 нельзя декодировать", where);
        var info = analysis.factory.GetInfo(instruction);
        ReadNames(state, analysis.item, decoded, info);
        switch (instruction.FlowControl)
        {
            case FlowControl.Call or FlowControl.IndirectCall:
                // TransferCall may yield several resumed states, and each continues at the
                // instruction after the call with event floor 0; TargetAbi, when set, overrides
                // the function's own calling ABI.
                foreach (var resume in TransferCall(state, decoded, TargetAbi ?? analysis.CallingAbi, analysis.calls, analysis.widths, analysis.arguments is not null))
                    analysis.work.Enqueue((decoded.End, 0, resume, false));
                return;
            case FlowControl.Return:
                // Only the plain near return without an immediate is modelled.
                if (instruction.Code != Code.Retnq) Unknown("форма возврата требует отдельной модели стека", where);
                CheckReturn(state, analysis.preserved);
                // The value left in RAX is collected as one of the function's returned values.
                analysis.returned.Add(CallValue.Read(state.Get(Iced.Intel.Register.RAX)));
                return;
            case FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch:
            {
                var condition = instruction.IsJccShortOrNear ? instruction.ConditionCode : ConditionCode.None;
                // For a conditional jump, CompareBranch may decide from the last recorded
                // comparison: true takes only the branch, false only the fall-through, and null
                // explores both.
                bool? decision = instruction.FlowControl == FlowControl.UnconditionalBranch ? true : CompareBranch(state.Compare, condition);
                // Transfer runs before the copy, so the taken and fall-through states both include
                // the instruction's own effects.
                Transfer(state, decoded, info, analysis.widths);
                if (decision is not false)
                {
                    // The copy keeps the branch-side refinement out of the fall-through state.
                    var branch = state.Copy();
                    // When refinement returns false, the taken path is not enqueued.
                    if (RefineComparison(branch, condition, true))
                    {
                        var destination = BranchTarget(analysis.item, decoded);
                        // A target must start a decoded instruction or a data item; anything else
                        // lands inside an instruction.
                        if (!analysis.machine.ContainsKey(destination) && !analysis.data.ContainsKey(destination))
                            Unknown("переход ведёт внутрь машинной инструкции", where);
                        var labelEvent = decoded.Fixup is null ? 0 : analysis.item.LabelEvents.GetValueOrDefault(decoded.Fixup.Name);
                        // The last flag is set when the target is at or before this offset, e.g. a
                        // loop jump back to its head.
                        analysis.work.Enqueue((destination, labelEvent, branch, destination <= offset));
                    }
                    if (decision == true) return;
                }
                // The fall-through state is refined with the condition assumed false, and it is
                // dropped if that is impossible.
                if (!RefineComparison(state, condition, false)) return;
                break;
            }
            case FlowControl.Exception:
                // hlt and ud2, the trap of the lowering's range checks, end the path with no
                // successor.
                if (instruction.Mnemonic is Mnemonic.Hlt or Mnemonic.Ud2) return;
                Unknown("инструкция может передать управление вне функции", where);
                break;
            case FlowControl.Next:
                // In a function analysed with arguments, an operand that the linker must fill in
                // cannot be evaluated unless it is RIP-relative.
                if (analysis.arguments is not null && decoded.Fixup is { } fix && NeedsLinker(fix) && !instruction.IsIPRelativeMemoryOperand)
                    Unknown("операнд инструкции будет вычислен при компоновке", where);
                Transfer(state, decoded, info, analysis.widths);
                break;
            default:
                Unknown("непрямое или системное изменение потока управления", where);
                break;
        }

        // An assignment statement binds its value only after the statement's last instruction. If
        // the source spans two instructions, only the second one, whose end matches the
        // statement's end, performs the Bind.
        var expression = Assignment().Match(decoded.Source.Statement);
        if (decoded.End == decoded.Source.At.Offset + decoded.Source.Length
            && expression.Success && analysis.item.Values.TryGetValue(expression.Groups[1].Value.Trim(), out var nextValue))
            Bind(state, nextValue);
        // Ordinary successor: the next instruction, with all of its events applied.
        analysis.work.Enqueue((decoded.End, 0, state, false));
    }

    /// <summary>Возвращает индекс символа .text, добавляя его при отсутствии.</summary>
    private int GetOrAddTextSection(ref CoffBuildState coff)
    {
        // Symbol .text is created on first request in section 1 with value 0 and storage class 3,
        // and later calls reuse its index.
        return coff.named.TryGetValue(".text", out int index) ? index : AddCoffSymbol(".text", 1, 0, 0, 3, ref coff);
    }

    /// <summary>Находит символ для исправления или добавляет локальный символ объявленной метки.</summary>
    private int ResolveFixupSymbol(Fixup fix, bool found, Address label, ref CoffBuildState coff)
    {
        // With no exports, a found label named "garlavik" is emitted under the symbol name
        // ".Ldata".
        string name = found && exports.Count == 0 && fix.Name == "garlavik" ? ".Ldata" : fix.Name;
        if (coff.named.TryGetValue(name, out int index)) return index;
        // A name that is neither an existing symbol nor a found label is an error.
        if (!found) throw MissingLabel(fix.Name);
        // COFF section numbers start at 1, so the label's zero-based section gets 1 added.
        return AddCoffSymbol(name, label.Section + 1, label.Offset, 0, 3, ref coff);
    }

    /// <summary>Пишет заголовок и содержимое секции инициализированных данных только для чтения.</summary>
    private void WriteDataSection(int at, ReadOnlySpan<byte> name, int raw, byte[] bytes, ref CoffBuildState coff)
    {
        // COFF section header layout: name at 0, raw size at 16, raw data pointer at 20,
        // characteristics at 36.
        name.CopyTo(coff.result.AsSpan(at));
        Put32(coff.result, at + 16, bytes.Length);
        Put32(coff.result, at + 20, raw);
        Put32(coff.result, at + 36, 0x40300040);
        bytes.CopyTo(coff.result.AsSpan(raw));
    }

    /// <summary>Пишет COFF-релокацию: смещение, индекс символа и тип.</summary>
    private void WriteCoffRelocation(int at, int offset, int symbol, int type, ref CoffBuildState coff)
    {
        // Each COFF relocation is 10 bytes: the address within the section, the symbol index and a
        // 16-bit type.
        Put32(coff.result, at, offset);
        Put32(coff.result, at + 4, symbol);
        Put16(coff.result, at + 8, type);
    }

    private int AddCoffSymbol(string name, int section, int value, int type, byte storageClass, ref CoffBuildState coff)
    {
        // Symbols are 18 bytes each, so the current byte count divided by 18 is the next index.
        int index = coff.symbolTable.Count / 18;
        // A duplicate name is rejected before any bytes are appended.
        if (!coff.named.TryAdd(name, index)) Reject("Повторный символ «" + name + "»");
        int at = coff.symbolTable.Count;
        coff.symbolTable.AddRange(new byte[18]);
        var symbol = CollectionsMarshal.AsSpan(coff.symbolTable).Slice(at);
        byte[] bytes = Encoding.UTF8.GetBytes(name);
        // Names of up to 8 UTF-8 bytes sit inline, zero-padded by the fresh record. Longer names
        // leave the first 4 bytes zero, store the string-table position in the next 4, and are
        // appended with a terminating zero.
        if (bytes.Length <= 8) bytes.CopyTo(symbol);
        else { Put32(symbol, 4, coff.stringTable.Count); coff.stringTable.AddRange(bytes); coff.stringTable.Add(0); }
        // Value goes at 8, section at 12, type at 14 and storage class at 16, while the auxiliary
        // count at 17 stays zero.
        Put32(symbol, 8, value); Put16(symbol, 12, section); Put16(symbol, 14, type); symbol[16] = storageClass;
        return index;
    }

    /// <summary>Пишет заголовок COFF-секции с выравниванием в флагах и её содержимое.</summary>
    private void WriteSectionHeader(int header, ReadOnlySpan<byte> name, int index, int rawOffset, uint flags, ref CoffBuildState coff)
    {
        var data = CollectionsMarshal.AsSpan(sections[index]);
        name.CopyTo(coff.result.AsSpan(header));
        // No-bits sections report their declared ZeroSize, and the raw pointer is written only
        // when there is data.
        Put32(coff.result, header + 16, IsNoBits(index) ? namedSections[index].ZeroSize : data.Length);
        if (!data.IsEmpty) Put32(coff.result, header + 20, rawOffset);
        // The first two sections are aligned to at least 16. The alignment is encoded as (log2 +
        // 1) << 20, so 16 gives 4 + 1 = 5, which is 0x00500000.
        int alignedTo = index < 2 ? Math.Max(16, alignment[index]) : alignment[index];
        flags |= (uint)(BitOperations.Log2((uint)alignedTo) + 1 << 20);
        if (coff.overflow && index == 0) flags |= 0x01000000u;
        Put32(coff.result, header + 36, (int)flags);
        data.CopyTo(coff.result.AsSpan(rawOffset));
    }

    internal static long ToVirtualAddress(int offset) => ElfImageBase + (long)offset;

    /// <summary>
    /// Each record is 24 bytes: the offset, then symbol &lt;&lt; 32 | type, then the addend; symbol
    /// 3 with type 2 gives info 0x0000000300000002.
    /// </summary>
    internal static void AppendRelocation(List<byte> destination, int at, int symbol, int type, long addend)
    {
        int start = destination.Count;
        destination.AddRange(new byte[24]);
        var span = CollectionsMarshal.AsSpan(destination);
        Put64(span, start, at);
        Put64(span, start + 8, ((long)symbol << 32) | (uint)type);
        Put64(span, start + 16, addend);
    }

    /// <summary>Записывает описание секции Mach-O: имена, адрес, размер, смещение, выравнивание и релокации __text.</summary>
    private static void WriteSegmentEntry(int at, ReadOnlySpan<byte> name, ReadOnlySpan<byte> segment, int offset, int length, int align, uint flags, ref ImageLayout layout)
    {
        // section_64 layout: section and segment names take 16 bytes each, followed by address and
        // size as 64-bit values, file offset, log2 alignment, relocation offset and count, and
        // flags. The file offset is textStart plus offset.
        name.CopyTo(layout.image.AsSpan(at));
        segment.CopyTo(layout.image.AsSpan(at + 16));
        Put64(layout.image, at + 32, offset); Put64(layout.image, at + 40, length);
        Put32(layout.image, at + 48, layout.textStart + offset); Put32(layout.image, at + 52, BitOperations.Log2((uint)align));
        // Relocations are attached only to a __text entry at offset 0, and only when there are
        // any.
        if (offset == 0 && name.SequenceEqual("__text"u8) && layout.relocations.Count != 0)
        {
            Put32(layout.image, at + 56, layout.relocationStart); Put32(layout.image, at + 60, layout.relocations.Count);
        }
        Put32(layout.image, at + 64, unchecked((int)flags));
    }

    /// <summary>Истинно, если нет открытого условия или верхнее условие активно.</summary>
    private bool IsConditionActive()
    {
        // With no open conditional block, code is always assembled.
        if (!conditions.TryPeek(out var condition) || condition.Active) return true;
        return false;
    }

    /// <summary>Абстрактное значение регистра или ячейки стека.</summary>
    private record struct Cell(ulong Tags, long? Address = null, bool Unknown = false,
        Number Number = default, long? CodeOffset = null, CodeTargets? Targets = null);

    /// <summary>Ячейка стека: ширина, значение и признак записи через push.</summary>
    private sealed record StackCell(int Width, Cell Value, bool Pushed);

    private sealed record Change(Location Where, string Reason);

    private sealed partial class State
    {
        /// <summary>
        /// Active is a bit mask of value tags that are currently live.
        /// </summary>
        public ulong Active { get; set; }
        public int RedZone { get; init; }
        public FlagTest? Compare { get; set; }

        /// <summary>
        /// Registers are looked up by their canonical form, and a missing entry yields a default
        /// Cell with no tags and no known values.
        /// </summary>
        public Cell Get(Iced.Intel.Register register) => Registers.GetValueOrDefault(Canonical(register));
        /// <summary>
        /// This is null when RSP's address is not known.
        /// </summary>
        public long? Stack => Get(Iced.Intel.Register.RSP).Address;

        /// <summary>
        /// When all is false, only slots holding code offsets or targets are touched and lose just
        /// those fields. When all is true, every slot also loses its Number and Address, while
        /// tags, width and the push flag remain.
        /// </summary>
        public void ForgetStackValues(bool all)
        {
            // The keys are copied first because slots are written back inside the loop.
            foreach (long key in Slots.Keys.ToArray())
            {
                var cell = Slots[key];
                if (!all && cell.Value.CodeOffset is null && cell.Value.Targets is null) continue;
                var value = cell.Value with { CodeOffset = null, Targets = null };
                if (all) value = value with { Number = default, Address = null };
                Slots[key] = cell with { Value = value };
            }
        }
    }
}
