namespace Garlavik;

// The statement driver: walks the statements of a source, a macro body or a repeat, keeps the
// conditional-assembly stack, defines macros and structures, reads includes, and hands every
// remaining statement to AssembleStatement.
internal sealed partial class Assembler
{
    private readonly Stack<Conditional> conditions = new();
    private (string Name, StructureLayout Layout)? openStructure;

    private void ProcessStatements(IEnumerable<Statement> statements, int depth)
    {
        if (depth > 64) Reject("Слишком глубокое вложение макросов, повторов и включений");
        int openConditions = conditions.Count;
        using var input = statements.GetEnumerator();
        while (input.MoveNext())
        {
            var statement = input.Current;
            where = statement.Where;
            currentExpansion = statement.Expansion;
            // Every statement of an expansion counts, so runaway macros stop at a fixed size.
            if (depth > 0 && ++generatedLines > 10_000_000) Reject("Превышен предел числа строк раскрытия");
            if (statement.Text.Length == 0) continue;
            var (command, rest) = SplitCommand(statement.Text);
            switch (command)
            {
                case "если_при_сборке":
                    // An inactive part is skipped whole, so its condition is not evaluated.
                    bool active = IsConditionActive();
                    conditions.Push(new(active, active && ShortExpression("(" + rest + ")") != 0, false, where));
                    continue;
                case "если_цель":
                    // The same, for a list of targets: «если_цель win64, win64-obj».
                    bool open = IsConditionActive();
                    conditions.Push(new(open, open && rest.Split(',', StringSplitOptions.TrimEntries).Contains(buildOptions.Target), false, where));
                    continue;
                case "иначе_при_сборке":
                    if (conditions.Count == openConditions || conditions.Peek().Otherwise || rest.Length != 0)
                        Reject("«иначе_при_сборке» без открытого «если_при_сборке»");
                    conditions.Push(conditions.Pop() with { Otherwise = true });
                    continue;
                case "конец_условия":
                    if (conditions.Count == openConditions || rest.Length != 0)
                        Reject("«конец_условия» без открытого «если_при_сборке»");
                    conditions.Pop();
                    continue;
            }
            if (!IsConditionActive()) continue;
            switch (command)
            {
                case "макрос":
                {
                    var (name, parameters) = SplitCommand(rest);
                    if (!Name().IsMatch(name) || macros.ContainsKey(name)) Reject("Ожидается «макрос имя параметры» с новым именем");
                    var body = new List<Statement>();
                    while (true)
                    {
                        if (!input.MoveNext()) Reject($"Макрос «{name}» должен завершаться «конец_макроса»");
                        if (SplitCommand(input.Current.Text).Name == "конец_макроса") break;
                        if (SplitCommand(input.Current.Text).Name == "макрос") Reject("Макрос объявляется вне другого макроса");
                        body.Add(input.Current);
                    }
                    macros.Add(name, new Macro(ReadMacroParameters(parameters), body));
                    continue;
                }
                case "повторить_при_сборке":
                    ExpandRepeat(rest, ReadRepeatBody(input), depth, statement);
                    continue;
                case "включить":
                    Include(rest, depth);
                    continue;
            }
            if (macros.ContainsKey(command))
            {
                ExpandMacro(statement.Text, depth, statement);
                continue;
            }
            AssembleStatement(statement.Text);
        }
        if (conditions.Count != openConditions)
        {
            where = conditions.Peek().Opening;
            Reject("Незакрытое «если_при_сборке»");
        }
        if (depth == 0 && openStructure is { } structure) Reject($"Структура «{structure.Name}» должна завершаться «конец_структуры»");
    }

    /// <summary>
    /// The path is in quotes and relative to the including file. A file read once is kept, so
    /// every later include of it, and every pass of branch widening, reads the same text.
    /// </summary>
    private void Include(string text, int depth)
    {
        if (text.Length < 2 || text[0] != '"' || text[^1] != '"') Reject("Ожидается «включить \"файл.бз\"»");
        var path = Path.GetFullPath(text[1..^1], Path.GetDirectoryName(Path.GetFullPath(where.Name))!);
        if (!includedSources!.TryGetValue(path, out var source))
        {
            try { source = buildOptions.ReadGarlavikInclude?.Invoke(path) ?? SourceFiles.Read(path); }
            catch (IOException) { Reject($"Не удалось прочитать включаемый файл «{text[1..^1]}»"); }
            includedSources.Add(path, source);
        }
        var caller = where;
        ProcessSource(source, depth + 1);
        where = caller;
    }

    /// <summary>
    /// «структура Имя» opens a layout, each «поле имя, размер» places a field at the next offset
    /// aligned to its size, and «конец_структуры» rounds the size up to the largest alignment.
    /// The constants Имя.поле (the offset) and Имя.размер are then defined.
    /// </summary>
    private bool StructureDirective(string command, string rest)
    {
        if (openStructure is not { } open)
        {
            if (command != "структура") return false;
            if (!Name().IsMatch(rest) || structures.ContainsKey(rest)) Reject("Ожидается «структура Имя» с новым именем");
            openStructure = (rest, new StructureLayout(0, 1));
            return true;
        }
        var (name, layout) = open;
        switch (command)
        {
            case "поле":
            {
                var parts = rest.Split(',', 2, StringSplitOptions.TrimEntries);
                if (parts.Length != 2 || !Name().IsMatch(parts[0]) || layout.Fields.ContainsKey(parts[0])) Reject("Ожидается «поле имя, размер» с новым именем");
                var size = Value(parts[1]);
                if (size == 0 || size > 1 << 20) Reject("Размер поля должен быть от 1 байта до 1 МиБ");
                var fieldAlignment = size is 1 or 2 or 4 or 8 ? (int)size : size % 8 == 0 ? 8 : 1;
                var offset = Align(layout.Size, fieldAlignment);
                // A with-copy shares the Fields dictionary, so the layout grows in place.
                var next = layout with { Size = offset + (int)size, Alignment = Math.Max(layout.Alignment, fieldAlignment) };
                next.Fields.Add(parts[0], new FieldLayout(offset, (int)size));
                openStructure = (name, next);
                return true;
            }
            case "конец_структуры":
            {
                var final = layout with { Size = Align(layout.Size, layout.Alignment) };
                foreach (var field in final.Fields)
                    constants.Add(name + "." + field.Key, (ulong)field.Value.Offset);
                constants.Add(name + ".размер", (ulong)final.Size);
                structures.Add(name, final);
                openStructure = null;
                return true;
            }
            default:
                Reject($"В структуре «{name}» допускаются только «поле» и «конец_структуры»");
                return true;
        }
    }
}
