/*
 * Updates the tracked machine state for one decoded x86-64 instruction, as part of an abstract
 * interpreter that checks ABI rules. The state holds registers as Cells carrying known bits, stack
 * offsets, code offsets, call targets and tags, plus stack slots keyed by offset and the last
 * Change for each register. Transfer handles push, pop, leave, numeric writes, lea and plain moves
 * exactly, returning early for each. Anything else falls through to generic clobbering of every
 * written memory operand and register. Separate helpers memoise callee analysis with depth and
 * size limits and resolve indirect call targets.
 */
using System.Diagnostics.CodeAnalysis;
using Iced.Intel;

namespace Garlavik;

internal sealed partial class Assembler
{
    /// <summary>
    /// The branches are ordered from most to least precise, and each precise case returns. Only
    /// instructions none of them models reach the generic clobbering at the end, where the written
    /// operands become unknown.
    /// </summary>
    private void Transfer(State state, Decoded step, InstructionInfo info, int[] widths)
    {
        var instruction = step.Instruction;
        // Every write records this Change, so later diagnostics can name the source location and
        // the instruction that last touched a register.
        var change = new Change(step.Source.Where, "инструкция " + instruction.Mnemonic.ToString().ToLowerInvariant());
        var initialStack = state.Stack;
        // The comparison is tracked before any write, so it sees the operand values from before
        // this instruction; Write then detaches comparison operands it overwrites.
        TrackComparison(state, step, widths);

        if (instruction.Mnemonic is Mnemonic.Pop or Mnemonic.Push)
        {
            // Negative for push and positive for pop, e.g. -8 for push rax and +8 for pop rax.
            int delta = instruction.StackPointerIncrement;

            // If the stack position is unknown, overflows, has an unusual width, or the operand is
            // in memory, slots can no longer be tied to RSP. RSP becomes unknown and every slot is
            // dropped.
            if (initialStack is not { } oldStack || OffsetBy(oldStack, delta) is not { } newStack ||
                Math.Abs(delta) is not (2 or 8) || instruction.OpCount != 0 && instruction.Op0Kind == OpKind.Memory)
            {
                Write(state, Iced.Intel.Register.RSP, new Cell(0, Unknown: true), change);
                state.Slots.Clear();
                return;
            }

            // Push: the value comes from a register, or from an immediate or memory operand via
            // NumberOperand. Operand-less forms push an empty default Cell.
            if (delta < 0)
            {
                Cell value;
                int width = -delta;
                if (instruction.OpCount == 0 || instruction.Op0Kind != OpKind.Register)
                    value = instruction.OpCount == 0
                        ? default
                        : new Cell(0, Number: NumberOperand(state, in instruction, 0, width, widths));
                else
                    value = ReadRegisterCell(state, instruction.Op0Register, widths);
                // RSP is lowered before the store because Store checks the offset against the
                // current stack minus the red zone. Storing first, with a zero red zone, would
                // reject the new top slot.
                Adjust(state, newStack, change);
                Store(state, newStack, width, value, true);
                return;
            }

            // Pop into a register reads the slot at the old top. A missing or too-narrow slot
            // reads as unknown. Pop rsp takes RSP from the loaded stack address, not from old top
            // plus delta.
            if (instruction.OpCount != 0 && instruction.Op0Kind == OpKind.Register)
            {
                var register = instruction.Op0Register;
                var loaded = Load(state, oldStack, delta, widths);
                if (Canonical(register) == Iced.Intel.Register.RSP)
                {
                    Adjust(state, loaded.Address, change);
                    return;
                }
                Write(state, register, loaded, change);
            }
            Adjust(state, newStack, change);
            return;
        }

        // Leave acts as mov rsp, rbp then pop rbp. RBP is reloaded from the slot at its own stack
        // offset and RSP ends 8 above it, or becomes unknown if RBP held no stack address.
        if (instruction.Mnemonic is Mnemonic.Leave)
        {
            var framePointer = state.Get(Iced.Intel.Register.RBP);
            var frame = framePointer.Address;
            var loaded = frame is { } f ? Load(state, f, 8, widths) : new Cell(0, Unknown: true);
            Write(state, Iced.Intel.Register.RBP, loaded, change);
            Adjust(state, OffsetBy(frame, 8), change);
            return;
        }

        // Numeric evaluation is skipped for operands that still need the linker, unless they are
        // RIP-relative. For an RSP destination the result's stack address becomes the new RSP.
        if ((step.Fixup is null || !NeedsLinker(step.Fixup) || instruction.IsIPRelativeMemoryOperand) &&
            NumericWrite(state, step, widths, out var result))
        {
            var destination = instruction.Op0Register;
            var numericChange = change with
            {
                Reason = destination.ToString().ToLowerInvariant() + " изменён инструкцией " +
                    instruction.Mnemonic.ToString().ToLowerInvariant()
            };
            if (destination == Iced.Intel.Register.RSP)
            {
                if (instruction.OpCount == 2 && instruction.Op1Kind == OpKind.Register &&
                    ReadRegisterCell(state, instruction.Op1Register, widths).Number.TryGet(8, out ulong amount))
                    numericChange = numericChange with { Reason = $"{numericChange.Reason} ({instruction.Op1Register} = {(long)amount})" };
                Adjust(state, result.Address, numericChange);
                return;
            }
            Write(state, destination, result, numericChange);
            return;
        }

        if (instruction.Mnemonic == Mnemonic.Lea && instruction.Op0Kind == OpKind.Register)
        {
            // Stack addresses are only formed for 64-bit destinations. The Cell also keeps the
            // numeric effective address and any code offset, so later indirect calls through this
            // register can be resolved.
            long? address = instruction.Op0Register.GetSize() != 8
                ? null
                : AddressOf(state, instruction.MemoryBase, instruction.MemoryIndex,
                    instruction.MemoryDisplacement64, instruction.MemoryIndexScale);
            if (instruction.Op0Register == Iced.Intel.Register.RSP)
            {
                Adjust(state, address, change);
                return;
            }
            Write(state, instruction.Op0Register,
                new Cell(0, address, false, EffectiveAddressNumber(state, in instruction), EffectiveCodeOffset(state, step)),
                change);
            return;
        }

        // Unmasked plain moves copy bits unchanged, so the source Cell is carried over exactly,
        // narrowed to the destination size.
        if (instruction.OpCount == 2 && !instruction.HasOpMask && IsCopy(instruction.Mnemonic))
        {
            var address = MemoryAddress(state, in instruction);
            int size = instruction.MemorySize.GetSize();
            if (instruction.Op0Kind == OpKind.Register && instruction.Op1Kind is OpKind.Register or OpKind.Memory)
            {
                var destination = instruction.Op0Register;
                var value = instruction.Op1Kind == OpKind.Register
                    ? ReadRegisterCell(state, instruction.Op1Register, widths)
                    : ReadMemoryCell(state, step, size, widths, null);
                value = Narrow(value, destination.GetSize(), widths);
                if (destination == Iced.Intel.Register.RSP)
                {
                    Adjust(state, value.Address, change);
                    return;
                }
                Write(state, destination, value, change);
                return;
            }
            // A store to an unknown or segmented address skips this branch and reaches the generic
            // clobbering below.
            if (instruction.Op0Kind == OpKind.Memory && address is { } target && size > 0)
            {
                var value = instruction.Op1Kind != OpKind.Register
                    ? new Cell(0, Number: NumberOperand(state, in instruction, 1, size, widths))
                    : Narrow(ReadRegisterCell(state, instruction.Op1Register, widths), size, widths);
                Store(state, target, size, value, false);
                return;
            }
        }

        // Changing the FPU control word or MXCSR cannot be modelled here. Unknown throws, so the
        // analysis ends as undetermined instead of continuing.
        if (instruction.Mnemonic is Mnemonic.Fldcw or Mnemonic.Fninit or Mnemonic.Frstor or
            Mnemonic.Fxrstor or Mnemonic.Fxrstor64 or Mnemonic.Ldmxcsr or Mnemonic.Vldmxcsr or
            Mnemonic.Xrstor or Mnemonic.Xrstor64)
        {
            Unknown("изменение управляющих регистров FPU/MXCSR требует отдельной модели ABI", step.Source.Where);
        }

        // A write to a known stack offset replaces the overlapping slots with an empty Cell. A
        // write through an index, FS/GS or a non-RIP base may alias the stack, so every slot keeps
        // its width but its value becomes unknown. Absolute and RIP-relative writes leave slots
        // alone.
        foreach (var memory in info.GetUsedMemory())
        {
            if (!Writes(memory.Access)) continue;
            bool segmented = memory.Segment is Iced.Intel.Register.FS or Iced.Intel.Register.GS;
            long? address = segmented
                ? null
                : AddressOf(state, memory.Base, memory.Index, memory.Displacement, memory.Scale);
            int size = memory.MemorySize.GetSize();
            if (address is { } offset && size > 0)
            {
                Store(state, offset, size, default, false);
                continue;
            }
            if (memory.Index != Iced.Intel.Register.None || segmented ||
                memory.Base is not (Iced.Intel.Register.None or Iced.Intel.Register.EIP or Iced.Intel.Register.RIP))
            {
                foreach (var slot in state.Slots.Keys.ToArray())
                    state.Slots[slot] = state.Slots[slot] with { Value = new Cell(0, Unknown: true) };
            }
        }

        foreach (var register in info.GetUsedRegisters())
        {
            if (!Writes(register.Access)) continue;
            // vzeroupper only clears bits above 128, so registers that canonicalise to XMM keep
            // their tracked values.
            if (instruction.Mnemonic == Mnemonic.Vzeroupper && Canonical(register.Register).IsXMM())
                continue;
            // Only conditional writes and RSP get the Unknown flag. Other writes store a Cell with
            // no known bits.
            bool full = register.Access is OpAccess.CondWrite or OpAccess.ReadCondWrite ||
                Canonical(register.Register) == Iced.Intel.Register.RSP;
            var target = instruction.OpCount != 0 && instruction.Op0Kind == OpKind.Register &&
                Canonical(instruction.Op0Register) == Canonical(register.Register)
                    ? instruction.Op0Register : register.Register;
            // When operand 0 names the same register, its exact width is used, and 1- or 2-byte
            // targets are written as that sub-register. This lets ResultNumber keep the untouched
            // upper bits.
            var logicalRegister = target.GetSize() < register.Register.GetSize() && target.GetSize() is 1 or 2 ? target : register.Register;
            var registerChange = new Change(step.Source.Where,
                target.ToString().ToLowerInvariant() + " изменён инструкцией " + instruction.Mnemonic.ToString().ToLowerInvariant());
            Write(state, logicalRegister, new Cell(0, Unknown: full), registerChange,
                register.Access is OpAccess.CondWrite or OpAccess.ReadCondWrite);
        }
    }

    /// <summary>
    /// Excludes masked AVX-512 forms only at the caller, through HasOpMask.
    /// </summary>
    private static bool IsCopy(Mnemonic instruction) => instruction is
        Mnemonic.Mov or Mnemonic.Movapd or Mnemonic.Movaps or Mnemonic.Movdqa or Mnemonic.Movdqu or
        Mnemonic.Movupd or Mnemonic.Movups or
        Mnemonic.Vmovapd or Mnemonic.Vmovaps or Mnemonic.Vmovdqa or Mnemonic.Vmovdqa32 or Mnemonic.Vmovdqa64 or
        Mnemonic.Vmovdqu or Mnemonic.Vmovdqu16 or Mnemonic.Vmovdqu32 or Mnemonic.Vmovdqu64 or Mnemonic.Vmovdqu8 or
        Mnemonic.Vmovupd or Mnemonic.Vmovups;

    /// <summary>
    /// Only 64-bit bases carrying a stack offset yield an address; any other base gives null.
    /// </summary>
    private static long? AddressOf(State state, Iced.Intel.Register @base, Iced.Intel.Register index, ulong displacement, int scale)
    {
        if (@base.GetSize() != 8) return null;
        return IndexedOffset(state, state.Get(@base).Address, index, displacement, scale);
    }

    /// <summary>
    /// The index must be a 64-bit register with all bits known. The displacement cast turns
    /// 0xFFFFFFFFFFFFFFF8 into -8. E.g. base -32, index 3, scale 8, disp 4 gives -32 + 24 + 4 = -4.
    /// </summary>
    private static long? IndexedOffset(State state, long? basis, Iced.Intel.Register index, ulong displacement, int scale)
    {
        if (basis is null) return null;
        ulong indexValue = 0;
        if (index != Iced.Intel.Register.None &&
            (index.GetSize() != 8 || !state.Get(index).Number.TryGet(8, out indexValue)))
            return null;
        return OffsetBy(basis, (Int128)(long)indexValue * scale + (long)displacement);
    }

    /// <summary>
    /// FS/GS-relative operands never address the tracked stack.
    /// </summary>
    private static long? MemoryAddress(State state, in Instruction instruction)
    {
        if (instruction.MemorySegment is not (Iced.Intel.Register.FS or Iced.Intel.Register.GS))
            return AddressOf(state, instruction.MemoryBase, instruction.MemoryIndex,
                instruction.MemoryDisplacement64, instruction.MemoryIndexScale);
        return null;
    }

    /// <summary>
    /// The loop clears the lowest set bit each round, so it runs once per tag and drops tags whose
    /// recorded width exceeds the new width. Stack addresses survive only at 8 bytes, as do code
    /// offsets and call targets.
    /// </summary>
    private static Cell Narrow(Cell value, int width, int[] widths)
    {
        ulong tags = value.Tags;
        for (ulong remaining = tags; remaining != 0; remaining &= remaining - 1)
        {
            int i = BitIndex(remaining);
            if (widths[i] > width) tags &= ~(1UL << i);
        }

        return value with
        {
            Tags = tags,
            Address = width < 8 ? null : value.Address,
            Number = value.Number.Slice(width, 0),
            CodeOffset = width == 8 ? value.CodeOffset : null,
            Targets = width == 8 ? value.Targets : null
        };
    }

    /// <summary>
    /// Only a slot starting exactly at the offset, at least as wide as the read, gives a value.
    /// E.g. an 8-byte slot at -16 serves a 4-byte read at -16, but a read at -12 is unknown.
    /// </summary>
    private static Cell Load(State state, long offset, int width, int[] widths)
    {
        if (!state.Slots.TryGetValue(offset, out var cell) || cell.Width < width)
            return new Cell(0, Unknown: true);
        return Narrow(cell.Value, width, widths);
    }

    /// <summary>
    /// Rejects writes touching bytes 0..7, the return address, and writes below stack minus red
    /// zone. E.g. with the stack at -40 and a red zone of 0, a store at -48 is rejected. Overlapped
    /// slots are erased before the new slot is recorded.
    /// </summary>
    private void Store(State state, long offset, int width, Cell value, bool pushed)
    {
        if (Overlaps(offset, width, 0, 8)) Reject("Нарушение ABI: запись поверх адреса возврата");
        if (state.Stack is { } stack && offset < stack - state.RedZone)
            Reject("Нарушение ABI: запись ниже доступной области стека");

        Erase(state, offset, width);
        state.Slots[offset] = new StackCell(width, value, pushed);
    }

    /// <summary>
    /// Half-open ranges, widened to Int128 so offsets near long.MaxValue cannot overflow. E.g.
    /// [-8,0) and [0,8) do not overlap.
    /// </summary>
    private static bool Overlaps(long a, int sizeA, long b, int sizeB) =>
        (Int128)a < (Int128)b + sizeB && (Int128)b < (Int128)a + sizeA;

    /// <summary>
    /// Iterates a snapshot, so slots can be removed while looping.
    /// </summary>
    private static void Erase(State state, long offset, int size)
    {
        foreach (var (slotOffset, slot) in state.Slots.ToArray())
            if (Overlaps(slotOffset, slot.Width, offset, size))
                state.Slots.Remove(slotOffset);
    }

    /// <summary>
    /// A known new RSP discards slots below RSP minus the red zone, since they no longer hold live
    /// data. An unknown RSP keeps all slots and marks RSP unknown.
    /// </summary>
    private static void Adjust(State state, long? value, Change change)
    {
        if (value is { } rsp)
            foreach (var offset in state.Slots.Keys.ToArray())
                if (offset < rsp - state.RedZone) state.Slots.Remove(offset);
        Write(state, Iced.Intel.Register.RSP, new Cell(0, value, value is null), change);
    }

    /// <summary>
    /// A comparison operand naming this register is cleared so it no longer refers to a changed
    /// value. Every tag the old value had and the new one lacks is logged in Losses under its
    /// single-bit key with this change.
    /// </summary>
    private static void Write(State state, Iced.Intel.Register operand, Cell value, Change change, bool conditional = false)
    {
        var register = Canonical(operand);
        if (state.Compare is { } comparison)
        {
            state.Compare = comparison with
            {
                LeftRegister = Canonical(comparison.LeftRegister) == register ? Iced.Intel.Register.None : comparison.LeftRegister,
                RightRegister = Canonical(comparison.RightRegister) == register ? Iced.Intel.Register.None : comparison.RightRegister
            };
        }
        var previous = state.Get(register);

        for (ulong tags = previous.Tags & ~value.Tags; tags != 0; tags &= tags - 1)
            state.Losses[1UL << BitIndex(tags)] = change;
        // Narrow general-purpose writes lose the stack address. Code offsets and call targets
        // survive only unconditional 64-bit writes.
        state.Registers[register] = value with
        {
            Number = ResultNumber(previous.Number, value.Number, operand, conditional),
            Address = operand.IsGPR() && operand.GetSize() < 8 ? null : value.Address,
            CodeOffset = operand.IsGPR64() && !conditional ? value.CodeOffset : null,
            Targets = operand.IsGPR64() && !conditional ? value.Targets : null
        };
        state.Changes[register] = change;
    }

    /// <summary>
    /// Returns an empty string when no change is recorded, so messages can append it
    /// unconditionally.
    /// </summary>
    private static string Cause(Change? change) =>
        change is null ? "" : $". Последнее изменение на этом пути: {change.Where.Name}:{change.Where.Line}, {change.Reason}";

    private static string AbiName(CallingConvention abi) => abi == CallingConvention.Windows ? "Windows x64" : "System V AMD64";
    /// <summary>
    /// Marked DoesNotReturn so flow analysis knows callers do not continue after it.
    /// </summary>
    [DoesNotReturn]
    private static void Unknown(string detail, Location location) =>
        throw new CompilationException("Недостаточно данных для проверки ABI: " + detail, location.Name, location.Line, 0)
        { AbiUndetermined = true };

    /// <summary>
    /// Results are memoised per callee and argument set. A placeholder of unknown returns is stored
    /// before analysis, so a recursive call to the same key gets it instead of recursing. Depth
    /// stops at 32 nested calls and the cache at 256 entries.
    /// </summary>
    private CallValue[] AnalyzeCall(CallAnalysis calls, Function target, CallingConvention abi, CallArguments arguments)
    {
        var key = (target, arguments);
        if (calls.Returns.TryGetValue(key, out var known)) return known;
        if (calls.Depth >= 32 || calls.Returns.Count >= 256) return UnknownReturns;

        calls.Returns.Add(key, UnknownReturns);
        calls.Depth++;
        var caller = @where;
        try
        {
            var result = AnalyzeFunction(target, abi, calls, arguments);
            calls.Returns[key] = result;
            return result;
        }
        catch (CompilationException ex) when (!ex.ResolvedIndirectCallViolation)
        {
            return UnknownReturns;
        }
        finally
        {
            // Restored in finally because analysing the callee moves the current location.
            @where = caller;
            calls.Depth--;
        }
    }

    /// <summary>
    /// A null entry stands for an unresolved target; imports always give one null.
    /// </summary>
    private Function[] IndirectCallTargets(State state, Decoded step, int[] widths,
        Dictionary<long, Number> indices)
    {
        var instruction = step.Instruction;
        if (step.Fixup?.Kind == FixupKind.Import)
            return new Function[1];
        Cell loaded = instruction.Op0Kind != OpKind.Register
            ? ReadMemoryCell(state, step, 8, widths, indices)
            : step.Fixup is not null ? default : state.Get(instruction.Op0Register);
        var targets = loaded.Targets;
        if (targets is not null)
            return targets.Offsets.Select(offset => offset is not { } exact ? null : FunctionAtCodeOffset(exact)).Distinct().ToArray()!;
        if (loaded.CodeOffset is { } code)
            return [FunctionAtCodeOffset(code)];
        // E.g. Origin 0x400000 and a known value 0x400010 map to code offset 0x10 if section 0 is
        // longer than that.
        if (buildOptions.Target == "x64" && buildOptions.Origin != 0 && loaded.Number.TryGet(8, out ulong absolute) &&
            absolute >= buildOptions.Origin && absolute - buildOptions.Origin < (ulong)sections[0].Count)
            return [FunctionAtCodeOffset((long)(absolute - buildOptions.Origin))];
        return new Function[1];
    }

    /// <summary>
    /// A RIP-relative target is accepted only if it lies inside section 0. Any fixup on it must
    /// resolve to a symbol in section 0 at exactly that offset. Otherwise a 64-bit base's code
    /// offset is indexed like a stack address.
    /// </summary>
    private long? EffectiveCodeOffset(State state, Decoded step)
    {
        var instruction = step.Instruction;
        if (instruction.MemoryBase == Iced.Intel.Register.RIP)
        {
            ulong absolute = instruction.IPRelativeMemoryAddress;
            if (step.Fixup is { } fixup && (NeedsLinker(fixup) ||
                !symbols.TryGetValue(fixup.Name, out Address address) || address.Section != 0 ||
                address.Offset != (long)absolute))
                return null;
            return absolute >= (ulong)sections[0].Count ? null : (long)absolute;
        }
        return instruction.MemoryBase.IsGPR64() && step.Fixup is null
            ? IndexedOffset(state, state.Get(instruction.MemoryBase).CodeOffset, instruction.MemoryIndex,
                instruction.MemoryDisplacement64, instruction.MemoryIndexScale)
            : null;
    }

    /// <summary>
    /// The 8-byte case is separate because shifting 1UL by 64 would wrap; e.g. 2 bytes give 0xFFFF.
    /// </summary>
    private static ulong WidthMask(int bytes) => bytes >= 8 ? ulong.MaxValue : (1UL << bytes * 8) - 1;
    /// <summary>
    /// AH, BH, CH and DH sit in bits 8..15 of their register.
    /// </summary>
    private static int RegisterShift(Iced.Intel.Register register) => register is Iced.Intel.Register.AH or Iced.Intel.Register.BH or Iced.Intel.Register.CH or Iced.Intel.Register.DH ? 8 : 0;

    private static Cell ReadRegisterCell(State state, Iced.Intel.Register register, int[] widths)
    {
        var value = state.Get(register);
        var shift = RegisterShift(register);
        // High-byte reads yield only that byte's number, with no tags or addresses.
        return shift == 0 ? Narrow(value, register.GetSize(), widths) :
            new Cell(0, Number: value.Number.Slice(1, shift));
    }

    /// <summary>
    /// Merges a write into the previous known bits of a general-purpose register; other registers
    /// end with nothing known. 32-bit writes widen the field to all 64 bits and mark the upper half
    /// as known zero. E.g. eax = 5 leaves RAX known as 5, while al = 0xFF over a known
    /// 0x1122334455667788 gives 0x11223344556677FF.
    /// </summary>
    private static Number ResultNumber(Number previous, Number input, Iced.Intel.Register register, bool conditional)
    {
        if (!register.IsGPR()) return default;
        int width = register.GetSize(), shift = RegisterShift(register);
        ulong fieldMask = WidthMask(width) << shift;
        var sliced = input.Slice(width, 0);
        ulong writtenValue = sliced.Value << shift, writtenMask = sliced.Mask << shift;
        if (width == 4) { fieldMask = ulong.MaxValue; writtenMask |= 0xFFFFFFFF00000000UL; }
        // Under a conditional write a bit stays known only if it was known before and the new
        // value agrees.
        if (conditional) writtenMask &= previous.Mask & ~(previous.Value ^ writtenValue);
        ulong value = (previous.Value & ~fieldMask | writtenValue) & (writtenMask | previous.Mask & ~fieldMask);
        ulong mask = writtenMask | previous.Mask & ~fieldMask;
        // The value range is carried only by unconditional 32- and 64-bit writes.
        return new(value, mask, !conditional && width is 4 or 8 ? sliced.Range : null);
    }

    private static bool IsImmediate(OpKind kind) => kind is OpKind.Immediate8 or OpKind.Immediate16 or OpKind.Immediate32 or
        OpKind.Immediate64 or OpKind.Immediate8to16 or OpKind.Immediate8to32 or OpKind.Immediate8to64 or OpKind.Immediate32to64;

    /// <summary>
    /// An unknown memory address or another operand kind gives a Number with nothing known.
    /// </summary>
    private static Number NumberOperand(State state, in Instruction ins, int index, int width, int[] widths)
    {
        var kind = ins.GetOpKind(index);
        if (IsImmediate(kind)) return Number.Known(ins.GetImmediate(index), width);
        if (kind == OpKind.Register) return ReadRegisterCell(state, ins.GetOpRegister(index), widths).Number;
        if (kind == OpKind.Memory && MemoryAddress(state, in ins) is { } address)
            return Load(state, address, width, widths).Number;
        return default;
    }

    /// <summary>
    /// Sign-extends the low bytes, e.g. 0xFF with 1 byte shifts by 56 and yields -1.
    /// </summary>
    private static long Signed(ulong value, int bytes)
    {
        int shift = 64 - bytes * 8;
        return (long)(value << shift) >> shift;
    }

    /// <summary>
    /// Results within 256 of the long limits become null, so later small offsets cannot overflow.
    /// </summary>
    private static long? OffsetBy(long? address, Int128 delta)
    {
        if (address is not { } value) return null;
        var result = (Int128)value + delta;
        return result >= long.MinValue + 256 && result <= long.MaxValue - 256 ? (long)result : null;
    }
}
