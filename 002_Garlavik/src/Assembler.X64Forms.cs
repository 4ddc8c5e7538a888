/*
 * Turns one x86 source statement into machine code, mostly through the Iced encoder and partly by
 * hand for a few APX register forms, and separately packs unwind frames into a table and an info
 * blob. X64Instruction first settles on one exact Iced Code. It tries, in order, the short integer
 * forms, an exact Code name, an unambiguous mnemonic, and finally a register-bank signature via
 * TryRegisterForm. It then fills an Instruction operand by operand through ImmediateKind,
 * StringOperand, ExactAddress and ExactRegister. After encoding, any label immediate or address
 * displacement is zeroed in the output and recorded in the shared fixups list at the current
 * Position.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Iced.Intel;

namespace Garlavik;

internal sealed partial class Assembler
{
    /// <summary>
    /// Writes one 12-byte entry per frame (start, end, info address) and appends each frame's Info
    /// to a blob. With codeRva 0x1000, infoRva 0x3000 and a frame spanning 0x10–0x40 whose info
    /// lands at blob offset 8, the entry is 0x1010, 0x1040, 0x3008. Handler slots are recorded as
    /// blob offsets.
    /// </summary>
    private UnwindSections BuildUnwind(IEnumerable<UnwindFrame> frames, int codeRva, int infoRva)
    {
        using var unwind = new MemoryStream();
        using var data = new MemoryStream();
        using var unwindWriter = new BinaryWriter(unwind);
        var symbolSlots = new List<(int Offset, string Name)>();

        // Sorting by Start keeps the table ascending whatever order the frames arrive in.
        foreach (var frame in frames.OrderBy(frame => frame.Start))
        {
            unwindWriter.Write(codeRva + frame.Start);
            unwindWriter.Write(codeRva + frame.End);
            unwindWriter.Write(infoRva + (int)data.Length);
            data.Write(frame.Info);
            // The offset is taken after the write, so Length - 4 addresses the last four bytes of
            // this frame's Info.
            if (frame.Handler is { } handler)
                symbolSlots.Add(((int)data.Length - 4, handler));
        }
        var infoBytes = data.ToArray();
        // With a zero codeRva the slots keep the bytes Info carried, but the slot list is returned
        // in both cases.
        if (codeRva is not 0)
            foreach (var (offset, name) in symbolSlots)
                Put32(infoBytes, offset, codeRva + symbols[name].Offset);
        return new(unwind.ToArray(), infoBytes, symbolSlots);
    }

    /// <summary>
    /// Hand-encodes two register-only APX forms from register numbers 0–31. Bit 3 and bit 4 of each
    /// number go into the prefix bytes, and the low three bits go into the final byte.
    /// </summary>
    private void EmitApx(string mnemonic, string[] operands)
    {
        if (operands.Length != 2)
            Reject("Инструкция APX ожидает два регистра");
        var first = ReadApxRegister(operands[0]);
        var second = ReadApxRegister(operands[1]);
        if (mnemonic is "push2" or "pop2")
        {
            var pop = mnemonic is "pop2";
            // Register number 4 is RSP. POP2 also needs two distinct destinations, while PUSH2 may
            // repeat a register.
            if (first is 4 || second is 4 || pop && first == second)
                Reject("PUSH2 и POP2 не принимают RSP. Для POP2 укажите разные регистры");
            // For second = 17: 0xF4 - ((17 & 8) << 2) + ((17 & 16) >> 1) = 0xF4 - 0 + 8 = 0xFC.
            var payload =
                (byte)(0xF4 - ((second & 8) << 2) + ((second & 16) >> 1));
            // For first = 3: 4 + (15 - 3) * 8 = 100 (0x64), so the low four bits of first are
            // stored inverted.
            var ppx =
                (byte)(4 + (15 - (first & 15)) * 8);
            var apx = (byte)(16 + (first < 16 ? 8 : 0));
            // POP2 ends in 0x8F then 0xC0 plus the low bits of second; PUSH2 ends in 0xFF then
            // 0xF0 plus those bits. For second = 17, PUSH2 ends 0xFF, 0xF1.
            Emit([0x62, payload, ppx, apx, pop ? (byte)0x8F : (byte)0xFF, (byte)((pop ? 0xC0 : 0xF0) + (second & 7))]);
        }
        else
        {
            // For first = 17 and second = 3: 8 + 0 + 16 + 0 + 0 = 24. The last byte is then 0xC0 +
            // 3*8 + 1 = 0xD9.
            var payload = (byte)(8 + ((second & 16) << 2) + (first & 16) + ((second & 8) >> 1) + ((first & 8) >> 3));
            // Any mnemonic other than the mov and add forms falls to 0x29. From X64Instruction
            // only apx_sub_rm64_r64 gets here that way.
            var opcode = mnemonic == "apx_mov_rm64_r64" ? (byte)0x89 : mnemonic == "apx_add_rm64_r64" ? (byte)0x01 : (byte)0x29;
            Emit([0xD5, payload, opcode, (byte)(0xC0 + (second & 7) * 8 + (first & 7))]);
        }
    }

    /// <summary>
    /// Accepts R16–R31 directly as three characters. NumberStyles.None rejects signs and spaces, so
    /// "r+6" fails, and "R08" fails the range check. Anything else must be a 64-bit register from
    /// ShortOperandOf, giving 0–15.
    /// </summary>
    private int ReadApxRegister(string text)
    {
        if (text.Length == 3 && text[0] is 'R' or 'r'
            && int.TryParse(text[1..], NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            && number is >= 16 and <= 31)
            return number;
        var operand = ShortOperandOf(text);
        if (operand.Immediate || operand.Bits != 64 || operand.Memory)
            Reject("Для APX укажите 64-битные регистры RAX–R15 или R16–R31");
        return operand.Register.GetNumber();
    }

    /// <summary>
    /// Each match is an optional sign followed by a run of non-sign characters. "rbx+rcx*4-8"
    /// splits into "rbx", "+rcx*4" and "-8".
    /// </summary>
    [GeneratedRegex("[+-]?[^+-]+")]
    private static partial Regex AddressTerms();

    /// <summary>
    /// Maps Iced operand-kind names to the same bank letters RegisterBank produces; '\0' means no
    /// register bank. Exact names are matched before the prefix tests, and any kind beginning with
    /// "st" lands on 'f'.
    /// </summary>
    private static char OperandBank(string kind)
    {
        return kind switch
        {
            "al" or "cl" => '1',
            "ax" or "dx" => '2',
            "eax" => '4',
            "rax" => '8',
            "cs" or "ds" or "es" or "ss" or "fs" or "gs" => 's',
            _ when kind.StartsWith("r8_", StringComparison.Ordinal) => '1',
            _ when kind.StartsWith("r16_", StringComparison.Ordinal) => '2',
            _ when kind.StartsWith("r32_", StringComparison.Ordinal) => '4',
            _ when kind.StartsWith("r64_", StringComparison.Ordinal) => '8',
            _ when kind.StartsWith("xmm", StringComparison.Ordinal) => 'x',
            _ when kind.StartsWith("ymm", StringComparison.Ordinal) => 'y',
            _ when kind.StartsWith("zmm", StringComparison.Ordinal) => 'z',
            _ when kind.StartsWith("mm_", StringComparison.Ordinal) => 'm',
            _ when kind.StartsWith("k_", StringComparison.Ordinal) || kind == "kp1_reg" => 'k',
            _ when kind.StartsWith("bnd_", StringComparison.Ordinal) => 'b',
            _ when kind.StartsWith("tmm_", StringComparison.Ordinal) => 't',
            _ when kind.StartsWith("st", StringComparison.Ordinal) => 'f',
            "seg_reg" => 's',
            "cr_reg" => 'c',
            "dr_reg" => 'd',
            "tr_reg" => 'h',
            _ => '\0'
        };
    }

    /// <summary>
    /// A GPR yields its byte size as a digit, so EAX gives '4' and RAX gives '8', the same letters
    /// OperandBank gives "eax", "r32_…", "rax" and "r64_…".
    /// </summary>
    private static char RegisterBank(Iced.Intel.Register register)
    {
        return register switch
        {
            _ when register.IsGPR() => (char)('0' + register.GetSize()),
            >= Iced.Intel.Register.XMM0 and <= Iced.Intel.Register.XMM31 => 'x',
            >= Iced.Intel.Register.YMM0 and <= Iced.Intel.Register.YMM31 => 'y',
            >= Iced.Intel.Register.ZMM0 and <= Iced.Intel.Register.ZMM31 => 'z',
            >= Iced.Intel.Register.MM0 and <= Iced.Intel.Register.MM7 => 'm',
            >= Iced.Intel.Register.K0 and <= Iced.Intel.Register.K7 => 'k',
            >= Iced.Intel.Register.BND0 and <= Iced.Intel.Register.BND3 => 'b',
            >= Iced.Intel.Register.TMM0 and <= Iced.Intel.Register.TMM7 => 't',
            >= Iced.Intel.Register.ST0 and <= Iced.Intel.Register.ST7 => 'f',
            >= Iced.Intel.Register.ES and <= Iced.Intel.Register.GS => 's',
            >= Iced.Intel.Register.CR0 and <= Iced.Intel.Register.CR15 => 'c',
            >= Iced.Intel.Register.DR0 and <= Iced.Intel.Register.DR15 => 'd',
            >= Iced.Intel.Register.TR0 and <= Iced.Intel.Register.TR7 => 'h',
            _ => '\0'
        };
    }

    /// <summary>
    /// Matches a register-only statement by the ordered bank letters of its operands. An operand
    /// that is not a register, or is a register with no bank, ends the lookup with false.
    /// </summary>
    private bool TryRegisterForm(string mnemonic, string[] args, out Iced.Intel.Code code)
    {
        code = 0;
        if (args.Length is < 1 or > 5)
            return false;
        ulong signature = 0;
        foreach (var arg in args)
        {
            if (!IsExactRegister(arg))
                return false;
            var bank = RegisterBank(ExactRegister(arg));
            if (bank == 0)
                return false;
            // Each operand shifts in one byte, and five operands fit in 40 bits. "rax, rbx" gives
            // 0x3838, and order matters, so "rax, xmm0" (0x3878) differs from "xmm0, rax".
            signature = (signature << 8) + bank;
        }
        return RegisterX64Forms.Value.TryGetValue((mnemonic, signature), out code);
    }

    /// <summary>
    /// Yields every 64-bit-mode Code whose mnemonic equals the given text, ignoring case. These
    /// names are exactly what Enum.TryParse in X64Instruction accepts as exact forms.
    /// </summary>
    internal static IEnumerable<string> X64Forms(string mnemonic)
    {
        foreach (var code in Enum.GetValues<Iced.Intel.Code>())
        {
            var info = code.ToOpCode();
            if (info.IsInstruction && info.Mode64 &&
                info.Mnemonic.ToString().Equals(mnemonic, StringComparison.OrdinalIgnoreCase))
                yield return code.ToString();
        }
    }

    private void X64Instruction(string text)
    {
        // Splits at the first ';' only. Text after it is handed to SetAttributes, so "mov eax, 1 ;
        // x" passes "x" on.
        var comment = text.Split(';', 2, StringSplitOptions.TrimEntries);
        var (name, operandText) = SplitCommand(comment[0]);
        var canonical = name.ToLowerInvariant();
        // These APX names bypass Iced entirely and go to EmitApx, which needs 64-bit mode and
        // exactly two plain registers.
        if (canonical is "push2" or "pop2" or "apx_mov_rm64_r64"
            or "apx_add_rm64_r64" or "apx_sub_rm64_r64")
        {
            if (X86)
                Reject("APX требует 64-битную цель");
            if (comment.Length > 1)
                Reject("Эта форма APX принимает два регистра без атрибутов");
            EmitApx(canonical, operandText.Split(',', StringSplitOptions.TrimEntries));
            return;
        }
        var isShort = IsShortInteger(canonical);
        // Empty operand text gives zero operands, so a form with OpCount 0 passes the count check
        // below.
        var operands = operandText.Length == 0 ? []
            : isShort ? SplitShortOperands(operandText)
            : operandText.Split(',', StringSplitOptions.TrimEntries);
        Iced.Intel.Code exact;
        if (isShort)
        {
            if (comment.Length > 1)
                Reject("Для атрибутов инструкции укажите точную форму x86-64");
            exact = ShortIntegerForm(canonical, operands);
            name = exact.ToString();
            statementNote = "Выбрана форма " + name;
        }
        else if (name.Length == 0 || !char.IsAsciiLetter(name[0]) || !Enum.TryParse(name, true, out exact))
        {
            // An exact name is tried first, then a mnemonic with a single form, then the
            // register-bank signature. Only if all three fail is the statement rejected.
            if (!UnambiguousX64Forms.Value.TryGetValue(name, out exact) &&
                !TryRegisterForm(canonical, operands, out exact))
                Reject($"Укажите точную форму x86-64 для «{name}». Список форм показывает --инструкции {name}");
            name = exact.ToString();
            statementNote = "Выбрана форма " + name;
        }
        var info = exact.ToOpCode();
        // The form must exist in the current mode: Mode16 in real mode, Mode32 for x86, otherwise
        // Mode64.
        if (!info.IsInstruction || !(RealMode ? info.Mode16 : X86 ? info.Mode32 : info.Mode64))
            Reject($"Форма «{name}» недоступна в режиме x86-{X86Bits}");
        // Also catches empty operands such as the middle one in "a,,b".
        if (operands.Length != info.OpCount || operands.Any(string.IsNullOrEmpty))
            Reject($"Форма {name} ожидает {info.OpCount} операндов");
        var instruction = new Iced.Intel.Instruction { Code = exact, CodeSize = RealMode ? Iced.Intel.CodeSize.Code16 : X86 ? Iced.Intel.CodeSize.Code32 : Iced.Intel.CodeSize.Code64 };
        // The address of this instruction's first byte, used as the encoder IP, as the initial
        // branch target and as the RIP-relative displacement for labels.
        var next = buildOptions.Origin + (uint)Position.Offset;
        string? label = null, address = null;
        // Counts immediates seen so far, so ImmediateKind can place a second 8-bit immediate into
        // the Immediate8_2nd slot.
        var immediateSlot = 0;
        for (var i = 0; i < operands.Length; i++)
        {
            var value = operands[i];
            var kind = info.GetOpKind(i);
            if (kind is Iced.Intel.OpCodeOperandKind.br64_1 or Iced.Intel.OpCodeOperandKind.br64_4 or Iced.Intel.OpCodeOperandKind.xbegin_2 or Iced.Intel.OpCodeOperandKind.xbegin_4)
            {
                label = ExactLabel(value.StartsWith('&') ? value[1..] : value);
                instruction.SetOpKind(i, Iced.Intel.OpKind.NearBranch64);
                // The immediate produced for this target is cleared after encoding and registered
                // as a label fixup.
                instruction.NearBranch64 = next;
            }
            else if (kind is Iced.Intel.OpCodeOperandKind.br16_1 or Iced.Intel.OpCodeOperandKind.br32_1 or Iced.Intel.OpCodeOperandKind.br16_2 or Iced.Intel.OpCodeOperandKind.br32_4)
            {
                label = ExactLabel(value.StartsWith('&') ? value[1..] : value);
                if (kind is Iced.Intel.OpCodeOperandKind.br16_1 or Iced.Intel.OpCodeOperandKind.br16_2)
                {
                    instruction.SetOpKind(i, Iced.Intel.OpKind.NearBranch16);
                    instruction.NearBranch16 = (ushort)next;
                }
                else
                {
                    instruction.SetOpKind(i, Iced.Intel.OpKind.NearBranch32);
                    instruction.NearBranch32 = (uint)next;
                }
            }
            else if (kind is Iced.Intel.OpCodeOperandKind.seg_rSI or Iced.Intel.OpCodeOperandKind.seg_rDI or Iced.Intel.OpCodeOperandKind.es_rDI)
            {
                instruction.SetOpKind(i, StringOperand(kind, value));
            }
            else if (ImmediateKind(kind, immediateSlot) is { } immediate)
            {
                instruction.SetOpKind(i, immediate.opKind);
                instruction.SetImmediate(i, Sized(value, immediate.size));
                immediateSlot++;
            }
            else if (value.Contains('['))
            {
                instruction.SetOpKind(i, Iced.Intel.OpKind.Memory);
                address = ExactAddress(ref instruction, value, next);
            }
            else
            {
                instruction.SetOpKind(i, Iced.Intel.OpKind.Register);
                instruction.SetOpRegister(i, ExactRegister(value));
            }
        }

        // Attributes apply after the operands are filled and before encoding, so they can adjust
        // the completed instruction.
        if (comment.Length > 1)
            SetAttributes(ref instruction, comment[1]);
        var writer = new InstructionBytes();
        // Zeroes the field and records it at its position in the section. The last argument counts
        // the bytes after the field: a 10-byte instruction with a 4-byte displacement at offset 2
        // gives 10 - 2 - 4 = 4.
        void AddExactFixup(FixupKind kind, string label, int offset, int size)
        {
            var bytes = writer.Buffer.AsSpan(offset, size);
            bytes.Clear();
            fixups.Add(new(kind, ScopedLabel(label), Position with { Offset = Position.Offset + offset }, TokenLocation(label), writer.Count - offset - size));
        }
        var encoder = Iced.Intel.Encoder.Create(X86Bits, writer);
        if (!encoder.TryEncode(in instruction, next, out _, out var message))
            Reject($"Операнды формы {name}: {message}");
        // The constant offsets locate the immediate and displacement fields inside the encoded
        // bytes.
        var offsets = encoder.GetConstantOffsets();
        if (label is not null)
        {
            // A 1-, 2- or 4-byte branch field maps to Jump8, Jump16 or Jump. Any other size means
            // the form cannot carry a label.
            var kind = offsets.ImmediateSize switch { 1 => FixupKind.Jump8, 2 => FixupKind.Jump16, 4 => FixupKind.Jump, _ => (FixupKind?)null };
            if (kind is null)
                Reject("Форма не допускает ссылку на метку");
            AddExactFixup(kind.Value, label, offsets.ImmediateOffset, offsets.ImmediateSize);
        }
        if (address is not null)
        {
            // Label addresses need a 2-byte field in real mode and a 4-byte field elsewhere;
            // DisplSize chosen in ExactAddress drives this.
            if (offsets.DisplacementSize != (RealMode ? 2 : 4))
                Reject("Размер поля адреса должен соответствовать цели");
            AddExactFixup(RealMode ? FixupKind.X16Address : X86 ? FixupKind.X86Address : FixupKind.Relative, address, offsets.DisplacementOffset, offsets.DisplacementSize);
        }
        // Only writer.Count bytes are emitted, never the whole buffer.
        Emit(writer.Buffer.AsSpan(0, writer.Count));
    }

    private string ExactLabel(string text)
    {
        if (!IsLabel(text))
            Reject("Ожидается глобальная метка или локальная метка .имя текущей функции");
        return text;
    }

    /// <summary>
    /// Registers known to TryRegister map by Id onto RAX… for 64-bit and EAX… otherwise. Other text
    /// must be a letter-initial Iced register name other than None.
    /// </summary>
    private Iced.Intel.Register ExactRegister(string name)
    {
        if (TryRegister(name, out var register))
            return register.Bits == 64 ? Iced.Intel.Register.RAX + register.Id : Iced.Intel.Register.EAX + register.Id;
        if (!Enum.TryParse(name, true, out Iced.Intel.Register result) || name.Length == 0 ||
            !char.IsAsciiLetter(name[0]) || result == Iced.Intel.Register.None)
            Reject("Неизвестный регистр x86-64 «" + name + "»");
        return result;
    }

    /// <summary>
    /// Returns the Iced immediate kind and its bit width for Sized. Only the 8-bit kinds depend on
    /// previous, choosing the first or second slot; non-immediate kinds return null.
    /// </summary>
    private static (Iced.Intel.OpKind opKind, int size)? ImmediateKind(Iced.Intel.OpCodeOperandKind kind, int previous) => kind switch
    {
        Iced.Intel.OpCodeOperandKind.imm4_m2z => (previous == 0 ? Iced.Intel.OpKind.Immediate8 : Iced.Intel.OpKind.Immediate8_2nd, 4),
        Iced.Intel.OpCodeOperandKind.imm8 or Iced.Intel.OpCodeOperandKind.imm8_const_1 => (previous == 0 ? Iced.Intel.OpKind.Immediate8 : Iced.Intel.OpKind.Immediate8_2nd, 8),
        Iced.Intel.OpCodeOperandKind.imm8sex16 => (Iced.Intel.OpKind.Immediate8to16, 8),
        Iced.Intel.OpCodeOperandKind.imm8sex32 => (Iced.Intel.OpKind.Immediate8to32, 8),
        Iced.Intel.OpCodeOperandKind.imm8sex64 => (Iced.Intel.OpKind.Immediate8to64, 8),
        Iced.Intel.OpCodeOperandKind.imm16 => (Iced.Intel.OpKind.Immediate16, 16),
        Iced.Intel.OpCodeOperandKind.imm32 => (Iced.Intel.OpKind.Immediate32, 32),
        Iced.Intel.OpCodeOperandKind.imm32sex64 => (Iced.Intel.OpKind.Immediate32to64, 32),
        Iced.Intel.OpCodeOperandKind.imm64 => (Iced.Intel.OpKind.Immediate64, 64),
        _ => null
    };

    /// <summary>
    /// Only the exact texts "[rsi]", "[esi]", "[rdi]" and "[edi]" are accepted, ignoring case.
    /// Spaced text like "[ rsi ]" does not match.
    /// </summary>
    private Iced.Intel.OpKind StringOperand(Iced.Intel.OpCodeOperandKind kind, string value)
    {
        var canonical = value.ToLowerInvariant();
        return kind switch
        {
            Iced.Intel.OpCodeOperandKind.seg_rSI when canonical is "[rsi]" => Iced.Intel.OpKind.MemorySegRSI,
            Iced.Intel.OpCodeOperandKind.seg_rSI when canonical is "[esi]" => Iced.Intel.OpKind.MemorySegESI,
            Iced.Intel.OpCodeOperandKind.seg_rDI when canonical is "[rdi]" => Iced.Intel.OpKind.MemorySegRDI,
            Iced.Intel.OpCodeOperandKind.seg_rDI when canonical is "[edi]" => Iced.Intel.OpKind.MemorySegEDI,
            Iced.Intel.OpCodeOperandKind.es_rDI when canonical is "[rdi]" => Iced.Intel.OpKind.MemoryESRDI,
            Iced.Intel.OpCodeOperandKind.es_rDI when canonical is "[edi]" => Iced.Intel.OpKind.MemoryESEDI,
            _ => throw new CompilationException("Ожидается адрес строковой команды: [rsi], [esi], [rdi] или [edi]", where.Name, where.Line, 0)
        };
    }

    /// <summary>
    /// Parses an optional "seg:" prefix and a bracketed sum of terms into the instruction's memory
    /// fields. It returns the referenced label, or null when there is none; the caller checks for
    /// null.
    /// </summary>
    private string ExactAddress(ref Iced.Intel.Instruction instruction, string operand, ulong ip)
    {
        var separator = operand.IndexOf('[');
        // The second test rejects empty brackets, where '[' sits just before the closing ']'.
        if (!operand.EndsWith(']') || separator == operand.Length - 2)
            Reject("Ожидается адрес [база + индекс*масштаб + смещение]");
        if (separator != 0)
        {
            var prefix = operand.AsSpan(0, separator).Trim();
            if (!prefix.EndsWith(":"))
                Reject("Перед адресом допускается сегмент, например fs:");
            instruction.SegmentPrefix = ExactRegister(prefix[..^1].ToString());
        }
        var body = operand.AsSpan(separator + 1, operand.Length - separator - 2);
        // Removing whitespace makes "rbx + 8" parse the same as "rbx+8".
        var normalized = string.Concat(body.ToString().Where(ch => !char.IsWhiteSpace(ch)));
        string? label = null;
        ulong displacement = 0;
        var haveDisplacement = false;
        var expression = 0;
        var scale = 1;
        Iced.Intel.Register baseRegister = 0, indexRegister = 0;
        foreach (Match part in AddressTerms().Matches(normalized))
        {
            // Matches must be contiguous: in "a++b" the second match starts at 2 while expression
            // is 1, so the address is rejected.
            if (part.Index != expression)
                Reject("Некорректный адрес x86-64");
            expression += part.Length;
            var term = part.Value;
            var negative = term.StartsWith('-');
            if (negative || term.StartsWith('+')) term = term[1..];
            if (term.StartsWith('&'))
            {
                if (negative || label is not null)
                    Reject("В адресе допускается одна положительная ссылка на метку");
                label = ExactLabel(term[1..]);
            }
            else if (term.Contains('*'))
            {
                var factors = term.Split('*', 2);
                // "rcx*4" gives index RCX and scale 4. "4*rcx" fails because "rcx" does not parse
                // as an integer, and a second index is refused.
                if (negative || indexRegister != 0 || !int.TryParse(factors[1], out scale) || scale is not (1 or 2 or 4 or 8))
                    Reject("Масштаб индекса должен быть 1, 2, 4 или 8");
                indexRegister = ExactRegister(factors[0]);
            }
            else if (IsExactRegister(term))
            {
                if (negative)
                    Reject("Регистр в адресе должен иметь положительный коэффициент");
                var register = ExactRegister(term);
                // A second plain register becomes the index with scale 1, as in [rbx+rsi].
                if (baseRegister == 0) baseRegister = register;
                else if (indexRegister == 0) indexRegister = register;
                else Reject("В адресе допускаются база и один индекс");
            }
            else
            {
                if (haveDisplacement)
                    Reject("В адресе допускается одна числовая константа");
                displacement = Value((negative ? "-" : "") + term);
                haveDisplacement = true;
            }
        }
        // Catches leftovers the regex never matched, such as a trailing sign in "rax+".
        if (expression == 0 || expression != normalized.Length)
            Reject("Некорректный адрес x86-64");
        if (label is not null)
        {
            if (X86)
            {
                // For i386 a label is the whole absolute displacement, so it cannot sit beside
                // EIP/RIP or a numeric constant.
                if (baseRegister is Iced.Intel.Register.EIP or Iced.Intel.Register.RIP || haveDisplacement)
                    Reject("Абсолютная метка i386 допускает базу и индекс без дополнительного смещения");
            }
            else
            {
                if (baseRegister is not Iced.Intel.Register.RIP || indexRegister is not 0 || haveDisplacement)
                    Reject("Ссылку на данные укажите как [rip + &метка]");
                // In 64-bit mode the label must be RIP-relative alone. Setting the displacement to
                // ip gives a zero relative distance, and those bytes are cleared and fixed up
                // afterwards.
                displacement = ip;
            }
        }
        instruction.MemoryBase = baseRegister;
        instruction.MemoryIndex = indexRegister;
        instruction.MemoryIndexScale = scale;
        instruction.MemoryDisplacement64 = displacement;
        // Cases are tried in order. In 64-bit mode [rbx+8] takes 1 because 8 fits a signed byte,
        // [rbx+0x1000] takes 8 since RBX lies outside the 16- and 32-bit ranges, and [eax+0x1000]
        // takes 4.
        instruction.MemoryDisplSize = (baseRegister, indexRegister) switch
        {
            _ when RealMode && (label is not null || baseRegister == 0 && indexRegister == 0) => 2,
            _ when X86 && (label is not null || baseRegister == 0 && indexRegister == 0) => 4,
            (Iced.Intel.Register.RIP, _) => 8,
            (Iced.Intel.Register.EIP, _) => 4,
            (0, 0) => 8,
            _ when !haveDisplacement => 0,
            (not 0, _) when unchecked((sbyte)displacement) == (long)displacement => 1,
            (>= Iced.Intel.Register.AX and <= Iced.Intel.Register.DI, _) => 2,
            (>= Iced.Intel.Register.EAX and <= Iced.Intel.Register.R15D, _) or (0, >= Iced.Intel.Register.EAX and <= Iced.Intel.Register.R15D) => 4,
            _ => 8
        };
        return label!;
    }
    /// <summary>
    /// Same acceptance rules as ExactRegister, but returns false instead of rejecting.
    /// </summary>
    private bool IsExactRegister(string text) => TryRegister(text, out _) || text.Length != 0 && char.IsAsciiLetter(text[0]) && Enum.TryParse(text, true, out Iced.Intel.Register value) && value != 0;
}
