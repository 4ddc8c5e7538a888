/*
 * Static lookup tables for the assembler. They hold lists of 32- and 64-bit general-purpose
 * register names, a case-insensitive map from RISC-V mnemonics to a form and a 32-bit constant,
 * and two lazily built indexes over Iced's Code enum. Both indexes scan the Codes that are
 * instructions valid in 64-bit mode and keep only keys that map to exactly one Code, so a hit
 * names one encoding with no further choice.
 */
using Iced.Intel;

namespace Garlavik;

internal sealed partial class Assembler
{
	private static readonly CallValue[] UnknownReturns = [default(CallValue)];

	/// <summary>
	/// Both arrays follow x86-64 register numbering, so one index gives the 32- and 64-bit names of
	/// the same register, e.g. index 9 holds r9d and r9.
	/// </summary>
	private static readonly string[] X64Dwords = ["eax", "ecx", "edx", "ebx", "esp", "ebp", "esi", "edi", "r8d",
		"r9d", "r10d", "r11d", "r12d", "r13d", "r14d", "r15d"];
	private static readonly string[] X64Qwords = ["rax", "rcx", "rdx", "rbx", "rsp", "rbp", "rsi", "rdi", "r8", "r9",
		"r10", "r11", "r12", "r13", "r14", "r15"];

	/// <summary>
	/// Keys ignore case, so ADD and add find the same entry; each value pairs a RiscVForm with a
	/// 32-bit constant.
	/// </summary>
	private static readonly Dictionary<string, RiscVOperation> RiscVOperations = new(StringComparer.OrdinalIgnoreCase)
	{
		["add"] = new(RiscVForm.Register, 0x00000033),
		["sub"] = new(RiscVForm.Register, 0x40000033),
		["sll"] = new(RiscVForm.Register, 0x00001033),
		["slt"] = new(RiscVForm.Register, 0x00002033),
		["sltu"] = new(RiscVForm.Register, 0x00003033),
		["xor"] = new(RiscVForm.Register, 0x00004033),
		["srl"] = new(RiscVForm.Register, 0x00005033),
		["sra"] = new(RiscVForm.Register, 0x40005033),
		["or"] = new(RiscVForm.Register, 0x00006033),
		["and"] = new(RiscVForm.Register, 0x00007033),
		["addi"] = new(RiscVForm.Immediate, 0x00000013),
		["slti"] = new(RiscVForm.Immediate, 0x00002013),
		["sltiu"] = new(RiscVForm.Immediate, 0x00003013),
		["xori"] = new(RiscVForm.Immediate, 0x00004013),
		["ori"] = new(RiscVForm.Immediate, 0x00006013),
		["andi"] = new(RiscVForm.Immediate, 0x00007013),
		["slli"] = new(RiscVForm.Shift, 0x00001013),
		["srli"] = new(RiscVForm.Shift, 0x00005013),
		["srai"] = new(RiscVForm.Shift, 0x40005013),
		["lui"] = new(RiscVForm.Upper, 0x00000037),
		["auipc"] = new(RiscVForm.Upper, 0x00000017),
		["jal"] = new(RiscVForm.Jump, 0x0000006f),
		["jalr"] = new(RiscVForm.JumpRegister, 0x00000067),
		["beq"] = new(RiscVForm.Branch, 0x00000063),
		["bne"] = new(RiscVForm.Branch, 0x00001063),
		["blt"] = new(RiscVForm.Branch, 0x00004063),
		["bge"] = new(RiscVForm.Branch, 0x00005063),
		["bltu"] = new(RiscVForm.Branch, 0x00006063),
		["bgeu"] = new(RiscVForm.Branch, 0x00007063),
		["lb"] = new(RiscVForm.Load, 0x00000003),
		["lh"] = new(RiscVForm.Load, 0x00001003),
		["lw"] = new(RiscVForm.Load, 0x00002003),
		["lbu"] = new(RiscVForm.Load, 0x00004003),
		["lhu"] = new(RiscVForm.Load, 0x00005003),
		["sb"] = new(RiscVForm.Store, 0x00000023),
		["sh"] = new(RiscVForm.Store, 0x00001023),
		["sw"] = new(RiscVForm.Store, 0x00002023),
		["fence"] = new(RiscVForm.Fence, 0x0000000f),
		["fence.tso"] = new(RiscVForm.Fixed, 0x8330000f),
		["ecall"] = new(RiscVForm.Fixed, 0x00000073),
		["ebreak"] = new(RiscVForm.Fixed, 0x00100073)
	};

	/// <summary>
	/// Mnemonics are grouped without regard to case and kept only when one 64-bit Code carries
	/// them, so mnemonics with several forms are absent. Lazy defers the scan over every Code value
	/// until first use.
	/// </summary>
	private static readonly Lazy<IReadOnlyDictionary<string, Code>> UnambiguousX64Forms = new(() =>
		Enum
			.GetValues<Code>()
			.Where(code =>
			{
				var info = code.ToOpCode();
				return info is { IsInstruction: true, Mode64: true };
			})
			.GroupBy(code => code.ToOpCode().Mnemonic.ToString(), StringComparer.OrdinalIgnoreCase)
			.Where(forms => forms.Count() == 1)
			.ToDictionary(forms => forms.Key, forms => forms.Single(), StringComparer.OrdinalIgnoreCase));

	/// <summary>
	/// Each key is the lower-cased mnemonic plus an identity that packs one OperandBank value per
	/// operand, shifting earlier ones left by 8 bits, so banks 3 and 5 give 0x305. Keys shared by
	/// several Codes are dropped, and tuple keys compare exactly, so lookups need a lower-case
	/// mnemonic.
	/// </summary>
	private static readonly Lazy<IReadOnlyDictionary<(string Mnemonic, ulong BankIdentity), Code>> RegisterX64Forms =
		new(() => Enum
			.GetValues<Code>()
			.Where(code =>
			{
				var info = code.ToOpCode();
				return info is { IsInstruction: true, Mode64: true, OpCount: > 0 };
			})
			.Select(code =>
			{
				var info = code.ToOpCode();
				ulong identity = 0;
				for (var operand = 0; operand < info.OpCount; operand++)
				{
					var bank = OperandBank(info.GetOpKind(operand).ToString());
					// A bank of 0 excludes the Code: it gets identity 0, which the next Where
					// removes.
					if (bank == 0) return ((string.Empty, 0ul), code);
					identity = (identity << 8) + bank;
				}
				return ((info.Mnemonic.ToString().ToLowerInvariant(), identity), code);
			})
			.Where(item => item.Item1.Item2 != 0)
			.GroupBy(item => item.Item1)
			.Where(items => items.Count() == 1)
			.ToDictionary(items => items.Key, items => items.Single().code));
}
