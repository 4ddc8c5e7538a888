/*
 * Checks functions that declare a calling convention by symbolically running their machine code
 * and rejecting paths that break that convention's stack or register rules. VerifyFunctions
 * selects those functions and hands each to AnalyzeFunction, which walks decoded instructions from
 * a work queue of (offset, attempt, state) entries and keeps the distinct states already seen at
 * each node. The helpers below resolve branch targets, test RSP alignment and shadow space before
 * calls, test RSP and preserved registers at returns, and track which named values live in which
 * registers. Errors are reported against the shared `where` location, which is cleared when
 * verification ends.
 */
using System.Numerics;
using System.Text.RegularExpressions;
using Iced.Intel;

namespace Garlavik;

internal sealed partial class Assembler
{
    /// <summary>
    /// Maps names to a section and offset; BranchTarget accepts a symbol only when it lies in
    /// section 0 inside the checked function.
    /// </summary>
    private readonly Dictionary<string, Address> symbols = new();
    private readonly Dictionary<string, ulong> constants = new();
    private readonly Dictionary<string, Register> aliases = new();
    /// <summary>
    /// Starts with two byte buffers, paired by index with the two entries of alignment below.
    /// </summary>
    private readonly List<List<byte>> sections = new() { new(), new() };
    private readonly List<int> alignment = new() { 1, 1 };
    private readonly List<Fixup> fixups = [];
    private readonly List<ImportRequest> imports = [];
    private readonly List<string> exports = [];
    private readonly List<string> externals = [];
    private readonly Stack<Loop> loops = new();
    private readonly List<ListingSpan> listing = [];
    private readonly Dictionary<int, int> codeAddressEntries = [];
    private readonly List<(int Marker, int Offset)> addressTables = [];
    private int branchOrdinal;
    private readonly List<(int Offset, Fixup Fixup)> shortBranches = [];
    private readonly List<(int Offset, Fixup Fixup, int Opcode)> wideBranches = [];
    private BuildOptions buildOptions = new("");
    private bool isDirty;
    private HashSet<int>? longBranches;
    private Dictionary<string, Source>? includedSources;
    private bool isFinished;
    private string? entry;
    private int section;
    private int defined;
    private int serial;
    private Location where;
    private string currentStatement = "";
    private string? statementNote;
    private const int PageSize = 0x1000;
    private const long PeImageBase = 0x1_4000_0000;
    private const int ElfImageBase = 0x40_0000;

    private Function? function;
    private readonly List<Function> functions = [];
    private readonly Dictionary<int, NamedSection> namedSections = [];
    private readonly Dictionary<string, int> namedSectionIds =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Macro> macros =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> included = new(Platform.PathComparer);
    private int generatedLines, macroSerial;
    private IReadOnlyList<ExpansionFrame> currentExpansion = [];
    private readonly Dictionary<string, StructureLayout> structures =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Matches a letter or underscore followed by letters, digits or underscores; \p{L} is any
    /// Unicode letter, so Cyrillic names such as "значение_1" match.
    /// </summary>
    [GeneratedRegex(@"[\p{L}_][\p{L}\p{N}_]*")]
    private static partial Regex Identifier();

    private void VerifyFunctions()
    {
        // Nothing is analyzed, and `where` is left untouched, unless at least one function
        // declares an ABI.
        if (!functions.Any(item => item.Abi is not null)) return;
        // Fixups are grouped by target offset; those with a negative Target are left out of the
        // lookup.
        var fixupsByOffset = fixups.Where(item => item.Target >= 0)
            .ToLookup(item => item.Target);
        foreach (var item in functions.Where(item => item.Abi is not null))
            AnalyzeFunction(item, item.Abi!.Value, new CallAnalysis(
                fixupsByOffset, item));
        where = default;
    }

    /// <summary>
    /// Returns the values collected in run.returned; a null arguments marks a top-level check
    /// rather than an analysis started on behalf of a caller.
    /// </summary>
    private CallValue[] AnalyzeFunction(Function item, CallingConvention abi,
        CallAnalysis calls, CallArguments? arguments = null)
    {
        var run = new FunctionAnalysis
        {
            item = item,
            Owner = this,
            CallingAbi = abi,
            calls = calls,
            arguments = arguments,
        };
        run.preserved = Preserved(run.CallingAbi);
        // One width slot per bit of the 64-bit tag masks, indexed by BitIndex.
        run.widths = new int[64];
        var preserved = run.preserved;
        // RSP starts at offset 0 relative to its entry value; System V allows 128 bytes below RSP
        // to be used without moving it, Windows none.
        var state = new State
        {
            RedZone = run.CallingAbi == CallingConvention.SystemV ? 128 : 0,
            Registers = { [Iced.Intel.Register.RSP] = new(0, 0) },
        };
        // Preserved register i gets tag bit 1UL << i, so the third one carries 0b100; CheckReturn
        // later tests that each still holds its own bit.
        for (var i = 0; i < preserved.Length; i++)
        {
            run.widths[i] = preserved[i].GetSize();
            state.Registers[preserved[i]] = new(1UL << i, null, false);
        }
        run.arguments?.Apply(state);
        foreach (var value in run.item.Values.Values)
            run.widths[BitIndex(value.Tag)] = value.Register.Bits / 8;
        run.data = run.item.Spans.Where(span => IsCodeData(span.Statement))
            .ToDictionary(span => span.At.Offset);
        run.machine = DecodeSpans(run.item.Spans, run.calls.References)
            .ToDictionary(step => step.Offset);
        // Each lifetime event must sit at the start of a decoded instruction, at a data span, or
        // at the function end; any other offset falls inside an instruction's bytes.
        foreach (var lifetime in run.item.Events)
        {
            if (lifetime.Offset != run.item.End &&
                !run.machine.ContainsKey(lifetime.Offset) &&
                !run.data.ContainsKey(lifetime.Offset))
                Unknown("директива времени жизни попала внутрь машинной " +
                    "инструкции", lifetime.Where);
        }
        // Keeps each event's original index so events sharing an offset stay in declaration order.
        run.events = run.item.Events.Select((value, index) => (
                Value: value, Index: index))
            .ToLookup(pair => pair.Value.Offset);
        run.work = new();
        // States are kept per (offset, attempt) pair, so the same offset reached on different
        // attempts is explored separately.
        var seen = new Dictionary<(int Offset, int Attempt),
            List<State>>();
        run.work.Enqueue((run.item.Start, 0, state, false));
        run.factory = new InstructionInfoFactory();
        run.returned = [];
        CompilationException? indeterminate = null;
        while (run.work.TryDequeue(out var current))
        {
            var node = (current.Offset, current.Attempt);
            if (!seen.TryGetValue(node, out var states))
                seen.Add(node, states = []);
            // Once a node holds 32 states, a widening entry is merged with the latest state equal
            // to it when computed values are ignored, so loops that keep changing those values can
            // converge.
            if (current.Widen && states.Count >= 32)
            {
                var partner = states.FindLast(candidate => candidate.Equivalent(
                    current.State, false));
                if (partner is not null)
                    current.State = current.State.WidenValues(partner);
            }
            // A state equivalent to one already explored here, computed values included, adds
            // nothing and is skipped.
            if (states.Any(candidate => candidate.Equivalent(current.State,
                    computed: true))) continue;
            try
            {
                // The limit is checked before adding, so it triggers when 256 states are already
                // stored for this node.
                if (states.Count >= 256)
                    Unknown("слишком много различных состояний на этом " +
                        "участке", run.item.Opening);
                states.Add(current.State);
                ExploreInstruction(current.Offset, current.Attempt,
                    current.State.Copy(), ref run);
            }
            catch (CompilationException exception) when (
                exception.AbiUndetermined)
            { indeterminate ??= exception; }
        }
        if (indeterminate is not null)
        {
            // At the top level the stored failure is rethrown; for a nested analysis a default
            // entry is returned in its place.
            if (arguments is null) { throw indeterminate; }
            run.returned.Add(default);
        }
        return [.. run.returned];
    }

    /// <summary>
    /// A fixup branch resolves through its symbol name; otherwise the decoded near target is used.
    /// Both must fall in [Start, End), the end excluded.
    /// </summary>
    private int BranchTarget(Function item, Decoded step)
    {
        if (step.Fixup is { } fixup)
        {
            if (symbols.TryGetValue(fixup.Name, out var symbol) &&
                symbol.Section == 0 && symbol.Offset >= item.Start &&
                symbol.Offset < item.End)
                return symbol.Offset;
        }
        else
        {
            var target = step.Instruction.NearBranchTarget;
            if (target >= (ulong)item.Start && target < (ulong)item.End)
                return (int)target;
        }
        Unknown("цель перехода находится вне проверяемой функции", where);
        return 0;
    }

    /// <summary>
    /// Position of the lowest set bit: mask 0b1000 gives 3.
    /// </summary>
    private static int BitIndex(ulong mask)
        => BitOperations.TrailingZeroCount(mask);

    // Проверка перед call: RSP должен быть вычислим, не выше адреса возврата
    // и выровнен так, чтобы после call он был на границе 16 байт; в Windows
    // x64 вызову нужны 32 свободных байта shadow space.
    private static void CheckCall(State state, CallingConvention abi, Location location,
        bool resolvedIndirect)
    {
        // Raised directly, unlike Unknown, and flags whether the call was an indirect call whose
        // target had been resolved.
        void Fail(string message) =>
            throw new CompilationException(message, location.Name, location.Line, location.Column)
            { ResolvedIndirectCallViolation = resolvedIndirect };
        if (state.Stack is null)
            Unknown("перед вызовом нельзя вычислить RSP" + Cause(state.Changes
                .GetValueOrDefault(Iced.Intel.Register.RSP)), location);
        var stack = state.Stack.Value;
        // Offsets are relative to RSP at entry, where the return address sits, so a positive value
        // means the frame popped past it.
        if (stack > 0)
            Fail("Нарушение ABI " + AbiName(abi) +
                ": перед вызовом RSP находится выше адреса возврата" +
                Cause(state.Changes.GetValueOrDefault(Iced.Intel.Register.RSP)));
        // Entry RSP is 8 bytes past a 16-byte boundary, so stack + 8 must be a multiple of 16: -8
        // passes, -16 gives 8 and fails.
        if ((stack + 8 & 15) != 0)
            Fail(
                $"Нарушение ABI {AbiName(abi)}: перед вызовом RSP не выровнен " +
                $"на 16 байт (RSP входа {stack:+#;-#;0})" +
                Cause(state.Changes.GetValueOrDefault(Iced.Intel.Register.RSP)));
        // RSP must be at least 32 below its entry value and no tracked slot may lie in the 32
        // bytes above RSP; with stack -40 any slot below -8 fails.
        if (abi == CallingConvention.Windows &&
            (stack > -32 || state.Slots.Any(pair => pair.Key < stack + 32)))
            Fail("Нарушение ABI Windows x64: вызову нужны 32 свободных " +
                "байта shadow space" +
                Cause(state.Changes.GetValueOrDefault(Iced.Intel.Register.RSP)));
    }

    // Проверка на ret: RSP должен вернуться к значению на входе, сохраняемые
    // регистры — восстановиться.
    private void CheckReturn(State state, Iced.Intel.Register[] preserved)
    {
        var stack = state.Stack;
        if (stack is null)
            Unknown("перед возвратом нельзя вычислить RSP" + Cause(state.Changes
                .GetValueOrDefault(Iced.Intel.Register.RSP)), where);
        // Lists preserved registers whose current cell no longer carries their own entry bit.
        var invalid = preserved.Select((register, index) => (
                Register: register, Bit: 1UL << index))
            .Where(item => (state.Get(item.Register).Tags &
                item.Bit) == 0)
            .ToArray();
        if (stack == 0 && invalid.Length == 0) return;
        var reasons = new List<string>();
        if (stack != 0)
            reasons.Add($"RSP не восстановлен (RSP входа " +
                $"{state.Stack:+#;-#;0})" + Cause(state.Changes.GetValueOrDefault(
                Iced.Intel.Register.RSP)));
        foreach (var (register, bit) in invalid)
        {
            // A recorded loss of the tag bit explains the failure better than the register's last
            // change, so it is tried first.
            var reason = $"{register} не восстановлен" + Cause(
                state.Losses.GetValueOrDefault(bit) ??
                state.Changes.GetValueOrDefault(register));
            if (state.Get(register).Unknown)
                reason = $"восстановление {register} нельзя доказать" +
                    Cause(state.Changes.GetValueOrDefault(register));
            reasons.Add(reason);
        }
        // With RSP restored and every failed register merely unknown, the result is reported as
        // unproven instead of rejected.
        if (stack == 0 && invalid.All(item =>
            state.Get(item.Register).Unknown))
            Unknown("на возврате " + string.Join(", ", reasons), where);
        Reject("Нарушение ABI на возврате: " + string.Join(", ", reasons));
    }

    // Находит идентификаторы в источнике инструкции и выясняет, какие из них
    // обозначают значения и участвуют в чтении на этом шаге.
    private void ReadNames(State state, Function item, Decoded step,
        InstructionInfo info)
    {
        var text = step.Source.Statement;
        // For `name <- expression` with a known value name, only the right side is checked, since
        // the name is written, not read.
        var binding = Assignment().Match(text);
        if (binding.Success &&
            binding.Groups[2].Value == "<-" &&
            item.Values.ContainsKey(binding.Groups[1].Value.Trim()))
            text = binding.Groups[3].Value;
        var command = SplitCommand(text).Item2;
        if (!binding.Success)
        {
            // Raw instructions use their operands before ';', comparisons keep their two operands,
            // and jumps and calls are not checked here.
            var operation = SplitCommand(text).Item1;
            if (operation == "инструкция")
                command = SplitCommand(command.Split(';', 2)[0]).Item2;
            if (operation is "прыжок" or "вызов" or "вызов_импорта")
                return;
            if (operation == "если" || operation == "если_знак")
            {
                var comparison = Comparison().Match(command);
                command = comparison.Groups[1].Value + " " +
                    comparison.Groups[3].Value;
            }
            text = command;
        }
        // Какие регистры инструкция читает, берётся из info; источник нужен
        // только чтобы сопоставить регистры с именами значений.
        foreach (Match occurrence in Identifier().Matches(text))
        {
            if (!item.Values.TryGetValue(occurrence.Value, out var value))
                continue;
            // A name counts only if the instruction really reads its register, compared after
            // mapping both to canonical registers.
            var probe = Physical(value.Register);
            if (!info.GetUsedRegisters().Any(entry =>
                Reads(entry.Access) && Canonical(entry.Register) == probe))
                continue;
            var cell = state.Get(probe);
            // The value fails if it is outside its lifetime on this path or its register no longer
            // carries its tag.
            if ((state.Active & value.Tag) == 0 ||
                (cell.Tags & value.Tag) == 0)
            {
                var cause = state.Losses.GetValueOrDefault(value.Tag);
                // A live value in a register of unknown content is reported as unproven rather
                // than lost.
                if ((state.Active & value.Tag) != 0 && cell.Unknown)
                    Unknown($"не доказана сохранность значения " +
                        $"«{value.Name}» в {probe}{Cause(cause)}", where);
                var condition = (state.Active & value.Tag) == 0
                    ? "вне времени жизни на этом пути" : "потеряно";
                Reject($"Значение «{value.Name}» в {probe} {condition}" +
                    Cause(cause));
            }
        }
    }

    /// <summary>
    /// Removes the value's tag from every register and stack slot first, so after binding it is
    /// tracked only in its own register; other tags there are kept.
    /// </summary>
    private static void Bind(State state, ValueName value)
    {
        var probe = Physical(value.Register);
        foreach (var register in state.Registers.Keys.ToArray())
            state.Registers[register] = state.Registers[register] with
            { Tags = state.Registers[register].Tags & ~value.Tag };
        foreach (var slot in state.Slots.Keys.ToArray())
        {
            var cell = state.Slots[slot];
            if ((cell.Value.Tags & value.Tag) != 0)
                state.Slots[slot] = cell with
                { Value = cell.Value with { Tags = cell.Value.Tags &
                    ~value.Tag } };
        }
        state.Active |= value.Tag;
        state.Registers[probe] = state.Get(probe) with
        { Tags = state.Get(probe).Tags | value.Tag };
    }
}
