/*
 * Turns instruction operand text into Iced settings and encodings. Attribute lists set prefixes,
 * masking, broadcast, rounding and MVEX flags on an Instruction. The short integer syntax is split
 * into fields by SplitShortOperands, and ShortIntegerForm classifies each field with
 * ShortOperandOf as memory, register or value. ShortIntegerForm then builds the name of a Code
 * member from the mnemonic and operand widths, using FitsSignedField to choose between 8-bit and
 * wider immediates. Values go through ShortImmediate, which hands bracketed or разность( text to
 * ShortExpression. The caller's args array is rewritten in place, with width prefixes stripped and
 * immediates turned into decimal text.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Iced.Intel;

namespace Garlavik;

internal sealed partial class Assembler
{
	/// <summary>
	/// Each comma-separated entry is a name, optionally followed by =value and split at the first
	/// '='. Flag names take no value, while преобразование, маска and округление need one, so a
	/// wrong arity falls to the default case and is rejected like an unknown name. An empty options
	/// string yields one empty entry and is rejected too.
	/// </summary>
	private void SetAttributes(ref Instruction instruction, string options)
	{
		foreach (var attribute in options.Split(',', StringSplitOptions.TrimEntries))
		{
			var parsed = attribute.Split('=', 2, StringSplitOptions.TrimEntries);
			switch (parsed[0])
			{
				case "lock" when parsed.Length == 1: instruction.HasLockPrefix = true; break;
				case "rep" when parsed.Length == 1: instruction.HasRepPrefix = true; break;
				case "repne" when parsed.Length == 1: instruction.HasRepnePrefix = true; break;
				case "xacquire" when parsed.Length == 1: instruction.HasXacquirePrefix = true; break;
				case "xrelease" when parsed.Length == 1: instruction.HasXreleasePrefix = true; break;
				case "обнуление" when parsed.Length == 1: instruction.ZeroingMasking = true; break;
				case "широковещание" when parsed.Length == 1: instruction.IsBroadcast = true; break;
				case "sae" when parsed.Length == 1: instruction.SuppressAllExceptions = true; break;
				case "вытеснение" when parsed.Length == 1: instruction.IsMvexEvictionHint = true; break;
				case "преобразование" when parsed.Length == 2:
					// TryParse ignores case but also accepts numeric text, so IsDefined refuses
					// numbers that name no MvexRegMemConv member.
					if (!Enum.TryParse(parsed[1], true, out MvexRegMemConv conversion) ||
						!Enum.IsDefined(conversion)) Reject("Неизвестное преобразование MVEX");
					instruction.MvexRegMemConv = conversion;
					break;
				case "маска" when parsed.Length == 2:
					var mask = ExactRegister(parsed[1]);
					// The range test relies on K0…K7 being consecutive in Iced's Register enum; k0
					// is outside the range.
					if (mask is < Iced.Intel.Register.K1 or > Iced.Intel.Register.K7) Reject("Маска должна быть регистром k1…k7");
					instruction.OpMask = mask;
					break;
				case "округление" when parsed.Length == 2:
					// Matching is case-sensitive, so any other text, including RN, maps to None
					// and is rejected just below.
					instruction.RoundingControl = parsed[1] switch
					{
						"rn" => RoundingControl.RoundToNearest,
						"rd" => RoundingControl.RoundDown,
						"ru" => RoundingControl.RoundUp,
						"rz" => RoundingControl.RoundTowardZero,
						_ => RoundingControl.None
					};
					if (instruction.RoundingControl == RoundingControl.None) Reject("Округление задаётся как rn, rd, ru или rz");
					break;
				default:
					Reject("Неизвестный атрибут инструкции «" + attribute + "»");
					break;
			}
		}
	}

	/// <summary>
	/// Matches a leading 8, 16, 32 or 64 and optional spaces only when '[' or a segment prefix such
	/// as fs: follows; the lookahead is not consumed, so for "32 [rax]" the match is "32 " and the
	/// remainder is "[rax]".
	/// </summary>
	[GeneratedRegex(@"^(8|16|32|64)\s*(?=\[|(?:[cdefgs]s):)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex ShortMemoryWidth();

	/// <summary>
	/// Text containing '[' is memory, with its width from ShortMemoryWidth or 0 when no prefix is
	/// given. An exact register name yields that register and its size in bytes times 8. Anything
	/// else comes back with no width and no register.
	/// </summary>
	private ShortOperand ShortOperandOf(string text)
	{
		if (text.Contains('['))
		{
			var width = ShortMemoryWidth().Match(text);
			return width.Success
				? new(text[width.Length..], true, int.Parse(width.Groups[1].Value, CultureInfo.InvariantCulture), default)
				: new(text, true, 0, default);
		}
		if (text.EndsWith('b') || text.EndsWith('B'))
		{
			var separateRegister = 0;
			// Accepts r8b…r15b in either case and rewrites it as r8l…r15l, e.g. "R10B" becomes
			// "r10l"; lengths 3–4 allow one or two digits.
			var separateBits = text.Length is >= 3 and <= 4 && (text[0] is 'R' or 'r') &&
				int.TryParse(text.AsSpan(1, text.Length - 2), out separateRegister) &&
				separateRegister is >= 8 and <= 15;
			if (separateBits) text = $"r{separateRegister}l";
		}
		if (!IsExactRegister(text)) return new(text, false, 0, default);
		var register = ExactRegister(text);
		if (!register.IsGPR()) Reject("Для короткой инструкции нужен целочисленный регистр x86-64");
		return new(text, false, register.GetSize() * 8, register);
	}

	private static bool IsShortShift(string mnemonic) => mnemonic is "rol" or "ror" or "rcl" or "rcr" or "shl" or
		"shr" or "sal" or "sar";

	private static bool IsShortUnary(string mnemonic) => mnemonic is "inc" or "dec" or "neg" or "not" or "mul" or
		"div" or "idiv";

	private static bool IsShortInteger(string mnemonic) => IsShortShift(mnemonic) || IsShortUnary(mnemonic) ||
		mnemonic is "add" or "adc" or "mov" or "xor" or "sub" or "sbb" or "and" or "cmp" or "or" or "test" or "imul";

	/// <summary>
	/// Splits only at commas outside [] and (), so "32 [rax+rbx*4], разность(a, b)" gives two
	/// fields. The last field is always added, so empty input gives one empty field, and a trailing
	/// comma gives an empty last field that callers reject through IsNullOrEmpty.
	/// </summary>
	private static string[] SplitShortOperands(string operands)
	{
		var fields = new List<string>();
		var start = 0;
		var depth = 0;
		for (var i = 0; i < operands.Length; i++) switch (operands[i])
		{
			case '[' or '(': depth++; break;
			case ']' or ')': depth--; break;
			case ',' when depth == 0:
				fields.Add(operands[start..i].Trim());
				start = i + 1;
				break;
		}
		fields.Add(operands[start..].Trim());
		return [.. fields];
	}

	private Code ShortIntegerForm(string mnemonic, string[] args)
	{
		// Only the first letter is upper-cased, matching Code member names such as Add_rm32_r32 or
		// Shl_rm64_CL.
		var name = char.ToUpperInvariant(mnemonic[0]) + mnemonic[1..];
		var shift = IsShortShift(mnemonic);
		var signed = mnemonic == "imul";
		if (IsShortUnary(mnemonic) || shift || signed)
		{
			var required = shift ? 2 : 1;
			// Shifts need exactly two operands and unary forms exactly one; only imul may take one
			// to three.
			if (args.Length < required || !signed && args.Length != required || args.Length > 3 ||
				args.Any(string.IsNullOrEmpty)) Reject("Недопустимое число операндов команды " + mnemonic);
			var destination = ShortOperandOf(args[0]);
			if (destination.Immediate) Reject("Ожидается целочисленный регистр или память");
			args[0] = destination.Text;
			if (signed && args.Length > 1)
			{
				var source = ShortOperandOf(args[1]);
				var width = destination.Bits;
				// A multi-operand imul needs a register destination of 16, 32 or 64 bits and a
				// non-immediate source whose width, when known, matches; memory without a prefix
				// has Bits 0 and passes.
				if (destination.Memory || width < 16 || source.Immediate || source.Bits != 0 && source.Bits != width)
					Reject("IMUL требует регистр 16, 32 или 64 бита и операнд той же ширины");
				args[1] = source.Text;
				if (args.Length == 2) return Enum.Parse<Code>($"Imul_r{width}_rm{width}");
				var raw = ShortImmediate(args[2], width) & WidthMask(width / 8);
				// A masked 32-bit value of 0xFFFFFFFF equals its low byte sign-extended, so imm8
				// is chosen and args[2] becomes 255, giving Imul_r32_rm32_imm8; 0x80 fails that
				// test and takes imm32.
				var immediateWidth = FitsSignedField(raw, width, 8) ? 8 : Math.Min(width, 32);
				if (width == 64 && !FitsSignedField(raw, width, 32)) Reject("Константа IMUL не представима со знаковым расширением из 32 бит");
				args[2] = (raw & WidthMask(immediateWidth / 8)).ToString(CultureInfo.InvariantCulture);
				return Enum.Parse<Code>($"Imul_r{width}_rm{width}_imm{immediateWidth}");
			}
			// This is reached by unary forms, shifts and one-operand imul, which all need a known
			// destination width.
			if (destination.Bits == 0) Reject("Укажите ширину записи в память, например 32 [rax]");
			if (!shift) return Enum.Parse<Code>($"{name}_rm{destination.Bits}");
			if (args[1].Equals("cl", StringComparison.OrdinalIgnoreCase)) return Enum.Parse<Code>($"{name}_rm{destination.Bits}_CL");
			var count = ShortImmediate(args[1], 8);
			if (count > 255) Reject("Число позиций сдвига должно быть от 0 до 255");
			args[1] = count.ToString(CultureInfo.InvariantCulture);
			// A count of exactly 1 uses the dedicated _1 form, so shl rax, 1 gives Shl_rm64_1; any
			// other count up to 255 uses imm8.
			return Enum.Parse<Code>($"{name}_rm{destination.Bits}_{(count == 1 ? "1" : "imm8")}");
		}
		if (args.Length != 2 || args.Any(string.IsNullOrEmpty)) Reject("Инструкция " + mnemonic + " ожидает два операнда");
		var left = ShortOperandOf(args[0]);
		var right = ShortOperandOf(args[1]);
		if (left.Immediate || left.Memory && right.Memory) Reject("Ожидаются регистр или память в качестве приёмника и не более одного операнда памяти");
		if (left.Bits != 0 && right.Bits != 0 && left.Bits != right.Bits) Reject("Разная ширина операндов x86-64");
		// Unprefixed memory takes its width from the other operand. When neither side has a width,
		// the error carries the location of the left operand's text.
		var bits = Math.Max(left.Bits, right.Bits);
		if (bits == 0) { var whole = TokenLocation(left.Text, false); throw new CompilationException("Укажите ширину записи в память, например 32 " + left.Text, whole.Name, whole.Line, whole.Column); }
		args[0] = left.Text;
		args[1] = right.Text;
		var move = mnemonic == "mov";
		var test = mnemonic == "test";
		if (!right.Immediate)
		{
			if (test && right.Memory) Reject("Операнд памяти команды test указывается первым");
			// A memory source selects the r, rm order and a register source the rm, r order, so
			// add rax, [rbx] gives Add_r64_rm64.
			return Enum.Parse<Code>(right.Memory ? $"{name}_r{bits}_rm{bits}" : $"{name}_rm{bits}_r{bits}");
		}
		var value = ShortImmediate(right.Text, bits) & WidthMask(bits / 8);
		int immediateBits = bits, shortRegister = bits;
		string form;
		if (!move)
		{
			// Outside mov and test, imm8 is used above 8 bits whenever the value sign-extends from
			// 8 bits, so add eax, 5 gives Add_rm32_imm8. test never gets imm8 above 8 bits.
			immediateBits = !test && bits > 8 && FitsSignedField(value, bits, 8) ? 8 : Math.Min(bits, 32);
			if (bits == 64 && !FitsSignedField(value, bits, 32))
				Reject("Константа " + mnemonic + " не представима со знаковым расширением из 32 бит");
			// Accumulator forms are named after the register, e.g. Add_EAX_imm32 for add eax,
			// 1000. They are taken for AL and AX whenever the destination is one of them, and for
			// EAX or RAX only when imm8 was not chosen.
			if (left.Register is Iced.Intel.Register.AL or Iced.Intel.Register.AX or Iced.Intel.Register.EAX or Iced.Intel.Register.RAX && (bits <= 16 || immediateBits != 8))
			{
				immediateBits = Math.Min(bits, 32);
				form = left.Register.ToString();
			}
			else form = "rm" + bits;
		}
		else if (bits == 64 && FitsSignedField(value, 64, 32))
		{
			// A mov to 64 bits whose value sign-extends from 32 bits uses Mov_rm64_imm32.
			immediateBits = 32;
			form = "rm64";
		}
		else
		{
			// Other mov values keep the full operand width: a 64-bit register gets Mov_r64_imm64,
			// smaller operands get an rm or r form with a same-sized immediate, and 64-bit memory
			// is rejected.
			if (bits == 64 && left.Memory) Reject("Константа MOV в память не представима со знаковым расширением из 32 бит");
			form = left.Memory ? "rm" + bits : "r" + bits;
		}
		// The stored text is the value masked to the chosen immediate width, so 0xFFFFFFFF with
		// imm8 becomes 255.
		args[1] = (value & WidthMask(immediateBits / 8)).ToString(CultureInfo.InvariantCulture);
		return Enum.Parse<Code>($"{name}_{form}_imm{immediateBits}");
	}

	/// <summary>
	/// Text starting with '(' or разность( is evaluated by ShortExpression and anything else by
	/// Value. The overflow check below applies only when the first character after any leading '+'
	/// is a digit, so names and text starting with '-' skip it.
	/// </summary>
	private ulong ShortImmediate(string text, int bits)
	{
		var signed = text.StartsWith('(') || text.StartsWith("разность(", StringComparison.Ordinal);
		var raw = signed ? ShortExpression(text) : Value(text);
		var value = SizedValue(raw, text, bits);
		var digits = text.AsSpan().TrimStart('+');
		if (value > WidthMask(bits / 8) && !digits.IsEmpty && char.IsAsciiDigit(digits[0]))
			Reject($"Значение «{text}» не помещается в {bits} бит");
		return value;
	}

	/// <summary>
	/// Sign-extends the low fieldBits of value to 64 bits, trims the result to operandBits and
	/// compares it with value, so value must already be masked to the operand width. For a 32-bit
	/// operand and an 8-bit field, 0xFFFFFF80 fits, but 0x80 does not because it extends to
	/// 0xFFFFFF80.
	/// </summary>
	private static bool FitsSignedField(ulong value, int operandBits, int fieldBits)
	{
		var shift = 64 - fieldBits;
		return (((long)(value << shift) >> shift) & (long)WidthMask(operandBits / 8)) == (long)value;
	}

	/// <summary>
	/// A recursive-descent evaluator in which the top level must be one atom, either a bracketed
	/// sum, a word or разность(label, label), and must consume all the text. So (1+2) is accepted
	/// while 1+2 is not. +/- bind looser than *, / and %, all operators are left-associative, and
	/// nesting stops at depth 32.
	/// </summary>
	private ulong ShortExpression(string expression)
	{
		var position = 0;
		// Peek skips whitespace and returns '\0' at the end of the text, which matches no operator
		// and ends the loops.
		char Peek() { while (position < expression.Length && char.IsWhiteSpace(expression[position])) position++; return position < expression.Length ? expression[position] : '\0'; }
		string Word() { Peek(); var first = position; while (position < expression.Length && (char.IsLetterOrDigit(expression[position]) || expression[position] is '.' or '_')) position++; if (position == first) Reject("Ожидается число, константа или имя метки"); return expression[first..position]; }
		void Expect(char expected) { if (Peek() != expected) Reject($"Ожидается «{expected}» в числовом выражении"); position++; }
		ulong Sum(int depth)
		{
			var value = Product(depth);
			while (Peek() is '+' or '-')
			{
				var sign = expression[position++]; var other = Product(depth);
				value = sign == '+' ? value + other : value - other;
			}
			return value;
		}
		ulong Product(int depth)
		{
			var value = Atom(depth);
			while (Peek() is '*' or '/' or '%')
			{
				var sign = expression[position++]; var other = Atom(depth);
				if (sign == '*') value *= other;
				else
				{
					// Division and remainder read both sides as signed 64-bit values; a zero
					// divisor and long.MinValue / -1, which would throw in C#, are rejected first.
					var left = (long)value; var right = (long)other;
					if (right == 0) Reject("Деление на ноль в числовом выражении");
					if (left == long.MinValue && right == -1) Reject("Переполнение при делении в числовом выражении");
					value = unchecked((ulong)(sign == '/' ? left / right : left % right));
				}
			}
			return value;
		}
		ulong Atom(int depth)
		{
			var sign = Peek(); var hasSign = sign is '+' or '-';
			if (hasSign) position++;
			if (Peek() == '(')
			{
				if (depth >= 32) Reject("Слишком глубокое числовое выражение");
				// For (10 - 3 * 2), Sum takes 10 and Product yields 3 * 2 = 6, giving 4; a leading
				// '-' negates the bracketed result.
				position++; var inner = Sum(depth + 1); Expect(')'); return sign == '-' ? 0 - inner : inner;
			}
			var name = Word();
			if (name == "разность" && Peek() == '(')
			{
				position++; var scopedFirst = ScopedLabel(Word()); Expect(','); var scopedSecond = ScopedLabel(Word()); Expect(')');
				// Both labels must already be in symbols and share a section; the result is
				// first.Offset minus second.Offset, negated after a leading '-'.
				if (!symbols.TryGetValue(scopedFirst, out var first)) Reject("Не найдена метка «" + scopedFirst + "»");
				if (!symbols.TryGetValue(scopedSecond, out var second) || first.Section != second.Section)
					Reject("Разность требует две уже объявленные метки в одной секции");
				var difference = first.Offset - second.Offset;
				return sign == '-' ? (ulong)(-difference) : (ulong)difference;
			}
			// A sign before a plain word reaches Value as a leading '-' on the text, and '+' is
			// dropped.
			return Value(sign == '-' ? "-" + name : name);
		}
		var result = Atom(0);
		// Leftover text means operators appeared outside a bracket, e.g. a+b instead of (a+b).
		if (position != expression.Length) Reject("Заключите всё выражение операнда в скобки");
		return result;
	}
}
