/*
 * Turns one source statement at a time into bytes, symbols and fixups, and builds DWARF line
 * tables for the finished code section. Parse is the entry point: it defines a label for a "name:"
 * line, then offers the statement to Directive, then to the assignment form, then to the command
 * switch. Numbers pass through Value and SizedValue so each literal is range-checked against its
 * destination width. The methods share assembler state: the current section, the open loop stack,
 * the bitmask of portable registers known to hold a value, constants, aliases and the listing that
 * DwarfLines later replays.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Garlavik;

sealed partial class Assembler
{
  ulong Value(string text)
  {
    // The whole text is looked up first, then again without its sign, so "-имя" negates a declared
    // constant before any digit parsing happens.
    if (constants.TryGetValue(text, out ulong result)) return result;
    bool negative = text.StartsWith('-');
    if (negative || text.StartsWith('+')) text = text[1..];
    if (!constants.TryGetValue(text, out result))
    {
      int radix = text.StartsWith("0x", StringComparison.Ordinal) ? 16
        : text.StartsWith("0b", StringComparison.Ordinal) ? 2 : 10;
      ReadOnlySpan<char> digits = radix == 10 ? text.AsSpan() : text.AsSpan(2);
      // A negative literal may reach 0x8000000000000000 so that -2^63 is accepted; anything larger
      // with a minus sign is rejected.
      if (!TryUnsigned(digits, radix, out result) || negative && result > 0x8000000000000000UL) Reject($"Некорректное число или необъявленная константа «{digits}»");
    }
    // Negation is two's complement on the unsigned value, e.g. "-0x10" gives 16 and then
    // 0xFFFFFFFFFFFFFFF0.
    return negative ? 0UL - result : result;
  }
  internal static bool TryUnsigned(ReadOnlySpan<char> digits, int radix, out ulong value)
  {
    value = 0;
    foreach (char character in digits)
    {
      int digit = character is >= '0' and <= '9' ? character - '0' : character >= 'a' && character <= 'f' ? character - 'a' + 10 : character >= 'A' && character <= 'F' ? character - 'A' + 10 : -1;
      // Overflow is caught before the multiply: value*radix+digit stays within ulong only while
      // value <= (Max-digit)/radix. A letter digit at or above the radix, such as 'a' in decimal,
      // also fails here.
      if (digit < 0 || digit >= radix || value > (ulong.MaxValue - (uint)digit) / (uint)radix) return false;
      value = value * (uint)radix + (uint)digit;
    }
    // An empty digit string, such as a bare "0x", parses as failure rather than zero.
    return !digits.IsEmpty;
  }
  ulong Sized(string text, int bits) => SizedValue(Value(text), text, bits);
  ulong SizedValue(ulong value, string text, int bits)
  {
    long signed = (long)value;
    // A value fits if it is below 2^bits unsigned, or if as a signed long it is negative and at
    // least -2^(bits-1). For 8 bits 255 and -128 pass while 256 and -129 fail. Width 64 skips the
    // test, since 1L<<64 would not give 2^64.
    if (bits != 64 && value >= (ulong)(1L << bits) && (signed >= 0 || signed < -(1L << (bits - 1)))) Reject($"Значение «{text}» не помещается в {bits} бит");
    return value;
  }
  bool Directive(string command, string rest)
  {
    // Function and structure directives get the first chance; only if neither claims the command
    // does the switch below run.
    if (FunctionDirective(command, rest) || StructureDirective(command, rest)) return true;
    switch (command)
    {
      case "код":
      case "данные":
        // Switching sections is refused inside an open loop or function so their labels and
        // register tracking stay in one section.
        if (rest.Length != 0 || loops.Count != 0 || function is not null) Reject("Смена секции требует отдельной строки вне цикла");
        section = command == "код" ? 0 : 1;
        break;
      case "точка":
        if (entry is not null || !Name().IsMatch(rest)) Reject("Укажите одну именованную точку входа");
        entry = rest;
        break;
      case "импорт":
        ParseImport(rest);
        break;
      case "секция":
        OpenNamedSection(rest);
        break;
      case "константа":
      case "регистр":
        Declare(command, rest);
        break;
      case "экспорт":
      case "внешний":
        if ((command == "экспорт" && !ObjectTarget) || !Name().IsMatch(rest)) Reject($"Ожидается «{command} имя» для объектной цели");
        (command == "экспорт" ? exports : externals).Add(rest);
        break;
      case "таблица_адресов":
        DeclareAddressTable(rest);
        break;
      case "указатели":
        DataPointers(rest);
        break;
      case "смещение":
        if (RiscV || Arm64 || section != 0 || !IsLabel(rest)) Reject("Ожидается «смещение метка» в секции кода x86-64");
        // Emits a four-byte placeholder that the Relative fixup for the label later fills in.
        Fix(FixupKind.Relative, rest);
        Integer(0, 4);
        break;
      case "байты": case "слова": case "полуслова": case "двойные":
      {
        int width = command == "байты" ? 1 : command == "полуслова" ? 2 : command == "слова" ? 4 : 8;
        string[] parts = rest.Split(',');
        // Each comma-separated item is range-checked against the element width, so "байты 300" is
        // rejected instead of truncated.
        for (int i = 0; i < parts.Length; i++) Integer(Sized(parts[i].Trim(), width * 8), width);
        break;
      }
      case "вещественные32":
      case "вещественные64":
        if (section == 0) Reject("Вещественные константы записываются в секции данных");
        foreach (string item in rest.Split(','))
        {
          if (command == "вещественные32")
          {
            // NaN and infinities are refused; the stored bytes are the raw IEEE 754 bit pattern of
            // the parsed value.
            if (!float.TryParse(item.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || !float.IsFinite(value)) Reject($"Ожидается конечное число IEEE 754 шириной 32 бита: «{item.Trim()}»");
            Integer(BitConverter.SingleToUInt32Bits(value), 4);
          }
          else
          {
            if (!double.TryParse(item.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value)) Reject($"Ожидается конечное число IEEE 754 шириной 64 бита: «{item.Trim()}»");
            Integer(BitConverter.DoubleToUInt64Bits(value), 8);
          }
        }
        break;
      case "текст":
        Emit(ParseText(rest));
        break;
      case "резерв": case "ровно":
        // Arguments beginning with "(" or "разность(" go through ShortExpression; anything else is
        // a plain number or constant.
        Reserve(command, rest.StartsWith('(') || rest.StartsWith("разность(", StringComparison.Ordinal) ? ShortExpression(rest) : Value(rest));
        break;
      default:
        return false;
    }
    return true;
  }
  void ParseImport(string rest)
  {
    if (buildOptions.Target is not ("win64" or "linux64")) Reject("Директива «импорт» доступна для win64 и linux64");
    // The expected shape is "alias = library!function"; without "=" or "!" the module array has
    // fewer than two parts and the check below rejects it.
    string[] parts = rest.Split('=', 2, StringSplitOptions.TrimEntries), module = parts.Length == 2 ? parts[1].Split('!', 2) : [];
    if (module.Length != 2 || !Name().IsMatch(parts[0]) || !(buildOptions.Target == "win64" ? LibraryName() : SharedObjectName()).IsMatch(module[0]) || !ExportName().IsMatch(module[1])) Reject("Ожидается «импорт имя = библиотека!Функция» с именем .dll или .so для выбранной цели");
    // Aliases must be unique because calls refer to an import only by its alias.
    if (imports.Exists(item => item.Alias == parts[0])) Reject($"Повторный импорт «{parts[0]}»");
    imports.Add(new(parts[0], module[0], module[1]));
  }
  void Declare(string command, string rest)
  {
    string[] parts = rest.Split('=', 2, StringSplitOptions.TrimEntries);
    if (parts.Length != 2 || !Name().IsMatch(parts[0])) Reject($"Ожидается «{command} имя = значение»");
    string name = parts[0];
    // A new name may not collide with a register or an existing constant, so operands stay
    // unambiguous between the two namespaces.
    if (TryRegister(name, out _)) Reject($"Имя «{name}» уже используется регистром");
    if (constants.ContainsKey(name)) Reject($"Имя «{name}» уже используется константой");
    if (command == "константа") constants.Add(name, Value(parts[1]));
    else aliases.Add(name, RequiredRegister(parts[1]));
  }
  void Reserve(string command, ulong count)
  {
    // Reservations are capped at 16 MiB; alignment must be a power of two from 1 to 4096, tested
    // with count&(count-1)==0.
    if (count > 0x1000000 || command == "ровно" && (count == 0 || count > 4096 || (count & (count - 1)) != 0)) Reject("Недопустимое число байтов или выравнивание");
    int bytes = (int)count;
    if (command == "ровно")
    {
      int before = Position.Offset;
      // The section remembers the largest alignment requested in it.
      alignment[section] = Math.Max(alignment[section], bytes);
      // Padding is the distance from the current offset to the aligned one; already aligned code
      // gives zero and falls through to the zero-byte path below, which then emits nothing.
      bytes = Align(before, bytes) - before;
      if (section == 0 && bytes != 0)
      {
        if (RiscV || Arm64)
        {
          // Fixed-width targets can only pad with whole four-byte instructions, so both the start
          // offset and the gap must be multiples of four.
          if (bytes % 4 != 0 || before % 4 != 0) Reject("Для выравнивания кода нужны целые четырёхбайтные инструкции");
        }
        for (int offset = 0; offset < bytes; offset += RiscV || Arm64 ? 4 : 1)
        {
          // 0xD503201F is the AArch64 NOP encoding; other targets emit their own NOP through Nop.
          if (Arm64) Integer(0xD503201F, 4);
          else Nop();
        }
        return;
      }
    }
    // A no-bits section only grows its recorded zero size, capped at 64 MiB in total, and writes
    // no bytes.
    if (IsNoBits(section))
    {
      NamedSection reservation = namedSections[section];
      if (bytes > 0x4000000 - reservation.ZeroSize) Reject("Размер секции превышает 64 МиБ");
      reservation.ZeroSize += bytes;
      return;
    }
    Emit(new byte[bytes]);
  }
  void Parse(string statement)
  {
    // A trailing colon on a valid label name defines that label and ends the statement.
    if (statement.EndsWith(':') && IsLabel(statement[..^1])) { Define(statement[..^1]); return; }
    (string command, string rest) = SplitCommand(statement);
    if (Directive(command, rest)) return;
    if (section != 0) Reject("Инструкции разрешены в секции «код»");
    // On RISC-V and AArch64 every instruction must start on a four-byte boundary, which data
    // emitted earlier in the code section could break.
    if ((RiscV || Arm64) && Position.Offset % 4 != 0) Reject("Инструкция должна быть выровнена на 4 байта");
    Match assignment = Assignment().Match(statement);
    if (assignment.Success)
    {
      string target = assignment.Groups[1].Value.Trim(), bracket = assignment.Groups[2].Value, source = assignment.Groups[3].Value.Trim();
      // A bracket in the target means a memory store; the text before the bracket, if any, is the
      // access width.
      int index = target.IndexOf('[');
      if (index >= 0)
      {
        StoreMemory(target[index..], target[..index].Trim(), bracket, source);
        return;
      }
      if (Arm64) ArmSet(target, bracket, source);
      else Set(target, bracket, source);
      return;
    }
    if (Arm64) { AssembleArm64(command, rest); return; }
    switch (command)
    {
      case "пока":
      {
        Register counter = ReadRegister(rest);
        // Serial makes the start and end labels unique per loop, and the loop captures the
        // defined-register mask as it was before the body.
        var loop = new Loop($"@start{++serial}", $"@end{serial}", defined);
        Define(loop.Start);
        // The loop test sits at the top: when the counter is zero control jumps past the body.
        Condition(counter, "==", "0", loop.End, false);
        loops.Push(loop);
        break;
      }
      case "конец":
        if (rest.Length != 0 || loops.Count == 0) Reject("Ожидается «конец» открытого цикла");
        Loop finishing = loops.Pop();
        Jump(finishing.Start, false);
        Define(finishing.End);
        // Restoring the saved mask forgets registers first set inside the body, because the body
        // may run zero times.
        defined = finishing.Defined;
        break;
      case "вызов": case "прыжок":
        if (!IsLabel(rest)) Reject("Ожидается глобальная метка или локальная метка .имя текущей функции");
        Jump(rest, command == "вызов");
        break;
      case "вызов_импорта":
        if (buildOptions.Target is not ("win64" or "linux64") || !Name().IsMatch(rest)) Reject("Ожидается «вызов_импорта имя» для win64 или linux64");
        // FF 15 is the x86-64 indirect call through a RIP-relative address; the Import fixup fills
        // the following four bytes.
        Emit([0xFF, 0x15]);
        Fix(FixupKind.Import, rest);
        Integer(0, 4);
        break;
      case "инструкция":
        if (RiscV) RiscVInstruction(rest);
        else X64Instruction(rest);
        break;
      case "если": case "если_знак":
      {
        Match comparison = Comparison().Match(rest);
        if (!comparison.Success || !IsLabel(comparison.Groups[4].Value)) Reject($"Ожидается «{command} регистр сравнение операнд метка»");
        Condition(ReadRegister(comparison.Groups[1].Value), comparison.Groups[2].Value, comparison.Groups[3].Value, comparison.Groups[4].Value, command == "если_знак");
        break;
      }
      case "выход":
      {
        Register value = ReadRegister(rest);
        // The value is copied into register id 10 on RISC-V, id 0 elsewhere, at the value's own
        // width, before returning.
        Copy(new Register(RiscV ? 10 : 0, value.Bits), value);
        Ret();
        break;
      }
      case "пусто": case "возврат": case "ловушка": case "система":
        if (rest.Length != 0) Reject($"У команды «{command}» нет операндов");
        Simple(command);
        break;
      case "из_стека":
      {
        Register target = RequiredRegister(rest);
        Indirect(command, target);
        // Popping into a register counts as giving it a value.
        Mark(target);
        break;
      }
      case "в_стек": case "косвенно": case "вызов_по":
        Indirect(command, ReadRegister(rest));
        break;
      default:
        Reject($"Неизвестная команда «{command}»");
        break;
    }
  }
  /// <summary>
  /// Catches a Latin "p" followed by 0–3, which looks like a Cyrillic portable register name.
  /// </summary>
  bool ConfusedPortableName(string name) => !Arm64 && name is ['p', >= '0' and <= '3'];
  CompilationException LatinRegister(string name, bool first = false)
  {
    Location at = TokenLocation(name, first);
    return new($"Латинская p в имени регистра. Используйте кириллическую «р» в «р{name[1]}»", at.Name, at.Line, at.Column);
  }
  Register RequiredRegister(string name, bool first = false)
  {
    if (RealMode) Reject("В режиме x16 используйте машинные команды через «инструкция»");
    Register register;
    if (!TryRegister(name, out register))
    {
      if (ConfusedPortableName(name)) throw LatinRegister(name, first);
      Reject($"Неизвестный регистр «{name}»");
    }
    // On i386 only the eight 32-bit registers are accepted here.
    if (X86 && (register.Id >= 8 || register.Bits != 32)) Reject($"Для этой команды i386 нужен 32-битный регистр EAX–EDI, получен «{name}»");
    return register;
  }
  Register ReadRegister(string name, bool first = false)
  {
    Register register = RequiredRegister(name, first);
    int index = PortableIndex(register);
    // Reading a 32-bit portable register (р0–р3, or an alias of one) before it was set is rejected
    // unless the current function supplies it as a value.
    if (!(function?.Values.ContainsKey(name) ?? false) && register.Bits == 32 && index is >= 0 and < 4 && (name.StartsWith('р') || aliases.ContainsKey(name)) && (defined & 1 << index) == 0) Reject($"Регистр «{name}» ещё не задан");
    return register;
  }
  /// <summary>
  /// Portable index 0–3 maps to register ids 10–13 on RISC-V and 8–11 otherwise; other registers
  /// give an index outside 0–3 and are not tracked.
  /// </summary>
  int PortableIndex(Register register) => register.Id - (RiscV ? 10 : 8);
  void Mark(Register register)
  {
    int index = PortableIndex(register);
    if (index is >= 0 and < 4) defined |= 1 << index;
  }
  void StoreMemory(string address, string width, string op, string source)
  {
    if (op != "<-") Reject("Запись в память использует «<-»");
    // The width may appear before the bracket or as the first word of the source, as in "[адрес]
    // <- слово р1".
    if (width.Length == 0)
    {
      (string parsedWidth, string parsedSource) = SplitCommand(source);
      width = parsedWidth;
      source = parsedSource;
    }
    // After the width is removed, the source must be exactly one token.
    if (source.Length == 0 || source.Any(char.IsWhiteSpace)) Reject("Укажите размер доступа один раз и один регистр-источник");
    if (Arm64)
    {
      ArmMemory(address, width, ArmRegister(source), false);
      return;
    }
    Memory(false, MemoryOperand().Match(address), width, ReadRegister(source));
  }
  void Set(string destination, string op, string source)
  {
    // Plain assignment may target an unset register; compound operators read the target first, so
    // it must already be set.
    Register target = op == "<-" ? RequiredRegister(destination, true) : ReadRegister(destination, true);
    (string width, string address) = SplitCommand(source);
    if (op == "<-" && source.StartsWith('&'))
    {
      string functionName = source[1..].Trim();
      if (!IsLabel(functionName)) Reject("Ожидается метка после &");
      LoadAddress(target, functionName);
    }
    else if (op == "<-" && address.StartsWith('[')) Memory(true, MemoryOperand().Match(address), width, target);
    else if (TryRegister(source, out _))
    {
      Register value = ReadRegister(source);
      if (op == "<-") Copy(target, value); else Arithmetic(target, op, value, false);
    }
    else
    {
      // A Latin-p name that is not a declared constant is reported as a mistyped register instead
      // of a missing constant.
      if (ConfusedPortableName(source) && !constants.ContainsKey(source)) throw LatinRegister(source);
      // Immediates are range-checked against the target's width before loading or arithmetic.
      if (op == "<-") LoadConstant(target, Sized(source, target.Bits)); else Arithmetic(target, op, default, true, Sized(source, target.Bits));
    }
    Mark(target);
  }
  byte[] ParseText(string text)
  {
    if (!text.StartsWith('"')) Reject("Ожидается строка в двойных кавычках");
    if (text.Length < 2 || !text.EndsWith('"')) Reject("Некорректный строковый литерал");
    List<byte> bytes = new();
    Span<byte> encoded = stackalloc byte[4];
    for (int i = 1; i < text.Length - 1; i++)
    {
      // An unescaped quote inside the literal would end it early, so it is rejected.
      if (text[i] == '"') Reject("Некорректный строковый литерал");
      if (text[i] != '\\')
      {
        if (!Rune.TryGetRuneAt(text, i, out Rune rune)) Reject("Некорректный символ Unicode");
        bytes.AddRange(encoded[..rune.EncodeToUtf8(encoded)]);
        // Surrogate pairs occupy two UTF-16 chars; skipping the extra one keeps the next iteration
        // on a fresh character.
        i += rune.Utf16SequenceLength - 1;
        continue;
      }
      if (++i >= text.Length - 1) Reject("Некорректный строковый литерал");
      char escape = text[i];
      int simple = escape switch
      {
        'a' => 7, 'b' => 8, 'f' => 12, 'n' => 10, 'r' => 13, 't' => 9, 'v' => 11, '\\' => 92, '"' => 34, _ => -1
      };
      if (simple >= 0) { bytes.Add((byte)simple); continue; }
      bool octal = escape is >= '0' and <= '7';
      int length = escape switch { 'u' => 4, 'U' => 8, 'x' => 2, _ => octal ? 3 : 0 };
      // For octal the escape character is itself the first of three digits, so "\101" reads "101"
      // and gives byte 65.
      int begin = octal ? i : i + 1;
      if (length == 0 || begin + length > text.Length - 1) Reject("Некорректная escape-последовательность");
      if (!TryUnsigned(text.AsSpan(begin, length), octal ? 8 : 16, out ulong code)) Reject("Некорректная escape-последовательность");
      if (octal || escape == 'x')
      {
        if (code > 255) Reject("Байтовая escape-последовательность выходит за 8 бит");
        bytes.Add((byte)code);
      }
      else
      {
        if (!Rune.TryCreate((int)code, out Rune runeCode) || code > 0x10FFFF) Reject("Некорректный символ Unicode");
        bytes.AddRange(encoded[..runeCode.EncodeToUtf8(encoded)]);
      }
      // Leaves i on the last consumed digit; the loop increment moves past it.
      i = begin + length - 1;
    }
    return bytes.ToArray();
  }
  DwarfSections DwarfLines()
  {
    // Only non-generated code spans with at least one byte enter the line table; file numbers
    // start at 1 in order of first appearance.
    ListingSpan[] code = listing.Where(item => item.At.Section == 0 && item.Length > 0 && !item.Where.Generated).ToArray();
    string[] files = code.Select(item => item.Where.Name).Distinct(StringComparer.Ordinal).ToArray();
    Dictionary<string, int> fileNumbers = files.Select((name, index) => (name, index + 1)).ToDictionary(item => item.name, item => item.Item2, StringComparer.Ordinal);
    // Abbreviation 1: DW_TAG_compile_unit without children: name, comp_dir,
    // stmt_list, low_pc, high_pc.
    byte[] abbreviations = [1, 0x11, 0, 3, 8, 0x1B, 8, 0x10, 0x17, 0x11, 1, 0x12, 6, 0, 0, 0];
    using MemoryStream infoStream = new();
    using (BinaryWriter info = new(infoStream))
    {
      // The .debug_info unit header holds a length patched below, DWARF version 4, an abbreviation
      // offset set by relocation and an eight-byte address size.
      info.Write(0);
      info.Write((ushort)4);
      info.Write(0);
      info.Write((byte)8);

      info.Write((byte)1);
      WriteString(info, files.FirstOrDefault() ?? "база");
      WriteString(info, Environment.CurrentDirectory.Replace('\\', '/'));
      int stmtListPatch = (int)infoStream.Position;
      info.Write(0);
      int lowPcPatch = (int)infoStream.Position;
      info.Write(0L);
      // high_pc uses a four-byte data form, so it is the code length, not an end address.
      info.Write(sections[0].Count);
      byte[] debugInfo = infoStream.ToArray();
      // The unit length excludes its own four bytes.
      Put32(debugInfo, 0, debugInfo.Length - 4);
      using MemoryStream lineStream = new();
      using BinaryWriter line = new(lineStream);
      line.Write(0);
      line.Write((ushort)4);
      line.Write(0);
      // Header fields: minimum instruction length 1, one operation per instruction, default
      // is_stmt true, line_base -5, line_range 14, opcode_base 13; the next twelve bytes are the
      // operand counts of standard opcodes 1–12.
      line.Write(new byte[] { 1, 1, 1, 0xFB, 14, 13 });
      line.Write(new byte[] { 0, 1, 1, 1, 1, 0, 0, 0, 1, 0, 0, 1 });
      line.Write((byte)0);
      foreach (string name in files)
      {
        WriteString(line, name.Replace('\\', '/'));
        // Each file uses directory 0 with unknown time and size.
        line.Write(new byte[] { 0, 0, 0 });
      }
      line.Write((byte)0);
      int headerEnd = (int)lineStream.Position;
      // Extended opcode DW_LNE_set_address with eight address bytes, left zero for the relocation
      // to fill.
      line.Write(new byte[] { 0, 9, 2 });
      int setAddressPatch = (int)lineStream.Position;
      line.Write(0L);
      int pc = 0, currentLine = 1, currentColumn = 0, currentFile = 1;
      void AdvancePc(int position)
      {
        if (position == pc) return;
        line.Write((byte)2);
        // DW_LNS_advance_pc takes an unsigned delta; spans appear in listing order, so the offset
        // is expected not to go backwards.
        WriteLeb(line, position - pc, signed: false);
        pc = position;
      }
      foreach (ListingSpan item in code)
      {
        int targetFile = fileNumbers[item.Where.Name];
        if (targetFile != currentFile)
        {
          line.Write((byte)4);
          WriteLeb(line, targetFile, signed: false);
          currentFile = targetFile;
        }
        AdvancePc(item.At.Offset);
        if (item.Where.Line != currentLine)
        {
          line.Write((byte)3);
          WriteLeb(line, item.Where.Line - currentLine, signed: true);
          currentLine = item.Where.Line;
        }
        if (item.Where.Column != currentColumn)
        {
          line.Write((byte)5);
          WriteLeb(line, item.Where.Column, signed: false);
          currentColumn = item.Where.Column;
        }
        // DW_LNS_copy appends a row for the current file, address, line and column.
        line.Write((byte)1);
      }
      AdvancePc(sections[0].Count);
      // After advancing to the end of the code, DW_LNE_end_sequence closes the sequence.
      line.Write(new byte[] { 0, 1, 1 });
      byte[] debugLine = lineStream.ToArray();
      Put32(debugLine, 0, debugLine.Length - 4);
      // header_length counts from just after itself: the 4-byte length, 2-byte version and 4-byte
      // header_length make 10.
      Put32(debugLine, 6, headerEnd - 10);
      // Each relocation tuple is offset, symbol index and type; offset 6 in .debug_info is the
      // abbreviation offset field.
      return new(abbreviations, debugInfo, debugLine,
        Relocations((6, 3, 10), (stmtListPatch, 4, 10), (lowPcPatch, 1, 1)),
        Relocations((setAddressPatch, 1, 1)));
    }
  }
  static void WriteString(BinaryWriter writer, string value)
  {
    writer.Write(Encoding.UTF8.GetBytes(value));
    writer.Write((byte)0);
  }
  static void WriteLeb(BinaryWriter writer, int value, bool signed)
  {
    while (true)
    {
      int chunk = value & 0x7F;
      value >>= 7;
      // Signed encoding stops once the remaining bits are only sign extension of bit 6: -1 encodes
      // as 0x7F, while 64 needs 0xC0 0x00. Unsigned 300 encodes as 0xAC 0x02.
      bool done = signed
        ? (value == 0 && (chunk & 0x40) == 0) || (value == -1 && (chunk & 0x40) != 0)
        : value == 0;
      writer.Write((byte)(done ? chunk : chunk | 0x80));
      if (done) break;
    }
  }
  static byte[] Relocations(params (int Offset, int Symbol, int Type)[] entries)
  {
    // Each entry has the 24-byte Elf64_Rela layout: offset, then symbol<<32 | type, then an addend
    // left zero.
    byte[] result = new byte[entries.Length * 24];
    for (int i = 0; i < entries.Length; i++)
    {
      (int offset, int symbol, int type) = entries[i];
      Put64(result, i * 24, offset);
      Put64(result, i * 24 + 8, (long)symbol << 32 | (uint)type);
    }
    return result;
  }
}
