/*
 * Encodes one RV32I instruction written after «инструкция» into a 32-bit word. The mnemonic is
 * looked up in RiscVOperations, and the operand count is checked against the operation's form.
 * Register numbers and range-checked immediates are then ORed into the bit positions that form
 * uses, on top of the operation's base bits. Jumps and branches fill only their registers and
 * record a fixup against the label, so the offset field is written once label addresses are known.
 * The finished word goes to Integer with a width of 4.
 */
using System.Text.RegularExpressions;

namespace Garlavik;

// «инструкция» for RV32I: one machine instruction from RiscVOperations, with registers x0–x31
// (or р0–р3 and aliases), immediates checked against their fields, memory operands as
// «смещение(регистр)» and labels for jal and the branches.
internal sealed partial class Assembler
{
    /// <summary>
    /// Group 1 is the offset text before the final parenthesised part and group 2 is the register
    /// inside it, so "4(x2)" gives "4" and "x2". An empty offset, as in "(x2)", reaches Immediate
    /// as "" and becomes 0.
    /// </summary>
    [GeneratedRegex(@"^(.*)\((.+)\)$")] private static partial Regex RiscVMemory();

    private void RiscVInstruction(string text)
    {
        var (name, operandText) = SplitCommand(text);
        if (!RiscVOperations.TryGetValue(name, out var operation)) Reject($"Неизвестная инструкция RV32I «{name}»");
        // Empty operand text yields zero operands rather than one empty string, so a bare fence
        // matches its expected count of 0.
        var operands = operandText.Length == 0 ? [] : operandText.Split(',', StringSplitOptions.TrimEntries);
        int Register(int index) => RequiredRegister(operands[index]).Id;
        // The range is checked on the long before the cast to int, so any value that passes fits
        // the field without truncation; an empty operand counts as 0.
        int Immediate(string operand, long minimum, long maximum)
        {
            var value = (long)Value(operand.Length == 0 ? "0" : operand);
            if (value < minimum || value > maximum) Reject($"Значение «{operand}» не помещается в поле инструкции RV32I «{name}»");
            return (int)value;
        }
        (int Offset, int Base) Memory(string operand)
        {
            var match = RiscVMemory().Match(operand);
            if (!match.Success) Reject($"Ожидается «смещение(регистр)» для «{name}»");
            return (Immediate(match.Groups[1].Value.Trim(), -2048, 2047), RequiredRegister(match.Groups[2].Value.Trim()).Id);
        }
        // jalr takes either "rd, rs1, imm" (three operands) or "rd, offset(rs1)" (two); Fence
        // falls to the default and takes none.
        int expected = operation.Form switch
        {
            RiscVForm.Register or RiscVForm.Immediate or RiscVForm.Shift or RiscVForm.Branch => 3,
            RiscVForm.Upper or RiscVForm.Jump or RiscVForm.Load or RiscVForm.Store => 2,
            RiscVForm.JumpRegister => operands.Length == 3 ? 3 : 2,
            _ => 0
        };
        if (operands.Length != expected) Reject($"Инструкция RV32I «{name}» ожидает {expected} операнда");
        uint bits = operation.Bits;
        switch (operation.Form)
        {
            case RiscVForm.Register:
                bits |= (uint)(Register(0) << 7 | Register(1) << 15 | Register(2) << 20);
                break;
            case RiscVForm.Immediate:
                // The signed 12-bit immediate is masked so a negative value fills only bits 20–31,
                // for example -1 becomes 0xFFF and then 0xFFF00000.
                bits |= (uint)(Register(0) << 7 | Register(1) << 15 | (Immediate(operands[2], -2048, 2047) & 0xFFF) << 20);
                break;
            case RiscVForm.Shift:
                // The shift amount 0–31 occupies only bits 20–24, leaving the upper bits taken
                // from operation.Bits untouched.
                bits |= (uint)(Register(0) << 7 | Register(1) << 15 | Immediate(operands[2], 0, 31) << 20);
                break;
            case RiscVForm.Upper:
                // The 20-bit value 0..0xFFFFF goes straight into bits 12–31 unmasked and unshifted
                // by sign.
                bits |= (uint)(Register(0) << 7 | Immediate(operands[1], 0, 0xFFFFF) << 12);
                break;
            case RiscVForm.Jump:
                if (!IsLabel(operands[1])) Reject($"Для «{name}» укажите метку");
                // Only rd is placed here; the jump offset bits stay zero until the RiscVJump fixup
                // for the label is resolved.
                bits |= (uint)(Register(0) << 7);
                Fix(FixupKind.RiscVJump, operands[1]);
                break;
            case RiscVForm.JumpRegister:
            {
                var (offset, source) = operands.Length == 3
                    ? (Immediate(operands[2], -2048, 2047), Register(1))
                    : Memory(operands[1]);
                bits |= (uint)(Register(0) << 7 | source << 15 | (offset & 0xFFF) << 20);
                break;
            }
            case RiscVForm.Branch:
                if (!IsLabel(operands[2])) Reject($"Для «{name}» укажите метку");
                // Branches have no destination register: the two compared registers go into the
                // rs1 (15) and rs2 (20) fields, and the offset comes from the RiscVBranch fixup.
                bits |= (uint)(Register(0) << 15 | Register(1) << 20);
                Fix(FixupKind.RiscVBranch, operands[2]);
                break;
            case RiscVForm.Load:
            {
                var (offset, source) = Memory(operands[1]);
                bits |= (uint)(Register(0) << 7 | source << 15 | (offset & 0xFFF) << 20);
                break;
            }
            case RiscVForm.Store:
            {
                var (offset, source) = Memory(operands[1]);
                // The store splits its offset: bits 11–5 go to 25–31 and bits 4–0 go to 7–11, with
                // operand 0 as the stored register at 20. For example, -4 gives (-4 >> 5) & 0x7F =
                // 0x7F and -4 & 0x1F = 0x1C.
                bits |= (uint)((offset >> 5 & 0x7F) << 25 | Register(0) << 20 | source << 15 | (offset & 0x1F) << 7);
                break;
            }
            case RiscVForm.Fence:
                // Without operands the fence orders all of input, output, reads and writes.
                bits |= 0x0FF00000;
                break;
        }
        Integer(bits, 4);
    }
}
