/*
 * Abstract execution of x86-64 instructions inside the assembler, tracking each general register
 * as a Number of known bits and bounds, plus an address and code offset where add or sub moves a
 * pointer. TrackComparison stores the operands of the last cmp or test in state.Compare, and any
 * other flag-writing instruction clears it. CompareBranch uses that record to decide a branch when
 * both operands are known. When a branch is split instead, RefineComparison narrows the compared
 * register on each path and reports paths that cannot happen. Address tables declare 8-byte slots
 * holding code addresses, and ReadMemoryCell turns loads from those slots into code targets.
 */
using System.Numerics;
using Iced.Intel;

namespace Garlavik;

internal sealed partial class Assembler
{
    /// <summary>
    /// Returns false when the instruction is not a handled write to a general register. True means
    /// result describes the new destination, and its Number stays default whenever no value or
    /// range can be derived.
    /// </summary>
    private static bool NumericWrite(State state, Decoded step, int[] widths, out Cell result)
    {
        Instruction instruction = step.Instruction;
        result = default;
        if (instruction.OpCount == 0 || instruction.Op0Kind != OpKind.Register || !instruction.Op0Register.IsGPR()) { return false; }

        Iced.Intel.Register destination = instruction.Op0Register;
        // Width is in bytes, so it is 1, 2, 4 or 8.
        int width = destination.GetSize();
        switch (instruction.Mnemonic)
        {
            case Mnemonic.Mov when instruction.OpCount == 2 && IsImmediate(instruction.Op1Kind):
                result = new Cell(0, null, false, NumberOperand(state, instruction, 1, width, widths), null);
                return true;
            case Mnemonic.Movsx or Mnemonic.Movsxd or Mnemonic.Movzx:
                // The extension source is read at its own width, taken from its register or memory
                // size, not at the destination's width.
                int sourceWidth = instruction.Op1Kind == OpKind.Register
                    ? instruction.Op1Register.GetSize()
                    : instruction.MemorySize.GetSize();
                Number movSource = NumberOperand(state, instruction, 1, sourceWidth, widths);
                // For example, a byte 0x80 gives 0x80 under movzx but is sign-extended from -128
                // under movsx. An unknown source still returns true, with an unknown number.
                if (movSource.TryGet(sourceWidth, out ulong movValue))
                {
                    result = new Cell(0, null, false, Number.Known(
                        instruction.Mnemonic == Mnemonic.Movzx ? movValue : (ulong)Signed(movValue, sourceWidth), width), null);
                }
                return true;
            case Mnemonic.Add or Mnemonic.And or Mnemonic.Dec or Mnemonic.Imul or Mnemonic.Inc or Mnemonic.Neg
                or Mnemonic.Not or Mnemonic.Or or Mnemonic.Sar or Mnemonic.Shl or Mnemonic.Shr or Mnemonic.Sub or Mnemonic.Xor:
                break;
            default:
                return false;
        }

        // One-operand imul writes the RDX:RAX pair rather than only its operand, so it is left
        // unhandled.
        if (instruction.Mnemonic == Mnemonic.Imul && instruction.OpCount == 1) { return false; }

        // xor или sub регистра с самим собой всегда даёт ноль.
        if (instruction.Mnemonic is Mnemonic.Xor or Mnemonic.Sub
            && instruction.OpCount == 2
            && instruction.Op1Kind == OpKind.Register
            && instruction.Op1Register == destination)
        {
            result = new Cell(0, null, false, Number.Known(0, width), null);
            return true;
        }

        // The three-operand imul form multiplies operand 1 by the immediate; every other form
        // reads the destination itself as the left operand.
        Number leftNumber = NumberOperand(state, instruction, instruction.OpCount == 3 ? 1 : 0, width, widths);
        // One-operand inc, dec, neg and not get a constant 1 on the right, which gives inc and dec
        // their step; neg and not ignore it.
        Number rightNumber = instruction.OpCount == 1
            ? Number.Known(1, width)
            : NumberOperand(state, instruction, instruction.OpCount - 1, width, widths);
        // Сложение с константой сдвигает адрес и смещение в коде.
        if ((instruction.Mnemonic is Mnemonic.Add or Mnemonic.Dec or Mnemonic.Inc or Mnemonic.Sub)
            && width == 8
            && rightNumber.TryGet(width, out ulong subtraction))
        {
            // The constant is taken as signed 64-bit, so add rax, -8 moves the address back by 8.
            // The code offset is dropped when the instruction carries a fixup. This block does not
            // return: the Number computed below is added to the same result.
            System.Int128 move = (System.Int128)(long)subtraction;
            if (instruction.Mnemonic is Mnemonic.Dec or Mnemonic.Sub) { move = -move; }
            Cell source = state.Get(destination);
            result = new Cell(0, OffsetBy(source.Address, move),
                false, default, step.Fixup is null ? OffsetBy(source.CodeOffset, move) : null);
        }
        // Для and/or/xor/not известные биты результата вычисляются побитово.
        if (instruction.Mnemonic is Mnemonic.And or Mnemonic.Not or Mnemonic.Or or Mnemonic.Xor)
        {
            // For and, a bit that is a known zero in either operand is a known zero in the result,
            // whatever the other operand holds.
            ulong allKnown = instruction.Mnemonic == Mnemonic.And
                ? leftNumber.Mask & ~leftNumber.Value | rightNumber.Mask & ~rightNumber.Value
                : 0;
            // For or, a one bit in either Value is a known one. This relies on unknown bits being
            // zero in Value, which the masking below keeps for the numbers built here.
            ulong bothKnown = instruction.Mnemonic == Mnemonic.Or
                ? leftNumber.Value | rightNumber.Value
                : 0;
            ulong currentKnown = instruction.Mnemonic == Mnemonic.Not
                ? leftNumber.Mask
                : leftNumber.Mask & rightNumber.Mask | allKnown | bothKnown;
            ulong currentValue = instruction.Mnemonic switch
            {
                Mnemonic.And => leftNumber.Value & rightNumber.Value,
                Mnemonic.Or => leftNumber.Value | rightNumber.Value,
                Mnemonic.Xor => leftNumber.Value ^ rightNumber.Value,
                _ => ~leftNumber.Value
            };
            // Value is cut down to the known bits so that unknown positions stay zero.
            result.Number = new Number(currentValue & currentKnown, currentKnown).Slice(width);
            return true;
        }

        // A shift count held in CL is read at one byte, not at the destination's width.
        int shiftWidth = instruction.Op1Kind == OpKind.Register && instruction.Mnemonic is Mnemonic.Shl or Mnemonic.Shr or Mnemonic.Sar
            ? instruction.Op1Register.GetSize()
            : width;

        if (leftNumber.TryGet(width, out ulong leftValue) && rightNumber.TryGet(shiftWidth, out ulong rightValue))
        {
            // The count is masked to 6 bits for 64-bit operands and to 5 bits otherwise, as the
            // hardware does.
            int shift = (int)((long)rightValue & (width == 8 ? 63 : 31));
            result.Number = Number.Known(instruction.Mnemonic switch
            {
                Mnemonic.Add or Mnemonic.Inc => leftValue + rightValue,
                Mnemonic.Sub or Mnemonic.Dec => leftValue - rightValue,
                Mnemonic.Neg => 0 - leftValue,
                Mnemonic.Imul => leftValue * rightValue,
                Mnemonic.Shl => leftValue << shift,
                Mnemonic.Shr => leftValue >> shift,
                _ => (ulong)(Signed(leftValue, width) >> shift)
            }, width);
        }
        else if (instruction.Mnemonic is Mnemonic.Add or Mnemonic.Dec or Mnemonic.Inc or Mnemonic.Sub
            && rightNumber.TryGet(width, out ulong addressShift))
        {
            // При неизвестном левом операнде сдвигаются границы его значения.
            System.Int128 move = (System.Int128)Signed(addressShift, width);
            if (instruction.Mnemonic is Mnemonic.Dec or Mnemonic.Sub) { move = -move; }
            ulong mask = WidthMask(width);
            // Bits above the width are marked known so that the bounds only span the operand's
            // width.
            Number addressBounds = leftNumber;
            addressBounds.Mask = leftNumber.Mask | ~mask;
            Bounds bounds = addressBounds.Bounds();
            System.Int128 low = bounds.Min + move;
            System.Int128 high = bounds.Max + move;
            // Bounds are kept only if the shift cannot wrap. For example, a 4-byte value in [0x10,
            // 0x20] with sub 0x18 gives low -8, so the result becomes unknown. With add 8 it gives
            // [0x18, 0x28].
            if (low >= 0 && high <= mask)
            {
                result.Number = default(Number).Restrict(new Bounds((ulong)low, (ulong)high)).GetValueOrDefault();
            }
        }
        return true;
    }

    /// <summary>
    /// Computes base + index*scale + displacement only when every register used is a general
    /// register with a fully known value. Otherwise, including a RIP base, it returns default.
    /// </summary>
    private static Number EffectiveAddressNumber(State state, in Instruction instruction)
    {
        ulong baseValue = 0, indexValue = 0;
        Iced.Intel.Register baseRegister = instruction.MemoryBase;
        if (baseRegister != Iced.Intel.Register.None)
        {
            if (!baseRegister.IsGPR() || !state.Get(baseRegister).Number.TryGet(baseRegister.GetSize(), out baseValue))
            {
                return default;
            }
        }

        if (instruction.MemoryIndex != Iced.Intel.Register.None)
        {
            if (!instruction.MemoryIndex.IsGPR()
                || !state.Get(instruction.MemoryIndex).Number.TryGet(instruction.MemoryIndex.GetSize(), out indexValue))
            {
                return default;
            }
        }

        // The wrap width follows the base register, or the index when there is no base. It falls
        // back to 8 bytes when neither exists, because a missing index reports size 0.
        int addressWidth = baseRegister == Iced.Intel.Register.None
            ? instruction.MemoryIndex.GetSize()
            : baseRegister.GetSize();
        // For example, base 0x1000, index 3, scale 8 and displacement 0x10 give 0x1028. The sum
        // may overflow ulong, but it is then cut to the address width.
        return Number.Known(baseValue + indexValue * (uint)instruction.MemoryIndexScale + instruction.MemoryDisplacement64
            & WidthMask(addressWidth == 0 ? 8 : addressWidth),
            instruction.Op0Register.GetSize());
    }

    private static void TrackComparison(State state, Decoded step, int[] widths)
    {
        Instruction instruction = step.Instruction;
        // An instruction that leaves the flags alone keeps the previous comparison alive for a
        // later branch.
        if (instruction.RflagsModified == RflagsBits.None) { return; }
        state.Compare = null;
        // Every other flag-writing instruction invalidates the old record. Only a cmp or test
        // without a fixup then records a new one.
        if (step.Fixup is not null || instruction.Mnemonic is not (Mnemonic.Cmp or Mnemonic.Test)) { return; }

        int width = instruction.Op0Kind == OpKind.Register
            ? instruction.Op0Register.GetSize()
            : instruction.MemorySize.GetSize();
        // Rejects a memory operand whose size is unknown or wider than a register.
        if (width is < 1 or > 8) { return; }

        // The register names are stored so that a later branch can narrow the compared register
        // itself.
        state.Compare = new FlagTest(
            NumberOperand(state, instruction, 0, width, widths).Slice(width),
            NumberOperand(state, instruction, 1, width, widths).Slice(width),
            width,
            instruction.Mnemonic == Mnemonic.Test,
            instruction.Op0Kind == OpKind.Register ? instruction.Op0Register : Iced.Intel.Register.None,
            instruction.Op1Kind == OpKind.Register ? instruction.Op1Register : Iced.Intel.Register.None);
    }

    /// <summary>
    /// Rebuilds the flags of the recorded cmp (a subtraction) or test (an and) and evaluates the
    /// condition. Returns null when there is no record, an operand is unknown, or the condition is
    /// not listed.
    /// </summary>
    private static bool? CompareBranch(FlagTest? test, ConditionCode condition)
    {
        if (test is not FlagTest value || !value.Left.TryGet(value.Width, out ulong left) || !value.Right.TryGet(value.Width, out ulong right))
        {
            return null;
        }

        int width = value.Width;
        ulong result = (value.IsTest ? left & right : left - right) & WidthMask(width);
        ulong sign = 1UL << (width * 8 - 1);
        bool zero = result == 0;
        bool negative = (result & sign) != 0;
        // test сбрасывает флаги переноса и переполнения.
        bool carry = !value.IsTest && left < right;
        // Overflow is set when the operands differ in sign and the result's sign differs from the
        // left operand. For example, with width 1, 0x7F - 0xFF gives 0x80, so overflow is set and
        // carry is set. Then l (negative != overflow) is false, and indeed 127 is not less than
        // -1.
        bool overflow = !value.IsTest && ((left ^ right) & (left ^ result) & sign) != 0;
        // Parity looks only at the low byte and is set when that byte has an even number of one
        // bits.
        bool parity = (BitOperations.PopCount((uint)result & 0xFF) & 1) == 0;

        return condition switch
        {
            ConditionCode.o => overflow,
            ConditionCode.no => !overflow,
            ConditionCode.b => carry,
            ConditionCode.ae => !carry,
            ConditionCode.e => zero,
            ConditionCode.ne => !zero,
            ConditionCode.be => carry || zero,
            ConditionCode.a => !carry && !zero,
            ConditionCode.s => negative,
            ConditionCode.ns => !negative,
            ConditionCode.p => parity,
            ConditionCode.np => !parity,
            ConditionCode.l => negative != overflow,
            ConditionCode.ge => negative == overflow,
            ConditionCode.le => zero || negative != overflow,
            ConditionCode.g => !zero && negative == overflow,
            _ => null
        };
    }

    /// <summary>
    /// Narrows the register of a cmp on one branch path. It returns false only when that path is
    /// impossible, and true otherwise, including when nothing can be learned. Only cmp records of 4
    /// or 8 bytes are used.
    /// </summary>
    private static bool RefineComparison(State state, ConditionCode condition, bool taken)
    {
        FlagTest test = default;
        if (state.Compare is not { IsTest: false, Width: 4 or 8 } value) { return true; }
        test = value;
        // On the fall-through path the opposite condition holds. Conditions without an opposite in
        // the table, such as o, s or p, become None and refine nothing.
        if (!taken) { condition = OppositeCondition(condition); }
        if (condition == ConditionCode.None) { return true; }

        if (test.LeftRegister != Iced.Intel.Register.None
            && test.Right.TryGet(test.Width, out ulong right))
        {
            return RefineRegister(state, test.LeftRegister, test.Width, right, condition);
        }
        if (test.RightRegister != Iced.Intel.Register.None
            && test.Left.TryGet(test.Width, out ulong left))
        {
            // The constant is on the left here, so the condition is mirrored. For example, "5 <
            // reg" becomes "reg > 5".
            return RefineRegister(state, test.RightRegister, test.Width, left, ReverseCondition(condition));
        }
        return true;
    }

    /// <summary>
    /// Restricts a register to the values that satisfy "register condition constant" at the given
    /// width, and writes the result back under the full register name.
    /// </summary>
    private static bool RefineRegister(
        State state,
        Iced.Intel.Register register,
        int width,
        ulong constant,
        ConditionCode condition)
    {
        Cell entry = state.Get(register);
        ulong mask = WidthMask(width);
        Number value = entry.Number.Slice(width);
        // Bits above the width are treated as known so that the bounds describe only the compared
        // part.
        value.Mask |= ~mask;
        Number? restricted = RestrictComparison(value, constant, mask, condition);
        // Невозможное дочернее состояние должно завершить сплит.
        if (restricted is not Number narrowed) { return false; }

        // The bits above the width keep whatever the register held before. Only the compared low
        // part is replaced.
        ulong upper = entry.Number.Value & ~mask;
        Bounds? coupled = null;
        // When those upper bits are all known, the narrowed range is also lifted into
        // full-register bounds. If that restriction yields nothing, the plain replacement is kept.
        if ((entry.Number.Mask & ~mask) == ~mask)
        {
            Bounds bounds = narrowed.Bounds();
            coupled = new Bounds(upper | bounds.Min, upper | bounds.Max);
        }
        Number replacement = new(
            upper | narrowed.Value & mask,
            entry.Number.Mask & ~mask | narrowed.Mask & mask);

        // Writing under the canonical register means that narrowing eax also narrows rax.
        state.Registers[Canonical(register)] = entry with
        {
            Number = coupled is Bounds couple ? replacement.Restrict(couple) ?? replacement : replacement
        };
        return true;
    }

    /// <summary>
    /// Returns the narrowed number, or null when no value can satisfy the condition. The maximum
    /// argument is the all-ones value of the width.
    /// </summary>
    private static Number? RestrictComparison(
        Number value,
        ulong constant,
        ulong maximum,
        ConditionCode condition)
    {
        // The radix is the sign bit of the width, for example 0x80000000 for 4 bytes.
        ulong radix = (maximum >> 1) + 1;
        ConditionCode canonical = condition switch
        {
            ConditionCode.l => ConditionCode.b,
            ConditionCode.le => ConditionCode.be,
            ConditionCode.g => ConditionCode.a,
            ConditionCode.ge => ConditionCode.ae,
            _ => condition
        };
        // Unsigned, equality and unlisted conditions are not remapped and go straight to the
        // unsigned restriction.
        if (canonical == condition) { return RestrictUnsigned(value, constant, maximum, canonical); }

        // Знаковое сравнение сводится к беззнаковому сдвигом на половину
        // диапазона; найденный интервал переносится обратно на обе половины.
        ulong shifted = constant ^ radix;
        // Worked case for 4 bytes, jl with 5: shifted is 0x80000005, and b gives [0, 0x80000004]
        // in shifted space.
        Number? unsignedValue = RestrictUnsigned(default(Number), shifted, maximum, canonical);
        if (unsignedValue is not Number unsigned) { return null; }
        Bounds bounds = unsigned.Bounds();
        // The shifted part below the radix maps back to negative values by adding the radix, which
        // gives [0x80000000, 0xFFFFFFFF] in the example. The part at or above the radix maps back
        // to non-negative values by subtracting it, which gives [0, 4].
        Number? low = bounds.Min >= radix
            ? null : value.Restrict(new Bounds(bounds.Min + radix, Math.Min(bounds.Max, radix - 1) + radix));
        Number? high = bounds.Max < radix
            ? null : value.Restrict(new Bounds(Math.Max(bounds.Min, radix) - radix, bounds.Max - radix));
        // The two halves are joined with Common. If only one half survives, it is returned alone,
        // and null means no value fits.
        return low is Number lowValue ? high is Number highValue ? lowValue.Common(highValue) : low : high;
    }

    /// <summary>
    /// Unsigned b against 0 and a against the maximum cannot hold, so they return null. Restrict
    /// itself may also return null when the current value has no overlap with the interval.
    /// </summary>
    private static Number? RestrictUnsigned(Number value, ulong constant, ulong maximum, ConditionCode condition)
    {
        return condition switch
        {
            ConditionCode.b => constant == 0 ? null : value.Restrict(new Bounds(0, constant - 1)),
            ConditionCode.be => value.Restrict(new Bounds(0, constant)),
            ConditionCode.a => constant == maximum ? null : value.Restrict(new Bounds(constant + 1, maximum)),
            ConditionCode.ae => value.Restrict(new Bounds(constant, maximum)),
            ConditionCode.e => value.Restrict(new Bounds(constant, constant)),
            ConditionCode.ne when value.Bounds().Min == constant
                => constant == maximum ? null : value.Restrict(new Bounds(constant + 1, maximum)),
            ConditionCode.ne when value.Bounds().Max == constant
                => constant == 0 ? null : value.Restrict(new Bounds(0, constant - 1)),
            _ => value.Restrict(new Bounds(0, maximum))
        };
    }


    /// <summary>
    /// Gives the condition that holds when a branch is not taken. Unlisted conditions map to None.
    /// </summary>
    private static ConditionCode OppositeCondition(ConditionCode condition) => condition switch
    {
        ConditionCode.b => ConditionCode.ae,
        ConditionCode.ae => ConditionCode.b,
        ConditionCode.be => ConditionCode.a,
        ConditionCode.a => ConditionCode.be,
        ConditionCode.l => ConditionCode.ge,
        ConditionCode.ge => ConditionCode.l,
        ConditionCode.le => ConditionCode.g,
        ConditionCode.g => ConditionCode.le,
        ConditionCode.e => ConditionCode.ne,
        ConditionCode.ne => ConditionCode.e,
        _ => ConditionCode.None
    };

    /// <summary>
    /// Mirrors a condition for swapped operands, so a &lt; b becomes b &gt; a. Equality and
    /// unlisted conditions are symmetric or unchanged.
    /// </summary>
    private static ConditionCode ReverseCondition(ConditionCode condition) => condition switch
    {
        ConditionCode.b => ConditionCode.a,
        ConditionCode.a => ConditionCode.b,
        ConditionCode.be => ConditionCode.ae,
        ConditionCode.ae => ConditionCode.be,
        ConditionCode.l => ConditionCode.g,
        ConditionCode.le => ConditionCode.ge,
        ConditionCode.g => ConditionCode.l,
        ConditionCode.ge => ConditionCode.le,
        _ => condition
    };

    // «таблица_адресов имя = метка, …» объявляет упорядоченную таблицу
    // исполняемых адресов кода в секции кода x86-64.
    private void DeclareAddressTable(string rest)
    {
        string[] parts = rest.Split('=', 2, StringSplitOptions.TrimEntries);
        // Tables are accepted only for x86-64 output and only in section 0.
        if (RiscV || Arm64 || X86 || section != 0 || parts.Length != 2 || !IsLabel(parts[0]))
        {
            Reject("Ожидается «таблица_адресов имя = метка, …» в секции кода x86-64");
        }

        string[] targets = parts[1].Split(',', StringSplitOptions.TrimEntries);
        // An empty list splits to one empty item, which is not a label, so this check also rejects
        // an empty table.
        if (targets.Any(target => !IsLabel(target)))
        {
            Reject("Укажите хотя бы одну метку в таблице адресов и разделите метки запятыми");
        }

        Define(parts[0]);
        int start = Position.Offset;
        // Each entry is an 8-byte zero placeholder tied to a CodeAddress fixup at its own offset.
        foreach (string target in targets) { Fix(FixupKind.CodeAddress, target); Integer(0UL, 8); }
        // The recorded byte range spans from the table's first slot to just past its last slot.
        addressTables.Add((start, Position.Offset));
    }

    /// <summary>
    /// Resolves every CodeAddress fixup into codeAddressEntries, which maps a slot's offset to the
    /// code offset of its target. External labels are skipped and stay unresolved.
    /// </summary>
    private void ResolveCodeAddresses()
    {
        foreach (Fixup fixup in fixups.Where(fix => fix.Kind == FixupKind.CodeAddress))
        {
            where = fixup.Where;
            // Setting where makes errors point at the table entry that named the label.
            if (!symbols.TryGetValue(fixup.Name, out Address address))
            {
                if (!externals.Contains(fixup.Name)) { throw MissingLabel(fixup.Name); }
                continue;
            }
            // The target must lie inside the bytes already emitted in section 0, not in data or
            // past the end of the code.
            if (address.Section != 0 || address.Offset >= sections[0].Count)
            {
                Reject("Запись таблицы «" + VisibleLabel(fixup.Name) + "» должна указывать на код");
            }
            codeAddressEntries.Add(fixup.At.Offset, address.Offset);
        }
        where = default;
    }

    // Чтения через сегменты FS и GS остаются неизвестными.
    private Cell ReadMemoryCell(
        State state,
        Decoded step,
        int width,
        int[] widths,
        Dictionary<long, Number>? indices = null)
    {
        Instruction instruction = step.Instruction;
        Iced.Intel.Register segment = instruction.MemorySegment;
        if (segment is Iced.Intel.Register.FS or Iced.Intel.Register.GS) { return new Cell(0, null, true); }

        // A known absolute address is loaded only when the operand's fixup, if any, does not need
        // the linker.
        if (step.Fixup is null || !NeedsLinker(step.Fixup))
        {
            if (MemoryAddress(state, in instruction) is long exact) { return Load(state, exact, width, widths); }
        }

        // On targets other than "x64", an 8-byte read that lands exactly on a table slot yields
        // that slot's target as a code offset rather than as a number.
        if (width == 8 && buildOptions.Target != "x64"
            && EffectiveCodeOffset(state, step) is long codeOffset
            && codeOffset is >= 0 and <= int.MaxValue
            && codeAddressEntries.TryGetValue((int)codeOffset, out int runtimeAddress))
        {
            return new Cell(0, null, false, default, runtimeAddress);
        }

        // An indexed read across a table can yield the set of code targets the slots hold.
        if (width == 8 && ReadIndexedTargets(state, step, indices) is CodeTargets targets)
        {
            return new Cell(0, null, false, default, null, targets);
        }
        // Every other read gives an unknown cell.
        return new Cell(0, null, true);
    }
}
