/*
 * Turns parsed instructions into x86 (64-bit, 32-bit and 16-bit real mode) or RV32I machine code,
 * then resolves label references and packages the result. Encoders append bytes to the current
 * section. Where an operand depends on a label, they record a fixup just before writing a zeroed
 * placeholder, so the fixup offset points at the bytes to patch. Once the code is laid out, Output
 * picks the target format and works out where data starts and the load base. It then calls
 * Relocate, which patches each fixup with an absolute address or a section-aware distance.
 * Sections are patched in place, so Relocate must run before the code is copied into the final
 * file.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Garlavik;

internal sealed partial class Assembler
{
    /// <summary>
    /// Loads a label's address relative to the current position. On RV32I the fixup sits at the
    /// AUIPC, and PatchRiscV fills both its upper 20 bits and the low 12 bits of the ADDI right
    /// after it, so the two instructions must stay adjacent. On x86-64 it is LEA with a
    /// RIP-relative disp32; for register 0 the opcode and ModRM are 8D 05.
    /// </summary>
    private void LoadAddress(Register destination, string label)
    {
        if (RiscV)
        {
            // AUIPC ra, 0 ; ADDI ra, ra, 0 — адрес метки в регистре RV32I.
            Fix(FixupKind.RiscVAddress, label);
            Integer((uint)(destination.Id << 7 | 0x17), 4);
            RiscVI(0x13, destination.Id, 0, destination.Id, 0);
            return;
        }

        if (destination.Bits != 64)
            Reject("Адрес x86-64 требует 64-битный регистр");
        Rex(true, destination.Id, 0, false);
        // ModRM mod 00 with r/m 101 selects RIP-relative addressing; only the low three register
        // bits fit in the reg field.
        Emit([0x8D, (byte)(((destination.Id & 7) << 3) | 5)]);
        // The fixup is taken after the opcode so it points at the disp32; PatchX64 later stores
        // distance minus 4 so the offset counts from the end of the instruction.
        Fix(FixupKind.Relative, label);
        Integer(0UL, 4);
    }

    #region Арифмо-логика (Arithmetic)

    /// <summary>
    /// Encodes compound assignments with a register or immediate source. Register-to-register forms
    /// require equal widths, and immediates are range-checked per form below.
    /// </summary>
    private void Arithmetic(Register dst, string op, Register src, bool immediate, ulong value = 0)
    {
        if (!immediate) SameWidth(dst, src);
        if (RiscV)
        {
            RiscVArithmetic(dst.Id, op, src.Id, immediate, (uint)value);
            return;
        }

        bool w = dst.Bits == 64;
        switch (op)
        {
            case "<<=" or ">>=":
            {
                // Shifts use the group-2 opcodes, /4 for left and /5 for a logical right shift, so
                // >>= never keeps the sign.
                Rex(w, 0, dst.Id);
                byte rm = ModRegister(op == "<<=" ? 4 : 5, dst.Id);
                if (immediate)
                {
                    // Counts at or above the register width are refused rather than left to the
                    // processor's masking; for example, 3 on a 32-bit register emits C1, ModRM,
                    // 03.
                    if (value >= (ulong)dst.Bits)
                        Reject("Сдвиг должен быть меньше ширины регистра");
                    Emit([0xC1, rm, (byte)value]);
                }
                else
                {
                    // Register id 1 is the CL/ECX/RCX slot, and D3 always shifts by CL, so any
                    // other count register is rejected.
                    if (src.Id != 1)
                        Reject("Переменный сдвиг x86-64 читает счётчик из CL");
                    Emit([0xD3, rm]);
                }

                break;
            }
            case "*=":
            {
                // The immediate form 69 is a three-operand IMUL whose source is the destination
                // itself; the register form 0F AF multiplies dst by src.
                int rm = immediate ? dst.Id : src.Id;
                Rex(w, dst.Id, rm);
                if (immediate)
                {
                    Emit([0x69, ModRegister(dst.Id, rm)]);
                    X64Immediate(dst, value);
                }
                else
                {
                    Emit([0x0F, 0xAF, ModRegister(dst.Id, rm)]);
                }

                break;
            }
            default:
            {
                // Immediate ALU ops share opcode 81 and put the operation in the ModRM digit: ADD
                // 0, OR 1, AND 4, SUB 5, XOR 6. Any op not listed, ^= included, ends up as XOR.
                if (immediate)
                {
                    int digit;
                    digit = op switch
                    {
                        "+=" => 0,
                        "-=" => 5,
                        "&=" => 4,
                        "|=" => 1,
                        _ => 6
                    };
                    Rex(w, 0, dst.Id);
                    Emit([0x81, ModRegister(digit, dst.Id)]);
                    X64Immediate(dst, value);
                }
                else
                {
                    // Register forms use the one-byte ALU opcodes for the same operations, again
                    // defaulting to XOR (0x31).
                    byte opcode = op switch
                    {
                        "+=" => 0x01,
                        "-=" => 0x29,
                        "&=" => 0x21,
                        "|=" => 0x09,
                        _ => 0x31
                    };
                    BinaryRegister(opcode, dst, src);
                }

                break;
            }
        }
    }

    #endregion

    #region Арифмо-логика x86-64

    /// <summary>Непосредственный операнд x86-64 из 4 байт; для 64-битного регистра он расширяется со знаком</summary>
    private void X64Immediate(Register dst, ulong value)
    {
        // The check is true when the value is not the sign extension of its low 32 bits.
        // 0xFFFFFFFFFFFFFFFF passes as -1, but 0x80000000 fails because it would read back as
        // -2147483648. Registers narrower than 64 bits skip the check.
        if (dst.Bits == 64 && (int)value != (long)value)
            Reject(
                "Инструкция x86-64 расширяет непосредственный операнд из знаковых 32 бит. Загрузите константу отдельной строкой");
        Integer(value, 4);
    }

    /// <summary>Инструкция RV32I типа «I»</summary>
    private void RiscVI(int opcode, int destination, int function, int source, int immediate) => Integer(
        (uint)(opcode | destination << 7 | function << 12 | source << 15 | (immediate & 0xFFF) << 20), 4);

    #endregion

    #region RISC-V арифмо-логика

    /// <summary>RISC-V арифмо-логика (RISC-V arithmetic-logic)</summary>
    private void RiscVArithmetic(int dst, string op, int src, bool immediate, uint value)
    {
        if (op == "*=") Reject("Умножение требует расширения M и машинной вставки");
        // R-type and I-type encodings share these funct3 values: AND 7, OR 6, XOR 4, SLL 1, SRL 5,
        // ADD/SUB 0. Any other op falls to 0 and becomes an add.
        int function = op switch
        {
            "&=" => 7,
            "|=" => 6,
            "^=" => 4,
            "<<=" => 1,
            ">>=" => 5,
            _ => 0
        };
        if (immediate)
        {
            if (op is "<<=" or ">>=" && value >= 32)
                Reject("Сдвиг RV32I должен быть меньше 32");
            // RV32I has no subtract-immediate, so -= becomes ADDI of the negated value: -= 5 gives
            // 0xFFFFFFFB, read as -5. The range check runs after negation, so -= 2048 passes as
            // -2048 while += 2048 is refused.
            int imm = (int)(op == "-=" ? unchecked(0U - value) : value);
            if (imm is < -2048 or > 2047)
                Reject("Для этой команды RV32I загрузите константу в отдельный регистр");
            // RiscVI places rd at bits 7–11, funct3 at 12–14 and rs1 at 15–19, and masks the
            // immediate to 12 bits at 20–31. A shift count fits in the low five bits, leaving the
            // upper bits zero for a logical shift.
            RiscVI(0x13, dst, function, dst, imm);
            return;
        }

        // This is R-type with opcode 0x33. Bit 30 (funct7 0x20) turns ADD into SUB, with rs2 = src
        // and rs1 = rd = dst.
        int alternate = op == "-=" ? 0x40000000 : 0;
        Integer((uint)(alternate | src << 20 | dst << 15 | function << 12 | dst << 7 | 0x33), 4);
    }

    #endregion

    #region Условия

    /// <summary>
    /// Emits a compare-and-branch to label, taken when left op right holds. Right is either a
    /// register of the same width or a number sized to left's width.
    /// </summary>
    private void Condition(Register left, string op, string right, string label, bool signed)
    {
        bool compare = TryRegister(right, out var register);
        ulong value = 0;
        if (compare)
        {
            register = ReadRegister(right);
            SameWidth(left, register);
        }
        else
        {
            value = Sized(right, left.Bits);
        }

        int opcode;
        if (RiscV)
        {
            if (value != 0) Reject("Сравнение RV32I принимает регистр или ноль");
            // funct3 starts at BLT (4) or BLTU (6). > and <= swap operands, since a > b is b < a
            // and a <= b is b >= a. >= and <= then step up to BGE/BGEU, and equality uses BEQ 0 or
            // BNE 1.
            int function = signed ? 4 : 6;
            int first = left.Id;
            int second = register.Id;
            if (op is ">" or "<=")
            {
                (first, second) = (second, first);
            }

            if (op is ">=" or "<=")
            {
                function++;
            }

            if (op is "==" or "!=")
            {
                function = op == "==" ? 0 : 1;
            }
            // Branch with inverted condition over the following jump.
            Integer((uint)(second << 20 | first << 15 | (function ^ 1) << 12 | 0x463), 4);
            // The branch above flips its funct3 with ^ 1 (BEQ↔BNE, BLT↔BGE, BLTU↔BGEU). Its fixed
            // offset of 8 comes from 0x400 in the imm[4:1] bits and skips itself plus this 4-byte
            // JAL. For example, signed a < b emits BGE over a JAL, so the label gets the ±1 MiB
            // reach of JAL.
            Jump(label, false);
            return;
        }

        if (compare)
        {
            // CMP r/m, reg (39) or CMP r/m, imm32 (81 /7) sets the flags that the conditional jump
            // reads.
            BinaryRegister(0x39, left, register);
        }
        else
        {
            Rex(left.Bits == 64, 0, left.Id);
            Emit([0x81, ModRegister(7, left.Id)]);
            X64Immediate(left, value);
        }

        // These are the second bytes of the 0F 8x near Jcc forms. Signed comparisons use L/GE/LE/G
        // and unsigned ones B/AE/BE/A; an unrecognised op is treated as >.
        var condition = op switch
        {
            "==" => 0x84,
            "!=" => 0x85,
            "<" => signed ? 0x8C : 0x82,
            ">=" => signed ? 0x8D : 0x83,
            "<=" => signed ? 0x8E : 0x86,
            _ => signed ? 0x8F : 0x87
        };
        opcode = condition;
        AutoBranch((byte)opcode, label);
    }

    #endregion

    #region Инструкции процессора

    /// <summary>
    /// On RV32I this is JAL, with rd x0 (0x6F) for a jump or rd x1 (0xEF sets bit 7) for a call;
    /// the immediate is filled in later. On x86, plain jumps go through AutoBranch with E9, and
    /// calls are E8 with rel16 in real mode or rel32 otherwise.
    /// </summary>
    private void Jump(string label, bool call)
    {
        if (RiscV)
        {
            Fix(FixupKind.RiscVJump, label);
            Integer((ulong)(call ? 0x_ef : 0x_6F), 4);
            return;
        }

        if (!call)
        {
            AutoBranch(0xE9, label);
            return;
        }

        Emit([0xE8]);
        Fix(RealMode ? FixupKind.Jump16 : FixupKind.Relative, label);
        // Example: E8 at 0x10 with its field at 0x11 and a target at 0x40 gives distance 0x2F. The
        // stored value is 0x2F - 4 = 0x2B, and 0x15 + 0x2B = 0x40.
        Integer(0UL, RealMode ? 2 : 4);
    }

    private void Ret()
    {
        if (RiscV)
        {
            // JALR x0, 0(x1) returns through the link register that a call's JAL writes.
            RiscVI(0x67, 0, 0, 1, 0);
            return;
        }

        Emit([0xC3]);
    }

    private void Nop()
    {
        if (RiscV)
        {
            // ADDI x0, x0, 0 is the RV32I no-op.
            RiscVI(0x13, 0, 0, 0, 0);
            return;
        }

        Emit([0x90]);
    }

    private void Simple(string command)
    {
        // Commands not listed here emit nothing.
        switch (command)
        {
            case "возврат":
                Ret();
                break;
            case "пусто":
                Nop();
                break;
            // Breakpoint: EBREAK on RV32I, INT3 on x86.
            case "ловушка":
                if (RiscV) Integer(0x00100073, 4);
                else Emit([0xCC]);
                break;
            case "система":
                if (RealMode) Reject("В режиме x16 укажите номер прерывания через «инструкция Int_imm8»");
                // ECALL on RV32I, INT 80h on 32-bit x86 and SYSCALL on x86-64. Real mode is
                // refused above because it needs an explicit interrupt number.
                if (RiscV) Integer(0x00000073, 4);
                else if (X86) Emit([0xCD, 0x80]);
                else Emit([0x0F, 0x05]);
                break;
        }
    }

    /// <summary>Косвенный переход и работа со стеком</summary>
    private void Indirect(string command, Register register)
    {
        if (RiscV)
        {
            // RV32I only has JALR-based jumps and calls: rd x0 for a jump or x1 for a call, with
            // offset 0 from the given register. Push and pop are refused.
            if (command is not "косвенно" and not "вызов_по")
                Reject("Стек RV32I настраивается через x2 и команды памяти");
            RiscVI(0x67, command == "вызов_по" ? 1 : 0, 0, register.Id, 0);
            return;
        }

        if (register.Bits != (X86 ? 32 : 64))
            Reject($"Команда «{command}» требует регистр ширины {(X86 ? 32 : 64)} бита");
        // W is false because FF /4, FF /2, 50+r and 58+r already use the full register width in
        // long mode.
        Rex(false, 0, register.Id);
        switch (command)
        {
            case "косвенно":
                Emit([0xFF, ModRegister(4, register.Id)]);
                break;
            case "вызов_по":
                Emit([0xFF, ModRegister(2, register.Id)]);
                break;
            case "в_стек":
                // Push and pop carry the register's low three bits in the opcode itself.
                Emit([(byte)(0x50 | register.Id & 7)]);
                break;
            case "из_стека":
                Emit([(byte)(0x58 | register.Id & 7)]);
                break;
        }
    }

    #endregion

    #region Байты памяти

    /// <summary>Перемещение значения между регистром и байтами памяти (memory)</summary>
    private void Memory(bool read, Match expression, string width, Register operand)
    {
        if (!expression.Success)
            Reject("Ожидается адрес [регистр + смещение]");
        // Group 1 is the base register, group 2 an optional sign and group 3 the displacement.
        // With no sign the displacement is 0.
        Register address = ReadRegister(expression.Groups[1].Value);
        string sign = expression.Groups[2].Value;
        // For a minus sign, the sign is prepended before parsing so Sized sees a negative 32-bit
        // value.
        int displacement = sign.Length == 0
            ? 0
            : (int)Sized((sign == "-" ? sign : "") + expression.Groups[3].Value, 32);
        int bits = width switch { "8" => 8, "16" => 16, "32" => 32, "64" => 64, _ => 0 };
        if (bits == 0 || bits > operand.Bits)
            Reject("Недопустимая ширина памяти «" + width + "»");
        if (RiscV)
        {
            if (displacement is < -2048 or > 2047)
                Reject("Смещение памяти RV32I должно быть в диапазоне −2048…2047");
            // Loads use LB/LH/LW (funct3 0, 1, 2). Reads narrower than 32 bits add 4 to get
            // LBU/LHU, so they zero-extend like the x86 path.
            int function = bits switch { 8 => 0, 16 => 1, _ => 2 };
            if (read)
            {
                RiscVI(0x03, operand.Id, function + (bits == 32 ? 0 : 4), address.Id, displacement);
                return;
            }

            // This is an S-type store (0x23): imm[11:5] goes to bits 25–31 and imm[4:0] to bits
            // 7–11, with the value as rs2 and the base as rs1. Displacement -4 (0xFFC) puts 0x7F
            // in the top field and 0x1C in bits 7–11.
            Integer((uint)(((displacement & 0xFE0) << 20) | operand.Id << 20 | address.Id << 15 | function << 12 |
                           ((displacement & 0x1F) << 7) | 0x23), 4);
            return;
        }

        if (address.Bits != 64)
            Reject("Адрес памяти x86-64 требует 64-битный регистр");
        // 0x66 selects 16-bit operand size for stores; 16-bit reads use MOVZX and need no prefix.
        if (!read && bits == 16) Emit([0x66]);
        // The last argument is set for byte stores from ids 4–7, which without a REX prefix would
        // encode AH/CH/DH/BH.
        Rex(bits == 64, operand.Id, address.Id, !read && bits == 8 && (operand.Id & 7) >= 4);
        // 8- and 16-bit reads are MOVZX (0F B6 / 0F B7), zero-filling the rest of the register.
        // Other reads are MOV 8B, and stores are MOV 88 for bytes or 89 otherwise.
        if (read && bits is 8 or 16)
            Emit([0x0F, (byte)(bits == 8 ? 0xB6 : 0xB7)]);
        else
            Emit([read ? (byte)0x8B : bits == 8 ? (byte)0x88 : (byte)0x89]);
        // ModRM mod 10 means base plus disp32; the displacement is always written, even when it is
        // zero.
        Emit([(byte)(0x80 | ((operand.Id & 7) << 3) | (address.Id & 7))]);
        // r/m 100 means a SIB byte follows, so a base of RSP or R12 needs SIB 0x24 (no index, base
        // = that register).
        if ((address.Id & 7) == 4) Emit([0x24]);
        Integer((uint)displacement, 4);
    }

    #endregion

    #region Write

    /// <summary>
    /// These are little-endian field writers for relocation; Put16 keeps only the low 16 bits of
    /// its value.
    /// </summary>
    private static void Put16(Span<byte> bytes, int offset, int value) =>
        BinaryPrimitives.WriteUInt16LittleEndian(bytes[offset..], (ushort)value);

    private static void Put32(Span<byte> bytes, int offset, int value) =>
        BinaryPrimitives.WriteInt32LittleEndian(bytes[offset..], value);

    private static void Put64(Span<byte> bytes, int offset, long value) =>
        BinaryPrimitives.WriteInt64LittleEndian(bytes[offset..], value);

    #endregion

    #region Relocations

    /// <summary>
    /// Patches every recorded fixup once sections are final. dataStart is the offset of section 1
    /// from the start of section 0, and codeBase is the load address of section 0. A label's image
    /// offset is therefore Offset + Section * dataStart. importAddresses is needed only when import
    /// fixups exist.
    /// </summary>
    private void Relocate(int dataStart, ulong codeBase, Dictionary<string, int>? importAddresses = null)
    {
        foreach (var fix in fixups)
        {
            where = fix.Where;
            int start = fix.At.Offset;
            // The span aliases the list's storage, so patches land in the section directly; the
            // list must not grow while the span is held.
            Span<byte> bytes = CollectionsMarshal.AsSpan(sections[fix.At.Section]);
            if (fix.Kind == FixupKind.CodeAddress)
            {
                // The entry stores a code-relative offset keyed by the fixup's position. Adding
                // codeBase gives the 64-bit absolute value, and the subtraction test catches
                // wraparound.
                ulong address = (ulong)codeAddressEntries[start];
                if (address > ulong.MaxValue - codeBase)
                    Reject("Абсолютный адрес записи таблицы превышает 64 бита");
                Put64(bytes, start, (long)(codeBase + address));
                continue;
            }

            if (fix.Kind == FixupKind.Import)
            {
                if (!importAddresses!.TryGetValue(fix.Name, out int importOffset))
                    Reject("Не объявлен импорт «" + fix.Name + "»");
                // Import addresses are image RVAs, while code starts PageSize into the image.
                // Subtracting PageSize makes the address code-relative, and subtracting start + 4
                // makes it relative to the end of the 4-byte field, as RIP-relative operands
                // expect.
                Put32(bytes, start, importOffset - PageSize - start - 4);
                continue;
            }

            if (!symbols.TryGetValue(fix.Name, out var target)) throw MissingLabel(fix.Name);
            if (fix.Kind == FixupKind.X16Address)
            {
                // Example: codeBase 0x100 and a code label at 0x10 give 0x110. A data label also
                // adds dataStart.
                ulong absolute = codeBase + (ulong)(target.Offset + target.Section * dataStart);
                if (absolute > 0xFFFF) Reject("Абсолютный адрес x16 не помещается в 16 бит");
                Put16(bytes, start, (int)absolute);
                continue;
            }

            if (fix.Kind == FixupKind.X86Address)
            {
                ulong absolute = codeBase + (ulong)(target.Offset + target.Section * dataStart);
                if (absolute > 0xFFFFFFFFUL) Reject("Абсолютный адрес i386 не помещается в 32 бита");
                Put32(bytes, start, (int)absolute);
                continue;
            }

            if (IsJump(fix.Kind))
            {
                // Jump targets must lie inside the code section; a label equal to the code length,
                // just past the last byte, is rejected as well.
                if (target.Section != 0 || target.Offset >= sections[0].Count)
                    Reject("Переход «" + fix.Name + "» должен вести в секцию кода");
            }

            // Both ends are turned into image offsets first. A code fixup at 0x20 pointing to data
            // offset 8 with dataStart 0x1000 gives 8 - 0x20 + 0x1000 = 0xFE8. PatchX64 subtracts
            // its field size, while PatchRiscV uses the value as-is because its offsets count from
            // the instruction itself.
            int distance = target.Offset - start + (target.Section - fix.At.Section) * dataStart;
            switch (fix.Kind)
            {
                case FixupKind.Relative or FixupKind.Jump or FixupKind.Jump8 or FixupKind.Jump16:
                    PatchX64(bytes, fix, distance);
                    break;
                case FixupKind.RiscVJump or FixupKind.RiscVBranch or FixupKind.RiscVAddress:
                    PatchRiscV(bytes, fix, distance);
                    break;
                case FixupKind.ArmBranch or FixupKind.ArmCondition or FixupKind.ArmAddress:
                    PatchArm64(bytes, fix, distance);
                    break;
            }
        }

        where = default;
    }

    #endregion

    #region PatchRISC-V

    private void PatchRiscV(Span<byte> bytes, Fixup fix, int distance)
    {
        int at = fix.At.Offset;
        int instruction = BinaryPrimitives.ReadInt32LittleEndian(bytes[at..]);
        switch (fix.Kind)
        {
            case FixupKind.RiscVJump:
                // JAL reaches ±1 MiB, and offsets must be multiples of 4 here. imm[20] goes to bit
                // 31, imm[10:1] to bits 21–30 and imm[11] to bit 20; imm[19:12] already sits at
                // bits 12–19 and is masked in place.
                if (distance is < -1048576 or >= 1048576 || distance % 4 != 0)
                    Reject("Переход RV32I за пределами диапазона или не выровнен");
                int jump = ((distance >> 20) & 1) << 31 | ((distance >> 1) & 0x3FF) << 21 |
                           ((distance >> 11) & 1) << 20 | distance & 0xFF000;
                // OR works because the instruction was written with an all-zero immediate.
                Put32(bytes, at, instruction | jump);
                break;
            case FixupKind.RiscVBranch:
                if (distance is < -4096 or > 4094 || distance % 4 != 0)
                    Reject("Условный переход RV32I за пределами диапазона или не выровнен");
                // B-type with ±4 KiB range: imm[12] goes to bit 31, imm[10:5] to bits 25–30,
                // imm[4:1] to bits 8–11 and imm[11] to bit 7.
                int branch = ((distance >> 12) & 1) << 31 | ((distance >> 5) & 0x3F) << 25 |
                             ((distance >> 1) & 0xF) << 8 | ((distance >> 11) & 1) << 7;
                Put32(bytes, at, instruction | branch);
                break;
            // Example: distance 0x1800 gives an AUIPC part of 0x2000 and a low part of 0x800. ADDI
            // sign-extends 0x800 to -0x800, and 0x2000 - 0x800 = 0x1800.
            case FixupKind.RiscVAddress:
                // Compensate for ADDI immediate sign extension; LO12 uses the low immediate bits.
                Put32(bytes, at, instruction | (distance + 0x800) & unchecked(~0xFFF));
                int low = (distance & 0xFFF) << 20;
                Put32(bytes, at + 4, BinaryPrimitives.ReadInt32LittleEndian(bytes[(at + 4)..]) | low);
                break;
        }
    }

    #endregion

    /// <summary>
    /// These kinds must target code; address-forming kinds such as Relative may point into data.
    /// </summary>
    private static bool IsJump(FixupKind kind) => kind is FixupKind.Jump or FixupKind.Jump8 or FixupKind.Jump16
        or FixupKind.RiscVJump or FixupKind.RiscVBranch or FixupKind.ArmBranch or FixupKind.ArmCondition;

    private void PatchX64(Span<byte> bytes, Fixup fix, int distance)
    {
        int at = fix.At.Offset;
        switch (fix.Kind)
        {
            // Short and 16-bit fields end the instruction, so distance, measured from the field
            // start, drops the field size: a target 10 bytes past the field start stores 9.
            case FixupKind.Jump8:
                int shortValue = distance - 1;
                if (shortValue is < -128 or > 127)
                    Reject("Метка не помещается в короткий переход x86-64");
                bytes[at] = (byte)shortValue;
                break;
            case FixupKind.Jump16:
                int wide = distance - 2;
                if (wide is < short.MinValue or > short.MaxValue)
                    Reject("Метка не помещается в 16-битное смещение перехода");
                Put16(bytes, at, wide);
                break;
            default:
                // TrailingBytes counts instruction bytes after the disp32, such as an immediate,
                // because RIP-relative offsets count from the end of the whole instruction. With a
                // 4-byte immediate, distance 0x100 is stored as 0xF8.
                Put32(bytes, at, distance - (4 + fix.TrailingBytes));
                break;
        }
    }

    /// <summary>
    /// Builds the final file for the configured target. Executable targets append a stub after the
    /// code that calls the entry point. They then relocate with that format's data offset and load
    /// address. Object targets are delegated entirely, and anything else becomes a flat binary.
    /// </summary>
    private byte[] Output(int entryOffset)
    {
        int codeFileSize = sections[0].Count;
        Span<byte> data = CollectionsMarshal.AsSpan(sections[1]);
        switch (buildOptions.Target)
        {
            case "win64":
                // The stub is sub rsp, 40; call entry (rel32 at byte 5); mov ecx, eax; call [rip +
                // disp32 at byte 13]. The 40 bytes cover the 32-byte shadow space and restore
                // 16-byte alignment after the return address.
                var stub = new byte[]
                {
                    0x48, 0x83, 0xEC, 40, 0xE8, 0, 0, 0, 0, 0x89, 0xC1, 0xFF, 0x15, 0, 0, 0, 0
                };
                // dataRva and importRva are page-rounded offsets from the start of the code.
                // BuildImports gets a true RVA by adding PageSize, since code begins one page into
                // the image.
                int dataRva = Align(codeFileSize + stub.Length, PageSize);
                int importRva = dataRva + Align(data.Length, PageSize);
                // ExitProcess is requested first under the internal name @exit, ahead of user
                // imports.
                var requests = new List<ImportRequest> { new("@exit", "KERNEL32.dll", "ExitProcess") };
                requests.AddRange(imports);
                ImportTable table = BuildImports(requests.ToArray(), PageSize + importRva);
                // The stub sits at codeFileSize, and each displacement counts from the end of its
                // field: bytes 5–8 end at codeFileSize + 9, and bytes 13–16 end at codeFileSize +
                // 17.
                Put32(stub, 5, entryOffset - (codeFileSize + 9));
                Put32(stub, 13, table.Addresses["@exit"] - PageSize - (codeFileSize + 17));
                ulong codeBase = 0x140001000;
                Relocate(dataRva, codeBase, table.Addresses);
                var frames = WindowsFrames();
                // The stub gets its own unwind entry only when other frames exist. Its prologue is
                // the 4-byte sub that allocates 40 bytes.
                if (frames.Count > 0)
                    frames.Add(new(
                        codeFileSize, codeFileSize + stub.Length,
                        EncodeUnwind(4, [UnwindAllocation(4, 40)]),
                        null));
                return Pe(WithStub(stub), data, codeFileSize, dataRva, importRva, table,
                    PeRelocations(), frames);
            case "linux64":
                if (imports.Count != 0) return DynamicElf(codeFileSize, data, entryOffset);
                // call entry; mov edi, eax; mov eax with the call number; syscall. The entry's
                // result is passed to the system call in EDI.
                stub = [0xE8, 0, 0, 0, 0, 0x89, 0xC7, 0xB8, 0xE7, 0, 0, 0, 0x0F, 0x05];
                dataRva = Align(codeFileSize + stub.Length, PageSize);
                codeBase = ElfImageBase + PageSize;
                Put32(stub, 1, entryOffset - (codeFileSize + 5));
                Relocate(dataRva, codeBase);
                return Elf(WithStub(stub), data, codeFileSize, dataRva);
            case "win64-obj" or "win32-obj":
                return CoffObject(entryOffset);
            case "linux64-obj" or "android-arm64-obj":
                return ElfObject(entryOffset);
            case "rv32i-obj" or "linux32-obj":
                return Elf32Object(entryOffset);
            case "macos-arm64-obj" or "ios-arm64-obj" or "iossim-arm64-obj":
                return MachObject(entryOffset);

            default:
                // A flat file has no header naming an entry, so execution starts at byte 0.
                if (entryOffset != 0) Reject("Точка входа плоского двоичного файла должна находиться в самом начале");
                // The origin must honour the strictest section alignment, or aligned offsets would
                // not stay aligned once loaded.
                int dataAlignment = Math.Max(1, Math.Max(alignment[0], alignment[1]));
                if (buildOptions.Origin % (uint)dataAlignment != 0)
                    Reject($"Адрес загрузки должен быть кратен {dataAlignment}");
                // Without data, the image ends at the code. Otherwise data starts at a multiple of
                // at least 16, so 0x123 bytes of code give dataRva 0x130.
                dataRva = data.IsEmpty ? codeFileSize : Align(codeFileSize, Math.Max(16, alignment[1]));
                // Measured from the origin, real-mode images must end within 64 KiB of address
                // space and 32-bit images within 4 GiB.
                if (RealMode && buildOptions.Origin + (uint)dataRva + (uint)data.Length > 0x10000)
                    Reject("Двоичный файл выходит за пределы 16-битного адресного пространства");
                if ((RiscV || X86) && buildOptions.Origin + (uint)dataRva + (uint)data.Length > 0x100000000UL)
                    Reject("Двоичный файл выходит за пределы 32-битного адресного пространства");
                Relocate(dataRva, buildOptions.Origin);
                // The gap between code and data stays zero-filled.
                byte[] flat = new byte[dataRva + data.Length];
                CollectionsMarshal.AsSpan(sections[0]).CopyTo(flat);
                data.CopyTo(flat.AsSpan(dataRva));
                return flat;
        }
    }

    /// <summary>
    /// Copies the already patched code section and appends the stub right after it, matching the
    /// codeFileSize offsets used in the stub's displacements.
    /// </summary>
    private byte[] WithStub(ReadOnlySpan<byte> stub)
    {
        Span<byte> code = CollectionsMarshal.AsSpan(sections[0]);
        var all = new byte[code.Length + stub.Length];
        code.CopyTo(all);
        stub.CopyTo(all.AsSpan(code.Length));
        return all;
    }
}
