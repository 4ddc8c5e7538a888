/*
 * Builds a 64-bit Mach-O relocatable object for ARM64 targets from the assembled sections, symbols
 * and fixups. It also handles the source directives for named ELF/COFF data sections, data
 * pointers, file inclusion, macros and assembly-time repeats. MachObject lays out the header, load
 * commands, code, data, relocations, symbol table and string table in one byte array. It patches
 * local jumps in place and turns other references into relocations. Macro and repeat expansion
 * both rewrite statement text through MacroToken and feed it back to ProcessStatements one depth
 * deeper. They share macroSerial, so each expansion gets distinct local label names.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
namespace Garlavik;
sealed partial class Assembler {
    /// <summary>
    /// True only for object targets when the reference names an unknown label or a label outside
    /// section 0, the code section. A reference to a code label in an object build, or any
    /// reference in other targets, yields false.
    /// </summary>
    bool NeedsLinker(Fixup reference) => buildOptions.Target.EndsWith("-obj", StringComparison.Ordinal) &&
        (!symbols.TryGetValue(reference.Name, out var symbol) || symbol.Section != 0);
    byte[] MachObject(int entry) {
        // Byte sizes of the Mach-O header, load commands and table entries; every offset below is
        // computed from them, so they must match the layouts written.
        const int MachHeaderSize = 32, Segment64Size = 72, SectionCommandSize = 80, SymtabCommandSize = 24,
                  DynamicSymtabCommandSize = 80, BuildVersionCommandSize = 24, RelocationSize = 8, SymbolSize = 16;
        const int SegmentCommand = 0x19, SymtabCommand = 0x2, DynamicSymtabCommand = 0xb, BuildVersionCommand = 0x32;
        // Relocation type numbers, shifted into the top four bits of each relocation's info word.
        const int Branch26 = 2, Page21 = 3, PageOffset12 = 4;
        // Flag bits of the relocation info word; a length field of 2 means 2^2 = 4 bytes, the size
        // of one ARM64 instruction.
        const int PcRelative = 1 << 24, FourByteLength = 2 << 25, ExternalRelocation = 1 << 27;
        const int SectionSymbol = 0xe, ExternalSymbol = 0x1;
        const int PlatformMacOs = 1, PlatformIos = 2, PlatformIosSimulator = 7;
        ImageLayout layout = default;
        // A data section is emitted when it has bytes or when some label points into it, even if
        // it is empty.
        var hasData = sections[1].Count != 0 || symbols.Values.Any(item => item.Section == 1);
        // One section entry for text, plus one for data; with data that is 72 + 2 * 80 = 232
        // bytes.
        var segmentSize = Segment64Size + (hasData ? 2 : 1) * SectionCommandSize;
        var loadCommandsSize = segmentSize + SymtabCommandSize + DynamicSymtabCommandSize + BuildVersionCommandSize;
        var textAlignment = Math.Max(4, alignment[0]);
        var dataAlignment = Math.Max(4, alignment[1]);
        // Aligned to the larger alignment, at least 4, so data stays aligned after the code
        // padding; with data, 32 + 232 + 24 + 80 + 24 = 392 rounds up to 400 for alignment 16.
        layout.textStart = Align(MachHeaderSize + loadCommandsSize, Math.Max(textAlignment, dataAlignment));
        // Padding the code to the data alignment puts data at address textLength, which the data
        // section entry and data symbol values below rely on.
        var textLength = hasData ? Align(sections[0].Count, dataAlignment) : sections[0].Count;
        layout.relocationStart = Align(layout.textStart + textLength + sections[1].Count, 8);
        var internalSymbols = new Dictionary<string, MachSymbol>(StringComparer.Ordinal);
        var exportSymbols = new Dictionary<string, MachSymbol>(StringComparer.Ordinal);
        var externalSymbols = new Dictionary<string, MachSymbol>(StringComparer.Ordinal);
        // With no declared exports, one global symbol at the entry offset is made: main for the
        // macOS target, garlavik otherwise. Each exported name gets a leading underscore.
        if (exports.Count == 0) {
            var name = buildOptions.Target == "macos-arm64-obj" ? "main" : "garlavik";
            exportSymbols.Add(name, new(name, "_" + name, new Address(0, entry), true));
        }
        foreach (var name in exports) {
            // Each export must be a defined label; a name exported twice makes Dictionary.Add
            // throw.
            if (!symbols.TryGetValue(name, out var symbol)) throw MissingLabel(name);
            exportSymbols.Add(name, new(name, "_" + name, symbol, true));
        }
        // An external name is rejected if it is defined locally, exported or listed twice; TryAdd
        // catches the repeat.
        foreach (var name in externals)
            if (symbols.ContainsKey(name) || exportSymbols.ContainsKey(name) ||
                !externalSymbols.TryAdd(name, new(name, "_" + name, null, true)))
                Reject($"Повторный внешний символ «{name}»");
        // Локальные переходы исправляются сразу; остальные ссылки становятся релокациями ARM64.
        layout.relocations = new();
        // where is set per fixup so Reject reports that fixup's source location, and it is reset
        // after the loop.
        foreach (var fixup in fixups) {
            where = fixup.Where;
            var known = symbols.TryGetValue(fixup.Name, out var target);
            // A jump to a known label is patched now with the byte distance from fixup to target,
            // so the target must lie inside the emitted code.
            if (IsJump(fixup.Kind) && known) {
                if (target.Section != 0 || target.Offset >= sections[0].Count) Reject("Переход ARM64 должен вести в код");
                PatchArm64(CollectionsMarshal.AsSpan(sections[0]), fixup, target.Offset - fixup.At.Offset);
                continue;
            }
            // Conditional branches get no relocation type here, so they must reach a local label.
            if (fixup.Kind == FixupKind.ArmCondition) Reject("Условный переход ARM64 требует локальной метки");
            MachSymbol symbol;
            // An exported label reuses its global symbol only when the addresses match. Otherwise
            // a local symbol named ltmp plus a running index is made once per label and shared by
            // later references; an unknown name must be a declared external.
            if (known && exportSymbols.TryGetValue(fixup.Name, out var exported) && exported.Address == target) symbol = exported;
            else if (known) {
                if (!internalSymbols.TryGetValue(fixup.Name, out symbol!))
                    internalSymbols.Add(fixup.Name, symbol = new(fixup.Name, $"ltmp{internalSymbols.Count}", target, false));
            } else if (!externalSymbols.TryGetValue(fixup.Name, out symbol!)) throw MissingLabel(fixup.Name);
            // Any fixup kind other than these three reaching this point is an internal error.
            var type = fixup.Kind switch {
                FixupKind.ArmBranch => Branch26,
                FixupKind.ArmPage => Page21,
                FixupKind.ArmPageOffset => PageOffset12,
                _ => throw new InvalidOperationException("Неизвестная релокация ARM64")
            };
            layout.relocations.Add((fixup, symbol, type));
        }
        where = default;
        // The string table starts with a zero byte, so offset 0 means no name and the first real
        // name sits at offset 1.
        var strings = new List<byte>(1) { 0 };
        // Symbols are ordered locals, then defined globals, then undefined ones, matching the
        // three ranges the dynamic symbol table command declares; 2 locals, 1 export and 1
        // external get indexes 0–1, 2 and 3.
        var orderedSymbols = internalSymbols.Values.Concat(exportSymbols.Values).Concat(externalSymbols.Values).ToArray();
        var symbolIndexes = orderedSymbols.Select((symbol, index) => (symbol, index)).ToDictionary(item => item.symbol, item => item.index);
        // After the relocations come the 8-byte relocation entries, the 16-byte symbol entries,
        // and then the string table padded to 4 bytes.
        var symbolStart = layout.relocationStart + layout.relocations.Count * RelocationSize;
        var stringStart = symbolStart + orderedSymbols.Length * SymbolSize;
        var stringOffsets = new int[orderedSymbols.Length];
        // Records each name's offset in the string table before appending its UTF-8 bytes and
        // terminating zero.
        for (var x = 0; x < orderedSymbols.Length; x++) {
            stringOffsets[x] = strings.Count;
            strings.AddRange(Encoding.UTF8.GetBytes(orderedSymbols[x].Name));
            strings.Add(0);
        }
        layout.image = new byte[stringStart + Align(strings.Count, 4)];
        // The load command count of 4 matches the segment, symbol table, dynamic symbol table and
        // build version commands written below; fields left unwritten stay zero.
        Put32(layout.image, 0, unchecked((int)0xfeedfacf)); Put32(layout.image, 4, 0x0100000c);
        Put32(layout.image, 12, 1); Put32(layout.image, 16, 4);
        Put32(layout.image, 20, loadCommandsSize);
        var command = MachHeaderSize;
        // The VM size and file size both cover code plus data, and the file offset is textStart;
        // the segment name and VM address stay zero, and both protection fields get the same
        // value.
        Put32(layout.image, command + 0, SegmentCommand);
        Put32(layout.image, command + 4, segmentSize);
        Put64(layout.image, command + 32, textLength + sections[1].Count);
        Put64(layout.image, command + 40, layout.textStart);
        Put64(layout.image, command + 48, textLength + sections[1].Count);
        Put32(layout.image, command + 56, 7);
        Put32(layout.image, command + 60, 7);
        Put32(layout.image, command + 64, hasData ? 2 : 1);
        // Только инструкции и некоторые инструкции.
        WriteSegmentEntry(command + Segment64Size, "__text"u8, "__TEXT"u8, 0, sections[0].Count,
                          textAlignment, 0x80000400u, ref layout);
        // The data section entry follows the text entry and starts at address textLength, past the
        // padding added to the code.
        if (hasData)
            WriteSegmentEntry(command + Segment64Size + SectionCommandSize, "__data"u8, "__DATA"u8, textLength,
                              sections[1].Count, dataAlignment, 0u, ref layout);
        command += segmentSize;
        Put32(layout.image, command + 0, SymtabCommand);
        Put32(layout.image, command + 4, SymtabCommandSize);
        // Symbol table offset and count, then string table offset and padded size.
        Put32(layout.image, command + 8, symbolStart);
        Put32(layout.image, command + 12, orderedSymbols.Length);
        Put32(layout.image, command + 16, stringStart);
        Put32(layout.image, command + 20, Align(strings.Count, 4));
        command += SymtabCommandSize;
        Put32(layout.image, command + 0, DynamicSymtabCommand);
        Put32(layout.image, command + 4, DynamicSymtabCommandSize);
        // The first-local index at offset 8 stays zero because locals come first; each following
        // pair gives the start and count of defined globals and undefined symbols.
        Put32(layout.image, command + 12, internalSymbols.Count); // local symbols
        Put32(layout.image, command + 16, internalSymbols.Count); // first defined external
        Put32(layout.image, command + 20, exportSymbols.Count);   // defined externals
        Put32(layout.image, command + 24, internalSymbols.Count + exportSymbols.Count); // first undefined
        Put32(layout.image, command + 28, externalSymbols.Count);
        command += DynamicSymtabCommandSize;
        Put32(layout.image, command + 0, BuildVersionCommand);
        Put32(layout.image, command + 4, BuildVersionCommandSize);
        // Any target other than macos-arm64-obj and ios-arm64-obj falls to the iOS simulator
        // platform.
        var platform = buildOptions.Target == "macos-arm64-obj" ? PlatformMacOs :
                       buildOptions.Target == "ios-arm64-obj" ? PlatformIos :
                       PlatformIosSimulator;
        Put32(layout.image, command + 8, platform);
        // The major version sits in the upper 16 bits: 11 << 16 = 0x000B0000 is 11.0.0. The same
        // value fills both the minimum OS and SDK fields.
        var minimum = (platform == PlatformMacOs ? 11 : 15) << 16; // минимальная версия системы и SDK
        Put32(layout.image, command + 12, minimum);
        Put32(layout.image, command + 16, minimum);
        // Code goes at textStart and data at textStart + textLength; padding bytes stay zero from
        // the new array.
        sections[0].CopyTo(layout.image, layout.textStart);
        sections[1].CopyTo(layout.image, layout.textStart + textLength);
        var relocationStart = layout.relocationStart;
        // Relocations are written in descending fixup offset. Info example: symbol index 3 with
        // Branch26 gives 3 | 1<<24 | 2<<25 | 1<<27 | 2<<28 = 0x2D000003; PageOffset12 omits the
        // PC-relative bit.
        foreach (var (fixup, symbol, type) in layout.relocations.OrderByDescending(item => item.Item1.At.Offset)) {
            Put32(layout.image, relocationStart, fixup.At.Offset);
            Put32(layout.image, relocationStart + 4, symbolIndexes[symbol] |
                (type == PageOffset12 ? 0 : PcRelative) | FourByteLength | ExternalRelocation |
                type << 28);
            relocationStart += RelocationSize;
        }
        // Each entry holds the name offset and a type byte: section-defined for symbols with an
        // address, plus the external bit for globals. It also holds a 1-based section number and
        // the address; a data label at offset 8 with textLength 64 gets section 2 and value 72.
        // Undefined externals keep section and value 0.
        for (var x = 0; x < orderedSymbols.Length; x++) {
            var symbol = orderedSymbols[x];
            var symbolEntry = symbolStart + x * SymbolSize;
            Put32(layout.image, symbolEntry, stringOffsets[x]);
            layout.image[symbolEntry + 4] = (byte)((symbol.Address is null ? 0 : SectionSymbol) |
                                                  (symbol.Global ? ExternalSymbol : 0));
            if (symbol.Address is Address address) {
                layout.image[symbolEntry + 5] = (byte)(address.Section + 1);
                Put64(layout.image, symbolEntry + 8, address.Offset + (address.Section == 0 ? 0 : textLength));
            }
        }
        strings.CopyTo(layout.image, stringStart);
        return layout.image;
    }
    /// <summary>
    /// A quoted name starting with a dot, optionally followed by a kind word and an alignment;
    /// group 2 being present marks a full declaration.
    /// </summary>
    [GeneratedRegex("""^"(\.[A-Za-z0-9_.$-]+)"(?:\s*,\s*([\p{L}_]+)\s*,\s*(\S+))?$""", RegexOptions.CultureInvariant)] private static partial Regex NamedSectionPattern();
    /// <summary>
    /// A label token with an optional + or - and an addend, as in "buf + 16".
    /// </summary>
    [GeneratedRegex(@"^([^\s+-]+)(?:\s*([+-])\s*(\S+))?$", RegexOptions.CultureInvariant)] private static partial Regex DataPointerPattern();
    // Именованные секции данных объектов ELF и COFF.
    bool IsNoBits(int index) => namedSections.TryGetValue(index, out var section) && section.Type == ElfSectionType.NoBits;
    /// <summary>
    /// Selects a named ELF or COFF section, creating it on first declaration. A reopen must give
    /// only the name; a new one needs kind and alignment. Each new section appends to sections and
    /// alignment at the same index and is recorded in namedSectionIds and namedSections.
    /// </summary>
    void OpenNamedSection(string declaration) {
        var windows = buildOptions.Target == "win64-obj";
        if (!windows && buildOptions.Target != "linux64-obj") Reject($"Именованные секции доступны в объектах linux64-obj и win64-obj");
        if (function is not null || loops.Count > 0) Reject($"Секция объявляется вне функции и цикла");
        var match = NamedSectionPattern().Match(declaration);
        if (!match.Success) Reject($"Ожидается «секция \".имя\", вид, выравнивание»");
        var name = match.Groups[1].Value;
        // Only COFF names may contain '$', as in .CRT$XCU.
        if (!windows && name.Contains('$')) Reject($"Имя секции содержит недопустимый символ");
        var referenced = match.Groups[2].Success;
        if (namedSectionIds.TryGetValue(name, out var existing)) {
            if (referenced) Reject($"При повторном открытии секции укажите её имя");
            section = existing; return;
        }
        if (!referenced) Reject($"Для новой секции укажите её вид и выравнивание");
        // Компилятор всегда знает эти имена и собирает разделы иным путём;
        // открытие их как пользовательских секций сделало бы вывод неверно
        // связанным и непереносимым.
        var reserved = name is ".text" or ".data" or ".tbss" or ".rodata" or ".symtab" or ".strtab" or
                              ".bss" or ".tdata" or ".group" or ".shstrtab" or ".note.GNU-stack" ||
                       name.StartsWith(".rel", StringComparison.Ordinal) ||
                       name.StartsWith(".debug_", StringComparison.Ordinal) ||
                       (windows && (
                            name is ".rdata" or ".pdata" or ".xdata" or
                                    ".debug$S" or ".debug$T"
                        ));
        if (reserved) Reject($"Это имя предназначено для секции, создаваемой компилятором");
        var typeName = match.Groups[2].Value;
        var type = typeName switch {
            "данные" or "константы" => ElfSectionType.ProgBits,
            "нулевые_данные" => ElfSectionType.NoBits,
            "инициализация" => ElfSectionType.InitArray,
            _ => ElfSectionType.Null
        };
        if (type == 0) Reject($"Укажите данные, константы, нулевые_данные или инициализация");
        // Power-of-two check: 16 & 15 = 0 passes, 12 & 11 = 8 is rejected, as are 0 and 8192.
        var align = Value(match.Groups[3].Value);
        if (align == 0 || align > 4096 || (align & (align - 1)) != 0)
            Reject($"Выравнивание требует степень двойки от 1 до 4096");
        // Initializer names and kind are tied both ways. .CRT$XCU on Windows, or .init_array and
        // its dotted-suffix forms elsewhere, must use the initialization kind, which is allowed
        // nowhere else, with alignment of at least 8.
        var initializer = windows ? name == ".CRT$XCU" :
                          name == ".init_array" || name.StartsWith(".init_array.", StringComparison.Ordinal);
        if (initializer != (type == ElfSectionType.InitArray) || (type == ElfSectionType.InitArray && align < 8))
            Reject($"Секция {(windows ? ".CRT$XCU" : ".init_array")} требует вид «инициализация» и выравнивание от 8 байт");
        // At most 8192 named sections per object.
        if (namedSections.Count == 8192) Reject($"Слишком много секций объекта");
        section = sections.Count; sections.Add(new());
        alignment.Add((int)align);
        namedSectionIds.Add(name, section);
        // SHF_ALLOC для констант, SHF_WRITE | SHF_ALLOC для остальных.
        namedSections.Add(section, new(name, type, typeName == "константы" ? 2 : 3));
    }
    /// <summary>
    /// Emits one 8-byte zero slot per comma-separated label and records a DataAddress fixup at that
    /// slot with the parsed addend. This is allowed only in ELF or COFF object targets, inside a
    /// named section that holds bytes: not section 0 and not zero-fill.
    /// </summary>
    void DataPointers(string arguments) {
        // Каждый указатель записывается в исходном порядке.
        var coff = buildOptions.Target is "linux64-obj" or "win64-obj";
        if (!coff || section == 0 || IsNoBits(section)) Reject($"Указатели требуют инициализированную секцию данных объекта ELF или COFF");
        foreach (var item in arguments.Split(',', StringSplitOptions.TrimEntries)) {
            var match = DataPointerPattern().Match(item);
            var jump = match.Groups[1].Value;
            if (!match.Success || !IsLabel(jump)) Reject($"Укажите метку объекта для указателя");
            // "buf - 8" parses 8 and negates it to -8; with no sign the addend is 0.
            var addend = match.Groups[2].Success ? (long)Value(match.Groups[3].Value) : 0;
            if (match.Groups[2].Value == "-") addend = -addend;
            // Position is taken before Integer writes, so the fixup points at the start of its
            // slot.
            fixups.Add(new(FixupKind.DataAddress, ScopedLabel(jump), Position, TokenLocation(jump, false),
                           0, addend));
            Integer(0, 8);  // восьмибайтовый заполнитель под адрес метки
        }
    }
    /// <summary>
    /// Group 1 matches a parameter reference {name}, group 2 a macro-local label %%name.
    /// </summary>
    [GeneratedRegex(@"\{([\p{L}_][\p{L}\p{N}_]*)\}|%%([\p{L}_][\p{L}\p{N}_]*)")] private static partial Regex MacroToken();
    void ProcessSource(Source source, int depth = 0) {
        // The full path detects cycles. Removal in finally lets the same file be included again
        // later in sequence, even after an error.
        var file = Path.GetFullPath(source.Name);
        if (!included.Add(file)) Reject($"Циклическое включение «{source.Name}»");
        try { ProcessStatements(ReadSource(source), depth); }
        finally { included.Remove(file); }
    }
    /// <summary>
    /// Parses "name", "name=default" and a final "name..." into parameters. Names must be unique, a
    /// variadic one comes last without a default, and an empty default ("x=") is rejected. After a
    /// default, every later non-variadic parameter needs one, so "a, b=1, c" fails while "a, b=1,
    /// rest..." passes.
    /// </summary>
    MacroParameter[] ReadMacroParameters(string text) {
        var items = Arguments(text);
        var result = new MacroParameter[items.Length];
        var optional = false;
        var names = new HashSet<string>(StringComparer.Ordinal);
        for (var x = 0; x < items.Length; x++) {
            var equals = items[x].Split('=', 2, StringSplitOptions.TrimEntries);
            var name = equals[0];
            var variadic = name.EndsWith("...", StringComparison.Ordinal);
            if (variadic) name = name[..^3];
            var value = equals.Length == 2 ? equals[1] : null;
            if (!Name().IsMatch(name) || !names.Add(name))
                Reject($"Укажите уникальные имена параметров макроса");
            if (variadic && (x != items.Length - 1 || value is not null))
                Reject($"Параметр со списком аргументов должен идти последним");
            if (value == string.Empty ||
                optional && value is null && !variadic)
                Reject($"После обязательных параметров макроса укажите параметры со значениями по умолчанию");
            optional |= value is not null;
            result[x] = new(name, value, variadic);
        }
        return result;
    }
    /// <summary>
    /// Splits on commas outside parentheses, square brackets and quotes; inside quotes a backslash
    /// skips the next character. "f(a,b), [x,y], 'c,d'" gives three items, empty text gives none,
    /// and "a," gives "a" and an empty item.
    /// </summary>
    static string[] Arguments(string text) {
        if (text.Length == 0) return [];
        var result = new List<string>();
        var start = 0;
        var parentheses = 0;
        var square = 0;
        var quote = '\0';
        for (var x = 0; x < text.Length; x++) {
            var value = text[x];
            if (quote != '\0') {
                if (value == '\\') x++;
                else if (value == quote) quote = '\0';
                continue;
            }
            switch (value) {
            case '"' or '\'':
                quote = value;
                break;
            case '(':
                parentheses++;
                break;
            case ')':
                parentheses--;
                break;
            case '[':
                square++;
                break;
            case ']':
                square--;
                break;
            case ',' when parentheses == 0 && square == 0:
                result.Add(text[start..x].Trim());
                start = x + 1;
                break;
            }
        }
        result.Add(text[start..].Trim());
        return result.ToArray();
    }
    void ExpandMacro(string text, int depth, Statement caller) {
        var (name, arguments) = SplitCommand(text);
        if (!macros.TryGetValue(name, out var value)) Reject($"Неизвестный макрос «{name}»");
        var actual = Arguments(arguments);
        var parameterCount = value.Parameters.Length;
        var variadic = parameterCount > 0 && value.Parameters[^1].Variadic;
        if (variadic) parameterCount--;
        var required = value.Parameters.Take(parameterCount).Count(parameter => parameter.Default is null);
        // Rejects empty arguments, fewer than the required count (fixed parameters without
        // default), or more than the fixed count when nothing is variadic. Parameters "a, b=2,
        // rest..." called with "1,3,4,5" bind a=1, b=3, rest="4, 5"; called with "1" they bind b=2
        // and rest="".
        if (actual.Any(string.IsNullOrEmpty) || actual.Length < required || !variadic && actual.Length > parameterCount)
            Reject($"Число аргументов не совпадает с параметрами макроса «{name}»");
        var replacements = new Dictionary<string, string?>(StringComparer.Ordinal);
        for (var x = 0; x < parameterCount; x++) {
            var parameter = value.Parameters[x];
            replacements.Add(parameter.Name, x < actual.Length ? actual[x] : parameter.Default);
        }
        if (variadic) replacements.Add(value.Parameters[^1].Name, string.Join(", ", actual.Skip(parameterCount)));
        // The serial is shared with repeats, so label names built from it differ across all
        // expansions.
        var instance = ++macroSerial;
        var label = $"_макрос_{instance}_";
        var invocation = where;
        var body = RepeatScopes(value.Body).ToArray();
        // Метки %%имя получают имя, уникальное для этого раскрытия; вложенные повторы раскрывают свои метки сами.
        var localLabels = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only outer statements contribute %% labels; %%loop in expansion 7 maps to
        // "@_макрос_7_loop". The text receives the name without the leading "@", while the full
        // mapping goes into the expansion record.
        foreach (var (statement, nested) in body) {
            if (nested) continue;
            foreach (Match match in MacroToken().Matches(statement.Text))
                if (match.Groups[2].Success) localLabels.TryAdd(match.Value, "@" + label + match.Groups[2].Value);
        }
        // Substitution runs lazily as ProcessStatements enumerates. Known parameters are replaced
        // even inside nested repeats, but unknown {name} tokens there are kept for the repeat
        // counter and are an error only at the outer level. Each statement takes the call site as
        // its location and the caller's expansion chain plus this expansion.
        ProcessStatements(body.Select(item => {
                var (statement, nested) = item;
                var text = MacroToken().Replace(statement.Text, match => {
                    if (match.Groups[2].Success) return nested ? match.Value : localLabels[match.Value][1..];
                    var parameter = match.Groups[1].Value;
                    if (replacements.TryGetValue(parameter, out var value)) return value!;
                    if (nested) return match.Value;
                    Reject($"В макросе «{name}» отсутствует параметр «{parameter}»");
                    return match.Value;
                });
                return statement with {
                    Where = invocation, Text = text,
                    Expansion = [..caller.Expansion, new(name, instance, caller.Origin.Name,
                        caller.Origin.Line, statement.Origin.Name, statement.Origin.Line, localLabels)]
                };
            }), depth + 1);
    }
    /// <summary>
    /// Collects statements after a repeat opener up to its matching end, counting inner openers so
    /// their ends stay in the body. The matching end is consumed but not returned, and running out
    /// of input means an unclosed repeat.
    /// </summary>
    List<Statement> ReadRepeatBody(IEnumerator<Statement> input) {
        var result = new List<Statement>();
        var nested = 1;
        while (input.MoveNext()) {
            var statement = input.Current;
            var (command, arguments) = SplitCommand(statement.Text);
            if (command == "повторить_при_сборке") nested++;
            if (command == "конец_повтора") {
                if (arguments.Length > 0) Reject($"После «конец_повтора» не должно быть операндов");
                if (--nested == 0) return result;
            }
            result.Add(statement);
        }
        Reject($"Незакрытый повтор при сборке");
        return result;
    }
    /// <summary>
    /// Tags each statement as inside an inner repeat or not. The end lowers depth before the yield
    /// and the opener raises it after, so [A, open, B, end, C] gives false, false, true, false,
    /// false.
    /// </summary>
    static IEnumerable<(Statement Statement, bool Nested)> RepeatScopes(IEnumerable<Statement> statements) {
        var depth = 0;
        foreach (var statement in statements) {
            var (command, _) = SplitCommand(statement.Text);
            if (command == "конец_повтора") depth--;
            yield return (statement, depth > 0);
            if (command == "повторить_при_сборке") depth++;
        }
    }
    /// <summary>
    /// Runs the body count times, one expansion per iteration. The count is evaluated in
    /// parentheses as a whole expression and must be 0 to 1,000,000. Statements keep their own
    /// expansion records; only their location becomes the caller's.
    /// </summary>
    void ExpandRepeat(string text, List<Statement> statements, int depth, Statement caller) {
        var items = Arguments(text);
        if (items.Length != 2 || !Name().IsMatch(items[1])) Reject($"Ожидается число повторов и имя счётчика");
        var count = (long)ShortExpression("(" + items[0] + ")");
        if (count < 0 || count > 1_000_000)
            Reject($"Число повторов должно быть от 0 до 1 000 000");
        var body = RepeatScopes(statements).ToArray();
        var index = items[1];
        for (long item = 0; item < count; item++) {
            var instance = ++macroSerial;
            // This caps the shared serial, so all macro and repeat expansions together cannot
            // exceed 1,000,000.
            if (instance > 1_000_000) Reject($"Превышен предел числа раскрытий");
            var value = item.ToString(CultureInfo.InvariantCulture);
            // {counter} becomes the iteration number everywhere, nested repeats included, so a
            // body "{i}" with count 3 yields 0, 1, 2. An outer %%name becomes _макрос_N_name with
            // a fresh N per iteration, and other tokens stay as written.
            ProcessStatements(body.Select(context => {
                var (statement, nested) = context;
                var text = MacroToken().Replace(statement.Text, match => {
                    if (match.Groups[1].Value == index) return value;
                    return match.Groups[2].Success && !nested ? $"_макрос_{instance}_{match.Groups[2].Value}" : match.Value;
                });
                return statement with { Where = caller.Where, Text = text };
            }), depth + 1);
        }
    }
}
