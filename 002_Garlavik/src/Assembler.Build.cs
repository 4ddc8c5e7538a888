/*
 * Turns a set of source files into output bytes for the chosen target. Compile runs whole assembly
 * passes over all sources, all sharing one set of branch offsets that must use the wide form. The
 * set grows until WidenBranches reports no change, then single branches are tried narrow again,
 * and FinishBuild produces the image and the optional listing. AssembleSources checks the target
 * options, resets per-file state around ProcessSource and settles external names across files.
 * Emit, Define, Fix and AssembleStatement append bytes, labels, fixups and listing spans at
 * Position, and CoffObject lays those results out as a COFF object file.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Garlavik;

internal sealed partial class Assembler
{
    /// <summary>
    /// withListing is stored as isDirty and onlyWideBranches as isFinished. longBranches and
    /// includedSources are held by reference, so every pass that Compile creates for one build sees
    /// the offsets and included files that earlier passes left in them.
    /// </summary>
    public Assembler(BuildOptions options, bool withListing, HashSet<int> longBranches,
        Dictionary<string, Source> includedSources, bool onlyWideBranches = false)
    {
        buildOptions = options;
        isDirty = withListing;
        this.longBranches = longBranches;
        this.includedSources = includedSources;
        isFinished = onlyWideBranches;
    }

    private bool RiscV => buildOptions.Target is "rv32i" or "rv32i-obj";

    private bool RealMode => buildOptions.Target == "x16";

    private bool X86 => buildOptions.Target is "x16" or "x86" or "linux32-obj" or "win32-obj";

    /// <summary>
    /// Gives 16 for x16 and 32 for the other x86 targets; every other target, including ARM64 and
    /// RV32I, gets 64.
    /// </summary>
    private int X86Bits => RealMode ? 16 : X86 ? 32 : 64;

    private bool Arm64 => buildOptions.Target == "arm64" || Arm64Object;

    private bool Arm64Object => MachO || AndroidObject;

    private bool ObjectTarget => Arm64Object || buildOptions.Target is "linux64-obj" or "win64-obj" or "linux32-obj" or "win32-obj" or "rv32i-obj";

    private bool AndroidObject => buildOptions.Target == "android-arm64-obj";

    private bool MachO => buildOptions.Target is "macos-arm64-obj" or "ios-arm64-obj" or "iossim-arm64-obj";

    /// <summary>
    /// Zero-filled sections store no bytes, so their current size comes from ZeroSize rather than
    /// from the byte list.
    /// </summary>
    private Address Position =>
        new(section, IsNoBits(section) ? namedSections[section].ZeroSize : sections[section].Count);

    public static BuildResult Compile(Source[] sources, BuildOptions options, bool withListing)
    {
        // The included-file table ignores letter case on Windows and compares ordinally elsewhere.
        // One table is shared by every pass of the build.
        var includedSources = new Dictionary<string, Source>(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        var longBranches = new HashSet<int>();

        // This is the last resort: one pass built with onlyWideBranches set. Its own compilation
        // errors reach the caller.
        BuildResult AssembleWithWideBranches()
        {
            var wide = new Assembler(options, withListing, longBranches, includedSources,
                onlyWideBranches: true);
            wide.AssembleSources(sources);
            return wide.FinishBuild();
        }

        Assembler? assembler;
        try
        {
            // Each pass starts from fresh state except for the shared longBranches set.
            // WidenBranches returning true means offsets were added, so the sources are assembled
            // again until a pass needs no more widening.
            do
            {
                assembler = new Assembler(options, withListing, longBranches, includedSources);
                assembler.AssembleSources(sources);
            } while (assembler.WidenBranches());
        }
        catch (CompilationException)
        {
            // Any compilation error during the widening passes drops to the all-wide build instead
            // of being reported.
            return AssembleWithWideBranches();
        }

        // If narrow branches are still out of range after the loop converged, the all-wide build
        // is used as well.
        if (assembler.HasNarrowBranchOutOfRange())
            return AssembleWithWideBranches();

        // Runs only while the code section alignment exceeds 1. Each branch that BranchesNearRange
        // reports has its offset removed and the sources are reassembled. The first candidate
        // whose narrow branches all fit replaces the assembler, and the scan restarts on that
        // candidate's branches. The loop stops after a full scan improves nothing.
        bool improved = true;
        while (improved && assembler.alignment[0] > 1)
        {
            improved = false;
            foreach (int offset in assembler.BranchesNearRange())
            {
                longBranches.Remove(offset);
                var candidate = new Assembler(options, withListing, longBranches, includedSources);
                try
                {
                    candidate.AssembleSources(sources);
                    if (!candidate.HasNarrowBranchOutOfRange())
                    {
                        assembler = candidate;
                        improved = true;
                        // Leaving here skips the re-add below, so the removed offset stays narrow.
                        // It also stops enumerating the list that came from the replaced
                        // assembler.
                        break;
                    }
                }
                catch (CompilationException)
                {
                }
                // The candidate failed, either by error or by range, so the offset goes back into
                // the wide set before the next one is tried.
                longBranches.Add(offset);
            }
        }
        return assembler.FinishBuild();
    }

    private void AssembleSources(IEnumerable<Source> sources)
    {
        // Option checks come first, before any source is read. A load origin is accepted only for
        // flat images and must fit the target's address width and instruction alignment.
        if (!Compiler.Targets.Contains(buildOptions.Target))
            Reject($"Неизвестная цель «{buildOptions.Target}»");
        if (buildOptions.WindowsGui && buildOptions.Target != "win64")
            Reject("Подсистема Windows GUI доступна для цели win64");
        if (buildOptions.DebugLines && buildOptions.Target is not ("linux64-obj" or "win64-obj"))
            Reject("Отладочные строки доступны для целей linux64-obj и win64-obj");
        if (buildOptions.Origin != 0 && buildOptions.Target is not ("x64" or "x86" or "x16" or "rv32i" or "arm64"))
            Reject("Адрес загрузки задаётся для плоских образов x64, x86, x16, rv32i и arm64");
        if (RealMode && buildOptions.Origin > 0xffff)
            Reject("Адрес загрузки x16 не помещается в 16 бит");
        if (X86 && buildOptions.Origin > 0xffff_ffff)
            Reject("Адрес загрузки i386 не помещается в 32 бита");
        if (Arm64 && buildOptions.Origin % 4 != 0)
            Reject("Адрес загрузки ARM64 должен быть кратен четырём");
        if (RiscV && (buildOptions.Origin > 0xffff_ffff || buildOptions.Origin % 4 != 0))
            Reject("Адрес загрузки RV32I должен быть 32-битным и кратным 4");
        // Collects names that a file declares external and then defines itself.
        var ownExternals = new HashSet<string>();
        foreach (var source in sources)
        {
            // Имена регистров глобальны в пределах модуля
            aliases.Clear();
            // Every file starts in the code section, section 0, and aliases from the previous file
            // are dropped.
            section = defined = 0;
            var known = symbols.Keys.ToHashSet();
            int declared = externals.Count;
            ProcessSource(source);
            // Only externals added by this file and defined during this file count. Example: a
            // file declares f external and defines f, and no earlier file defined f, so f joins
            // ownExternals. If instead a later file defines f, it is not defined yet at this
            // point, so f is not added.
            ownExternals.UnionWith(externals.Skip(declared).Where(name => symbols.ContainsKey(name) && !known.Contains(name)));
            if (function != null)
                Reject($"Функция «{function.Name}» должна завершаться директивой «конец_функции»");
            if (loops.Count != 0) Reject("Незакрытый цикл «пока»");
        }
        where = default;
        // Builds share one label namespace: «внешний» names a label that another file of the build
        // defines. Outside objects, a name that no file defines is a missing label.
        externals.RemoveAll(name => symbols.ContainsKey(name) && !ownExternals.Contains(name));
        // After the removal, externals holds names that no file defines, plus names declared by
        // the same file that defines them. For non-object targets, the first name left ends the
        // build.
        if (!ObjectTarget && externals.Count != 0) throw MissingLabel(externals[0]);
        // The code section must not be empty, except for linux64-obj and win64-obj objects that
        // have exports.
        if (sections[0].Count == 0
            && !(buildOptions.Target is "linux64-obj" or "win64-obj" && exports.Count != 0))
            Reject("Секция кода пуста");
    }

    /// <summary>
    /// The entry offset defaults to 0. A named entry must be a code label strictly before the end
    /// of the code, so a label placed after the last instruction is rejected. Code addresses are
    /// resolved before Output builds the bytes, function checks run afterwards, and the listing is
    /// built only when it was requested.
    /// </summary>
    private BuildResult FinishBuild()
    {
        int entryOffset = 0;
        if (entry != null)
        {
            if (!symbols.TryGetValue(entry, out var target) || target.Section != 0 ||
                target.Offset >= sections[0].Count) Reject($"Точка входа «{entry}» должна указывать на код");
            entryOffset = target.Offset;
        }
        // RV32I and ARM64 instructions are 4 bytes wide, so the entry point must fall on a 4-byte
        // boundary.
        if ((RiscV || Arm64) && entryOffset % 4 != 0)
            Reject("Точка входа должна быть кратна четырём");
        ResolveCodeAddresses();
        byte[] bytes = Output(entryOffset);
        VerifyFunctions();
        return new BuildResult(bytes, isDirty ? MakeListing() : []);
    }

    /// <summary>
    /// DoesNotReturn lets flow analysis treat the code after a Reject call as unreachable, for
    /// example the use of target after a failed TryGetValue. The error carries the current
    /// location, with an empty name once where has been reset to default.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    private void Reject(string message) => throw new CompilationException(message, where.Name ?? "", where.Line);

    /// <summary>
    /// Cuts a comment starting at '#' only outside double quotes. Inside quotes a backslash escapes
    /// the next character. Example: db "a\"#b" # x becomes db "a\"#b", because the escaped quote
    /// keeps the '#' quoted.
    /// </summary>
    private static string CleanLine(string line)
    {
        var quoted = false;
        var escaped = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (escaped)
                escaped = false;
            else if (quoted && c == '\\')
                escaped = true;
            else if (c == '"')
                quoted = !quoted;
            else if (c == '#' && !quoted)
                return line[..i].Trim();
        }

        return line.Trim();
    }

    /// <summary>
    /// Splits at the first whitespace character. Example: "mov  rax, 1" gives ("mov", "rax, 1"). A
    /// line with no whitespace gives an empty remainder.
    /// </summary>
    private static (string Name, string Remainder) SplitCommand(string line)
    {
        int i = 0;
        while (i < line.Length && !char.IsWhiteSpace(line[i]))
            i++;
        return (line[..i], line[i..].Trim());
    }

    /// <summary>
    /// Zero-filled sections accept only reservations. The size check is written as a subtraction so
    /// that Count plus Length cannot overflow, since Count never exceeds the 64 MiB limit.
    /// </summary>
    private void Emit(params ReadOnlySpan<byte> values)
    {
        if (IsNoBits(section)) Reject("В секции нулевых данных допускаются резерв и ровно");
        if (values.Length > 64 * 1024 * 1024 - sections[section].Count)
            Reject("Размер секции превышает 64 МиБ");
        sections[section].AddRange(values);
    }

    /// <summary>
    /// Writes the value little-endian and keeps the low size bytes. Example: 0x1234 with size 2
    /// emits 34 12. A size above 8 would fail on the slice.
    /// </summary>
    private void Integer(ulong value, int size)
    {
        Span<byte> buffer = stackalloc byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(buffer, value);
        Emit(buffer[..size]);
    }

    /// <summary>
    /// Labels are scoped before they are stored, so a repeat is detected per scoped name. Inside a
    /// function that has an ABI, the number of events recorded so far is noted with the label.
    /// Names starting with '@' that contain ':' get their own listing line showing the table name.
    /// </summary>
    private void Define(string name)
    {
        name = ScopedLabel(name);
        if (!symbols.TryAdd(name, Position))
            Reject($"Повторная метка «{VisibleLabel(name)}»");
        if (function?.Abi.HasValue == true)
            function.LabelEvents.Add(name, function.Events.Count);
        if (isDirty && name.StartsWith('@') && name.Contains(':'))
            listing.Add(new ListingSpan(where, Position, 0, VisibleLabel(name) + ":",
                currentExpansion, "Имя в таблице: " + name));
    }

    /// <summary>
    /// Returns the statement's location moved to the column where the token occurs: its first
    /// occurrence when first is set, otherwise its last. Example: in "add x, x" with first unset,
    /// "x" is found at index 7. Generated lines, macro expansions and tokens that are not found
    /// keep the whole location.
    /// </summary>
    private Location TokenLocation(string token, bool first = false)
    {
        if (where.Generated || currentExpansion.Count != 0)
            return where;
        int column = first
            ? currentStatement.IndexOf(token, StringComparison.Ordinal)
            : currentStatement.LastIndexOf(token, StringComparison.Ordinal);
        return column < 0 ? where : where with { Column = where.Column + column };
    }

    /// <summary>
    /// The statement's size is the growth of Position while it is parsed. If the statement switched
    /// sections, the start and end are not comparable, so nothing is recorded.
    /// </summary>
    private void AssembleStatement(string statement)
    {
        currentStatement = statement;
        statementNote = null;
        var start = Position;
        var statementFunction = function;
        Parse(statement);
        if (start.Section != section)
            return;
        int size = Position.Offset - start.Offset;
        var span = new ListingSpan(where, start, size, statement, currentExpansion, statementNote);
        if (isDirty || buildOptions.DebugLines)
        {
            if (size > 0) listing.Add(span);
        }
        // A span belongs to a function only if the statement neither opened nor closed it, the
        // function has an ABI and the statement emitted bytes.
        if (statementFunction != null && statementFunction == function
            && statementFunction.Abi.HasValue && size > 0)
            statementFunction.Spans.Add(span);
    }

    /// <summary>
    /// The fixup records Position at the time of the call and the column of the label's last
    /// occurrence in the statement.
    /// </summary>
    private void Fix(FixupKind kind, string label) =>
        fixups.Add(new Fixup(kind, ScopedLabel(label), Position, TokenLocation(label)));

    /// <summary>
    /// Rounds up to a power-of-two boundary. Example: Align(13, 8) = (13 + 7) &amp; ~7 = 16.
    /// </summary>
    internal static int Align(int value, int boundary) => (value + boundary - 1) & ~(boundary - 1);

    private byte[] CoffObject(int entry)
    {
        CoffBuildState state = default;
        state.Owner = this;
        state.named = new Dictionary<string, int>(StringComparer.Ordinal);
        state.symbolTable = [];
        // The first four bytes of the string table are a placeholder for its total size, which is
        // filled in once the table is complete.
        state.stringTable = [0, 0, 0, 0];
        // With no exports, the entry point is published as the external function symbol "garlavik" in
        // section 1 (.text).
        if (exports.Count == 0)
            AddCoffSymbol("garlavik", 1, entry, 32, 2, ref state);
        // COFF section numbers are 1-based, hence Section + 1. Type 32 marks code labels as
        // functions, and storage class 2 makes each symbol external.
        foreach (string name in exports)
        {
            if (!symbols.TryGetValue(name, out var address))
                Reject($"Не найдена экспортируемая метка «{name}»");
            AddCoffSymbol(name, address.Section + 1, address.Offset, address.Section == 0 ? 32 : 0, 2, ref state);
        }
        foreach (string name in externals)
        {
            if (symbols.ContainsKey(name))
                Reject($"Внешний символ «{name}» уже определён");
            // Section number 0 leaves the symbol undefined, for the linker to resolve.
            AddCoffSymbol(name, 0, 0, 0, 2, ref state);
        }

        var textRelocations = new List<(int Offset, int Symbol, int Type)>();
        var dataRelocations = new Dictionary<int, List<(int Offset, int Symbol, int Type)>>();
        foreach (var fixup in fixups)
        {
            where = fixup.Where;
            if (fixup.Kind == FixupKind.CodeAddress)
            {
                int offset = fixup.At.Offset;
                if (codeAddressEntries.TryGetValue(offset, out int entryIndex))
                {
                    // COFF relocations keep their addend inside the patched field, so the stored
                    // 64-bit value is added to the text section symbol. Type 1 on AMD64 is a
                    // 64-bit absolute address.
                    Put64(CollectionsMarshal.AsSpan(sections[0]), offset, entryIndex);
                    textRelocations.Add((offset, GetOrAddTextSection(ref state), 1));
                }
                else
                    textRelocations.Add((offset, state.named[fixup.Name], 1));
            }
            else
            {
                bool found = symbols.TryGetValue(fixup.Name, out var target);
                if (fixup.Kind == FixupKind.X86Address)
                    textRelocations.Add((fixup.At.Offset, ResolveFixupSymbol(fixup, found, target, ref state), 6));
                else if (fixup.Kind == FixupKind.DataAddress)
                {
                    int dataSection = fixup.At.Section;
                    if (!dataRelocations.TryGetValue(dataSection, out var list))
                    {
                        list = [];
                        dataRelocations.Add(dataSection, list);
                    }
                    // The addend goes into the 64-bit data field, and the relocation against the
                    // target symbol is grouped under the section that holds the field.
                    Put64(CollectionsMarshal.AsSpan(sections[dataSection]), fixup.At.Offset, fixup.Addend);
                    list.Add((fixup.At.Offset, ResolveFixupSymbol(fixup, found, target, ref state), 1));
                }
                else if (found && target.Section == 0)
                {
                    // A code target is patched in place as a relative displacement with no
                    // relocation. A jump to an offset at or past the end of the code is refused.
                    if (IsJump(fixup.Kind) && target.Offset >= sections[0].Count)
                        Reject($"Переход «{fixup.Name}» должен вести в код");
                    PatchX64(CollectionsMarshal.AsSpan(sections[0]), fixup, target.Offset - fixup.At.Offset);
                }
                else
                {
                    if (fixup.Kind is FixupKind.Jump8)
                        Reject("Для внешней метки используйте переход с 32-битным смещением");
                    if (found && IsJump(fixup.Kind))
                        Reject($"Переход «{fixup.Name}» должен вести в код");
                    // A REL32 field is relative to the end of its 4 bytes. Storing -TrailingBytes
                    // makes the result relative to the end of the instruction instead. Example:
                    // one immediate byte after the field stores -1. Types 20 and 4 are REL32 for
                    // i386 and AMD64.
                    Put32(CollectionsMarshal.AsSpan(sections[0]), fixup.At.Offset, -fixup.TrailingBytes);
                    textRelocations.Add((fixup.At.Offset, ResolveFixupSymbol(fixup, found, target, ref state),
                        X86 ? 20 : 4));
                }
            }
        }
        where = default;

        // Any named section also forces a .data header, so named sections always occupy header
        // slots from index 2 on.
        bool hasData = sections[1].Count > 0 || namedSections.Count != 0
            || symbols.Values.Any(label => label.Section == 1);
        var codeView = buildOptions.DebugLines ? CodeViewLines() : null;
        int codeViewSymbol = codeView is null ? -1 : GetOrAddTextSection(ref state);
        var frames = WindowsFrames();
        var unwind = BuildUnwind(frames, 0, 0);
        // Sections are ordered .text, optional .data, the named sections, optional .debug$S, then
        // .pdata and .xdata when there are unwind frames.
        int unwindIndex = 1 + (hasData ? 1 : 0) + namedSections.Count + (codeView is not null ? 1 : 0);
        int sectionCount = unwindIndex + (frames.Count == 0 ? 0 : 2);
        // Each frame needs three .pdata relocations, and 21845 × 3 = 65535 fills the 16-bit
        // relocation count.
        if (frames.Count > 21845)
            Reject("Слишком много записей раскрутки в объекте COFF");
        int textSymbol = frames.Count == 0 ? -1 : GetOrAddTextSection(ref state);
        int xdataSymbol = frames.Count == 0 ? -1 : AddCoffSymbol(".xdata", sectionCount, 0, 0, 3, ref state);
        // File layout: a 20-byte header, 40-byte section headers, then code, data and debug bytes.
        // After those come 10-byte text relocations, two debug relocations, .pdata, .xdata, their
        // relocations, then per section its data relocations and named section contents, and
        // finally the symbol and string tables.
        int textOffset = 20 + sectionCount * 40;
        int dataOffset = textOffset + sections[0].Count;
        int debugOffset = dataOffset + sections[1].Count;
        int relocationOffset = debugOffset + (codeView?.Bytes.Length ?? 0);
        // At 65535 or more text relocations, an extra first entry carries the real count. The flag
        // is set here, before any header is written.
        state.overflow = textRelocations.Count >= 65535;
        int relocationCount = textRelocations.Count + (state.overflow ? 1 : 0);
        int debugRelocationOffset = relocationOffset + relocationCount * 10;
        int pdataOffset = debugRelocationOffset + (codeView is null ? 0 : 20);
        int xdataOffset = pdataOffset + unwind.Table.Length;
        int pdataRelocationOffset = xdataOffset + unwind.Info.Length;
        int xdataRelocationOffset = pdataRelocationOffset + frames.Count * 3 * 10;

        var handlerRelocations = new List<(int Offset, int Symbol)>();
        // A handler defined here gets its code offset stored in .xdata and is relocated against
        // the text section symbol. Any other handler is relocated against its named symbol.
        foreach (var (offset, handler) in unwind.HandlerReferences)
        {
            bool local = symbols.TryGetValue(handler, out var handlerAddress);
            if (local)
                Put32(unwind.Info, offset, handlerAddress.Offset);
            handlerRelocations.Add((offset, local ? GetOrAddTextSection(ref state) : state.named[handler]));
        }

        var dataRelocationOffsets = new Dictionary<int, int>();
        var namedHeaders = new List<(int Section, byte[] Name, int Offset)>();
        int end = xdataRelocationOffset + handlerRelocations.Count * 10;
        if (dataRelocations.TryGetValue(1, out var dataList))
        {
            dataRelocationOffsets.Add(1, end);
            // A list of 65535 or more entries needs one extra count entry, hence the added 1.
            end = checked(end + (dataList.Count + (dataList.Count >= 65535 ? 1 : 0)) * 10);
        }
        // Each named section's relocations follow directly after its contents.
        for (int index = 2; index < sections.Count; index++)
        {
            var namedSection = namedSections[index];
            int size = sections[index].Count;
            if (namedSection.Type == ElfSectionType.InitArray && size % 8 != 0)
                Reject("Секция инициализации требует целое число 8-байтных записей");
            byte[] name = Encoding.ASCII.GetBytes(namedSection.Name);
            // Header names hold 8 bytes, so longer names move to the string table and the header
            // gets "/" plus the decimal offset. Example: a 12-byte name at string table offset 30
            // becomes "/30". Seven digits is the most that fits after the slash.
            if (name.Length > 8)
            {
                if (state.stringTable.Count > 9999999)
                    Reject("Смещение имени секции COFF занимает больше семи цифр");
                string reference = "/" + state.stringTable.Count.ToString(CultureInfo.InvariantCulture);
                state.stringTable.AddRange(name);
                state.stringTable.Add(0);
                name = Encoding.ASCII.GetBytes(reference);
            }
            // An empty section gets a zero data pointer and leaves end unchanged. Otherwise its
            // data starts at end rounded up to the section's alignment.
            int start = size == 0 ? 0 : Align(end, alignment[index]);
            if (size != 0)
                end = checked(start + size);
            namedHeaders.Add((index, name, start));
            if (dataRelocations.TryGetValue(index, out var list))
            {
                dataRelocationOffsets.Add(index, end);
                end = checked(end + (list.Count + (list.Count >= 65535 ? 1 : 0)) * 10);
            }
        }

        state.result = new byte[end + state.symbolTable.Count + state.stringTable.Count];
        // 0x14c marks i386 and 0x8664 AMD64. The symbol count divides by 18, the size of one COFF
        // symbol.
        Put16(state.result, 0, X86 ? 0x14c : 0x8664);
        Put16(state.result, 2, sectionCount);
        Put32(state.result, 8, end);
        Put32(state.result, 12, state.symbolTable.Count / 18);
        WriteSectionHeader(20, ".text"u8, 0, textOffset, 0x6000_0020u, ref state);
        if (hasData)
            WriteSectionHeader(60, ".data"u8, 1, dataOffset, 0xC000_0040u, ref state);
        foreach (var (index, name, offset) in namedHeaders)
        {
            // Flags equal to 2 give a read-only section, and any other value gives read/write.
            // Zero-filled sections are marked uninitialized (0x80), the rest initialized (0x40).
            uint flags = (namedSections[index].Flags == 2 ? 0x4000_0000u : 0xC000_0000u)
                | (IsNoBits(index) ? 0x80u : 0x40u);
            WriteSectionHeader(20 + index * 40, name, index, offset, flags, ref state);
        }
        if (codeView is not null)
        {
            int header = 20 + ((hasData ? 2 : 1) + namedSections.Count) * 40;
            ".debug$S"u8.CopyTo(state.result.AsSpan(header));
            Put32(state.result, header + 16, codeView.Bytes.Length);
            Put32(state.result, header + 20, debugOffset);
            Put32(state.result, header + 24, debugRelocationOffset);
            Put16(state.result, header + 32, 2);
            // Discardable, readable, 4-byte aligned initialized data.
            Put32(state.result, header + 36, 0x4230_0040);
            codeView.Bytes.CopyTo(state.result.AsSpan(debugOffset));
            // The CodeView line block needs a section-relative offset (type 11) and a section
            // index (type 10) for its code start.
            WriteCoffRelocation(debugRelocationOffset, codeView.RelocationOffset, codeViewSymbol, 11, ref state);
            WriteCoffRelocation(debugRelocationOffset + 10, codeView.RelocationOffset + 4, codeViewSymbol, 10, ref state);
        }
        if (frames.Count != 0)
        {
            int header = 20 + unwindIndex * 40;
            WriteDataSection(header, ".pdata"u8, pdataOffset, unwind.Table, ref state);
            WriteDataSection(header + 40, ".xdata"u8, xdataOffset, unwind.Info, ref state);
            Put32(state.result, header + 24, pdataRelocationOffset);
            Put16(state.result, header + 32, frames.Count * 3);
            for (int i = 0; i < frames.Count * 3; i++)
                WriteCoffRelocation(pdataRelocationOffset + i * 10, i * 4, i % 3 == 2 ? xdataSymbol : textSymbol, 3, ref state);
            if (handlerRelocations.Count != 0)
            {
                int xdataHeader = header + 40;
                Put32(state.result, xdataHeader + 24, xdataRelocationOffset);
                Put16(state.result, xdataHeader + 32, handlerRelocations.Count);
                for (int i = 0; i < handlerRelocations.Count; i++)
                {
                    var (offset, symbol) = handlerRelocations[i];
                    WriteCoffRelocation(xdataRelocationOffset + i * 10, offset, symbol, 3, ref state);
                }
            }
        }
        if (textRelocations.Count > 0)
        {
            // Offsets 44 and 52 are the relocation pointer and count of the .text header at 20.
            Put32(state.result, 44, relocationOffset);
            Put16(state.result, 52, state.overflow ? 65535 : textRelocations.Count);
        }
        int position = relocationOffset;
        if (state.overflow)
        {
            Put32(state.result, position, relocationCount);
            position += 10;
        }
        foreach (var (offset, symbol, type) in textRelocations)
        {
            WriteCoffRelocation(position, offset, symbol, type, ref state);
            position += 10;
        }
        foreach (var (index, list) in dataRelocations)
        {
            // The header slot is 20 + index × 40, which matches because .data is present whenever
            // any section numbered 1 or higher exists.
            int header = 20 + index * 40;
            int at = dataRelocationOffsets[index];
            bool overflow = list.Count >= 65535;
            Put32(state.result, header + 24, at);
            Put16(state.result, header + 32, overflow ? 65535 : list.Count);
            if (overflow)
            {
                // 0x01000000 in the characteristics means the real relocation count is held in the
                // first relocation entry.
                Put32(state.result, header + 36,
                    System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(state.result.AsSpan(header + 36)) | 0x0100_0000);
                Put32(state.result, at, list.Count + 1);
                at += 10;
            }
            foreach (var (offset, symbol, type) in list)
            {
                WriteCoffRelocation(at, offset, symbol, type, ref state);
                at += 10;
            }
        }
        // The string table size includes its own four bytes.
        Put32(CollectionsMarshal.AsSpan(state.stringTable), 0, state.stringTable.Count);
        CollectionsMarshal.AsSpan(state.symbolTable).CopyTo(state.result.AsSpan(end));
        CollectionsMarshal.AsSpan(state.stringTable).CopyTo(state.result.AsSpan(end + state.symbolTable.Count));
        return state.result;
    }

    /// <summary>
    /// A name starts with a Unicode letter or underscore, followed by letters, digits or
    /// underscores.
    /// </summary>
    [GeneratedRegex(@"\A[\p{L}_][\p{L}\p{N}_]*\z")]
    private static partial Regex Name();

    /// <summary>
    /// The left side is matched lazily up to the first listed operator. Example: "a &lt;&lt;= 2"
    /// gives ("a", "&lt;&lt;=", "2").
    /// </summary>
    [GeneratedRegex(@"\A(.+?)\s*(<-|\+=|-=|&=|\|=|\^=|<<=|>>=|\*=)\s*(.+)\z")]
    private static partial Regex Assignment();

    /// <summary>
    /// Four parts. Example: "x &lt; 10 done" gives ("x", "&lt;", "10", "done").
    /// </summary>
    [GeneratedRegex(@"\A(\S+)\s*(==|!=|<=|>=|<|>)\s*(\S+)\s+(\S+)\z")]
    private static partial Regex Comparison();

    /// <summary>
    /// A bracketed name with an optional signed term. Example: "[buf + 8]" gives ("buf", "+", "8").
    /// </summary>
    [GeneratedRegex(@"\A\[([\p{L}_][\p{L}\p{N}_]*)(?:\s*([+-])\s*(\S+))?\]\z")]
    private static partial Regex MemoryOperand();

    [GeneratedRegex(@"\A[a-zA-Z0-9_.-]+\.[dD][lL][lL]\z")]
    private static partial Regex LibraryName();

    /// <summary>
    /// Example: "libc.so.6" matches, and any number of numeric suffixes is allowed.
    /// </summary>
    [GeneratedRegex(@"\A[a-zA-Z0-9_.+-]+\.so(?:\.[0-9]+)*\z")]
    private static partial Regex SharedObjectName();

    /// <summary>
    /// ASCII only. After the first character, @, ? and $ are also allowed, so "_f@8" matches.
    /// </summary>
    [GeneratedRegex(@"\A[a-zA-Z_][a-zA-Z0-9_@?$]*\z")]
    private static partial Regex ExportName();
}
