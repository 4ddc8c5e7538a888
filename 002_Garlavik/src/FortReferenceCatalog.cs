/*
 * Builds a searchable syntax reference for the Fort language from tab-separated resources embedded
 * in the assembly. ReadCards turns each row of a syntax table into a FortReferenceCard by
 * splitting its signature into owner, parameter list and result type, then MergeLibraryCards folds
 * in the library index, replacing matching declarations while keeping their hand-written text. The
 * default card set is built during type initialization; the English set is built on first request
 * and adds translated path labels. Search filters and ranks any card sequence against a free-text
 * query.
 */
#pragma warning disable CA1002
namespace Garlavik;

public static class FortReferenceCatalog {
    /// <summary>
    /// Lazy keeps the English resource unread until GetCards(true) is first called, and its default
    /// thread-safe mode builds the array once even under concurrent first calls.
    /// </summary>
    static readonly Lazy<FortReferenceCard[]> EnglishCards = new(ReadEnglishCards);

    public static IReadOnlyList<FortReferenceCard> Cards { get; }
        = ReadCards("FortSyntax.tsv");

    public static IReadOnlyList<FortReferenceCard> GetCards(bool english)
        => english ? EnglishCards.Value : Cards;

    /// <summary>
    /// The English table is parsed and merged exactly like the default one; the only extra step is
    /// filling PathLabels by passing each segment of the card's Path through EnglishLabel.
    /// </summary>
    static FortReferenceCard[] ReadEnglishCards()
        => ReadCards("FortSyntax.en.tsv")
           .Select(card => card with {
               PathLabels = card.Path.Select(EnglishLabel).ToArray()
           })
           .ToArray();

    /// <summary>
    /// Names missing from this table pass through unchanged, so an untranslated segment still shows
    /// its original text; several spelling variants map to the same English label.
    /// </summary>
    static string EnglishLabel(string name) => name switch {
        "Язык" => "Language",
        "АБИ" => "ABI",
        "Базовая" => "Базовая (standard library)",
        "Базы данных" or "Данные" => "Databases",
        "Байты" => "Bytes",
        "Библиотеки" => "Libraries",
        "Биты" => "Bits",
        "Блокировки" => "Locks",
        "БлокировкаЧтенияЗаписи" => "Read-write lock",
        "Большие целые" or "БольшиеЦелые" => "Big integers",
        "Буфер" => "Buffer",
        "Ввод-вывод и сеть" => "I/O and networking",
        "Веб" => "Web",
        "Векторы" => "Vectors",
        "Вещественные" => "Floating-point numbers",
        "ВПамяти" => "In-memory streams",
        "ВремяСуток" => "Time of day",
        "Встроенные функции" => "Built-in functions",
        "Выражения и операторы" => "Expressions and operators",
        "Вычисления" => "Compute",
        "ОбучениеFP32" => "FP32 training",
        "ЯзыковыеМодели" => "Language models",
        "Графемы" => "Graphemes",
        "Даты" => "Dates and times",
        "ДатыСоСмещением" => "Dates with UTC offsets",
        "Дерево" => "Document tree",
        "Диагностика" => "Diagnostics",
        "Доступ к элементам" => "Element access",
        "Журнал" => "Logging",
        "Задачи и процессы" => "Tasks and processes",
        "ЗаписьПотока" => "Stream writing",
        "Значок" => "Icons",
        "Идентификаторы" => "Identifiers",
        "ИИ" => "AI",
        "ИИ и Python" => "AI and Python",
        "Интервалы" => "Intervals",
        "Исключения" => "Exceptions",
        "Каналы" => "Channels",
        "КаналЦелых" => "Integer channels",
        "Каталоги" => "Directories",
        "Кватернионы" => "Quaternions",
        "Ключи" => "Keys",
        "Кодировки" => "Encodings",
        "Коллекции" => "Collections",
        "Комплексные" => "Complex numbers",
        "Консоль" => "Console",
        "Криптография" => "Cryptography",
        "Культуры" => "Cultures",
        "Логика" => "Boolean operations",
        "Математика" => "Mathematics",
        "Матрицы" => "Matrices",
        "Метаданные" => "Metadata",
        "Метрики" => "Metrics",
        "Методы" => "Methods",
        "Многопоточность" => "Concurrency",
        "Модули и доступ" => "Modules and visibility",
        "Наблюдение" => "Monitoring",
        "Нативный код" => "Native code",
        "Нормализация" => "Normalization",
        "ОбменКлючами" => "Key exchange",
        "Объявления" => "Declarations",
        "ОС" => "Operating system",
        "Ожидание" => "Waiting",
        "Отмена" => "Cancellation",
        "Ошибки" => "Errors",
        "Параллельно" => "Parallel operations",
        "Переменные и константы" => "Variables and constants",
        "Планировщик" => "Scheduler",
        "Поля" => "Fields",
        "Порты" => "Ports",
        "Порты и USB" => "Ports and USB",
        "Потоки" => "Streams",
        "Почта" => "Mail",
        "Преобразования" => "Conversions",
        "Причина" => "Reason codes",
        "Проверки" => "Checks",
        "Процессы" => "Processes",
        "Пути" => "Paths",
        "Регулярные выражения" or "РегулярныеВыражения" => "Regular expressions",
        "Результаты операций" => "Operation results",
        "Сборщик" => "Builder",
        "Семафор" => "Semaphore",
        "Сервер" => "Server",
        "Сертификаты" => "Certificates",
        "Сеть" => "Networking",
        "Сжатие" => "Compression",
        "СистемныеКультуры" => "System cultures",
        "СистемныеЧасовыеПояса" => "System time zones",
        "Словарь32" => "32-bit integer maps",
        "Служебная" => "Utilities",
        "Случайность" or "Случайные" => "Random values",
        "События" => "Events",
        "Создание" => "Creation",
        "Сокеты" => "Sockets",
        "Среда" => "Environment",
        "Строки и символы" => "Strings and characters",
        "Структуры" => "Structures",
        "Таблицы значений" => "Value tables",
        "Таймеры" => "Timers",
        "Текст" => "Text",
        "Тензоры" => "Tensors",
        "Типы" or "Типы данных" => "Data types",
        "Трассировка" => "Tracing",
        "Управление ресурсами" => "Resource management",
        "Условия и выбор" => "Branching",
        "Файлы" => "Files",
        "ФиксированныеЦелые" => "Fixed-width integers",
        "Форматы" => "Formats",
        "Формы" => "Forms",
        "Функции" => "Functions",
        "Хеши" => "Hashes",
        "Циклы" => "Loops",
        "Часовые пояса" or "ЧасовыеПояса" => "Time zones",
        "Числа" => "Numbers",
        "Чтение" => "Reading",
        "ЧтениеДокумента" => "Document reading",
        "ЧтениеПотока" => "Stream reading",
        "Штрихкоды" => "Barcodes",
        "Ячейка" => "Cells",
        _ => name
    };

    /// <summary>
    /// Rows with fewer than five tab-separated columns are skipped silently; columns five and six
    /// are optional and become null when absent or empty.
    /// </summary>
    static FortReferenceCard[] ReadCards(string resource) {
        using var stream = typeof(FortReferenceCatalog).Assembly.GetManifestResourceStream(resource)
            ?? throw new IOException("Missing syntax reference resource: " + resource);
        using var reader = new StreamReader(stream);
        var cards = new List<FortReferenceCard>();
        while (reader.ReadLine() is { } line) {
            var column = line.Split('\t');
            if (column.Length < 5) {
                continue;
            }
            var signature = column[1];
            // With no '(' both start and end stay negative, so the card gets no owner, no
            // parameters and no result; an unbalanced '(' leaves an owner but no parameters.
            var start = signature.IndexOf('(');
            var end = start < 0 ? -1 : EndOfParameters(signature, start);
            var name = column[0];
            string? owner = null;
            // The owner is the text before '(' minus a trailing "." plus the name. For example,
            // name "Открыть" and signature "Файл.Открыть(путь, режим) → поток" give owner "Файл",
            // parameters "путь" and "режим", and result "поток".
            if ((start < 0 ? "" : signature[..start].Trim()) is var qualified && qualified.EndsWith("." + name, StringComparison.Ordinal))
                owner = qualified[..^(name.Length + 1)];
            // Owners under "Базовая." get no public owner, so their full name keeps the raw
            // qualified owner; other owners are normalized, so "таблица<цел>" becomes
            // "таблица_значений".
            var publicOwner = owner is not null && !owner.StartsWith("Базовая.", StringComparison.Ordinal)
                ? OwnerName(owner)
                : null;
            // Text after the closing parenthesis counts as a result type only when it begins with
            // '→'; anything else is ignored.
            var result = end < 0 ? "" : signature[(end + 1)..].TrimStart();
            var targets = column.Length > 6 ? column[6].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) : null;
            // Column three stores line breaks as '↵' so multi-line text fits in a single TSV row.
            cards.Add(new FortReferenceCard(
                name,
                owner is null ? name : (publicOwner ?? owner) + "." + name,
                publicOwner,
                signature,
                column[2],
                end < 0 ? [] : Parameters(signature[(start + 1)..end]),
                result.StartsWith('→') ? result[1..].Trim() : null,
                column.Length > 5 && column[5].Length > 0 ? column[5] : null,
                column[3].Replace('↵', '\n'),
                column[4],
                targets,
                null));
        }
        // The merge has to run after every syntax row is loaded, because it looks declarations up
        // by full name across the whole list.
        MergeLibraryCards(cards);
        return [.. cards];
    }

    /// <summary>
    /// Five-column rows describe functions (owner, name, the text placed between the full name and
    /// the parentheses, parameters, result); six-column rows describe constants, whose signature is
    /// written as "кон" followed by the name and type. An empty result or "без результата" means no
    /// result. The section path turns "Базовая.А.Б" into "Базовая/А/Б".
    /// </summary>
    static void MergeLibraryCards(List<FortReferenceCard> cards) {
        using var stream = typeof(FortReferenceCatalog).Assembly.GetManifestResourceStream("FortApi.tsv")
            ?? throw new IOException("Индекс публичных функций «Базовой» отсутствует в поставке");
        using var reader = new StreamReader(stream);
        var library = new List<FortReferenceCard>();
        while (reader.ReadLine() is { } line) {
            var column = line.Split('\t');
            if (column.Length is 5 or 6) {
                var owner = column[0];
                var name = column[1];
                var full = owner + "." + name;
                var typeOnly = column.Length == 6;
                var signature = typeOnly ? "кон " + full : $"{full}{column[2]}({column[3]})";
                if (column[4].Length > 0 && column[4] != "без результата")
                    signature += (typeOnly ? " : " : " → ") + column[4];
                library.Add(new(name, full, null, signature, "", Parameters(column[3]),
                    column[4].Length > 0 && column[4] != "без результата" ? column[4] : null,
                    null, "", owner == "Базовая" ? owner : "Базовая/" + owner["Базовая.".Length..].Replace('.', '/'),
                    null, null));
            }
        }
        // Each library card is paired with the declaration whose parameter list is ordinally
        // identical. A lone overload and a lone declaration are paired even when their parameters
        // differ. A paired library card replaces the declaration but inherits its description,
        // example, failure text, section and targets; an unpaired one is appended.
        foreach (var overloads in library.GroupBy(card => card.FullName, StringComparer.Ordinal)) {
            // Indexes are captured so a replacement lands at the declaration's original position.
            // Appends only grow the list at its end, so the captured indexes stay valid.
            var declarations = cards.Select((card, index) => (card, index))
                .Where(item => item.card.FullName == overloads.Key)
                .ToArray();
            foreach (var declaration in overloads.ToArray()) {
                var match = declarations.FirstOrDefault(item =>
                    item.card.Parameters.SequenceEqual(declaration.Parameters));
                if (match.card is null && overloads.Count() == 1 && declarations.Length == 1)
                    match = declarations[0];
                if (match.card is null)
                    cards.Add(declaration);
                else
                    cards[match.index] = declaration with {
                        Description = match.card.Description, Example = match.card.Example,
                        Failure = match.card.Failure, Section = match.card.Section,
                        Targets = match.card.Targets
                    };
            }
        }
    }

    /// <summary>
    /// Counts nesting depth from the opening parenthesis and returns the index of the ')' that
    /// closes it, or -1 if it is never closed. For "f(a(b), c)" with start 1, the result is the
    /// final index, 9.
    /// </summary>
    static int EndOfParameters(string signature, int start) {
        var depth = 1;
        for (var index = start + 1; index < signature.Length; index++) {
            if (signature[index] == '(') depth++;
            else if (signature[index] == ')' && --depth == 0) return index;
        }
        return -1;
    }

    /// <summary>
    /// Splits only on commas at nesting depth zero, with (), &lt;&gt; and [] all counting as
    /// nesting. For example, "а: словарь&lt;строка, цел&gt;, б" yields two parameters. Empty text
    /// yields none, while text made only of whitespace yields one empty parameter.
    /// </summary>
    static string[] Parameters(string text) {
        if (text.Length == 0) return [];
        List<string> parameters = [];
        var depth = 0;
        var start = 0;
        for (var index = 0; index < text.Length; index++) {
            if (text[index] is '(' or '<' or '[') depth++;
            else if (text[index] is ')' or '>' or ']') depth--;
            else if (text[index] == ',' && depth == 0) {
                parameters.Add(text[start..index].Trim());
                start = index + 1;
            }
        }
        parameters.Add(text[start..].Trim());
        return [.. parameters];
    }

    /// <summary>
    /// Drops generic arguments from the first '&lt;' onward, then maps the two aliases onto the
    /// names used as card owners.
    /// </summary>
    public static string? OwnerName(string name) {
        var baseName = name.Trim().Split('<')[0];
        return baseName switch {
            "таблица" => "таблица_значений",
            "запись" => "структура",
            _ => baseName
        };
    }

    /// <summary>
    /// A query of only whitespace returns the input unchanged. Otherwise a card is kept if it
    /// matches exactly or if every normalized word occurs in its text. Exact matches come first,
    /// then cards whose full name holds all the words. Both sorts are stable, so ties keep their
    /// input order.
    /// </summary>
    public static IEnumerable<FortReferenceCard> Search(IEnumerable<FortReferenceCard> cards, string query) {
        var words = Normalize(query).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return cards;
        return cards.Where(card => Matches(card, query) ||
                words.All(word => Includes(card, word)))
            .OrderByDescending(card => Matches(card, query))
            .ThenByDescending(card => words.All(word =>
                Normalize(card.FullName).Contains(word, StringComparison.Ordinal)));
    }


    /// <summary>
    /// Search words and card text go through the same normalization, so "Ёлка" and "елка" compare
    /// equal.
    /// </summary>
    static string Normalize(string value) => value.ToLowerInvariant()
        .Replace('ё', 'е').Replace("эксель", "excel");

    static bool Includes(FortReferenceCard card, string word) {
        // Null Targets and PathLabels count as empty, and string.Join writes null fields as empty
        // text. Because fields are joined with spaces and words contain no whitespace, a word
        // never matches across two fields.
        ReadOnlySpan<string> fields = [
            card.FullName, card.Signature, card.Description, card.Section, card.Example,
            card.Failure, string.Join(" ", card.Path), string.Join(" ", card.PathLabels ?? []),
            string.Join(" ", card.Targets ?? [])
        ];
        return Normalize(string.Join(' ', fields)).Contains(word, StringComparison.Ordinal);
    }

    /// <summary>
    /// Unlike the word search, this check uses the raw query, compared case-insensitively with the
    /// name or the full name.
    /// </summary>
    static bool Matches(FortReferenceCard card, string query) {
        if (query.Equals(card.Name, StringComparison.OrdinalIgnoreCase) ||
            query.Equals(card.FullName, StringComparison.OrdinalIgnoreCase)) return true;
        // For library cards a query without the "Базовая." prefix also matches, and the
        // owner-alias form below is never tried.
        if (card.FullName.StartsWith("Базовая.", StringComparison.Ordinal))
            return query.Equals(card.FullName["Базовая.".Length..], StringComparison.OrdinalIgnoreCase);
        // The form "owner.name" matches when the owner part normalizes to the card's Owner. For
        // example, "запись.Поле" matches a card with Owner "структура" and Name "Поле". A leading
        // dot gives separator 0 and no match.
        var separator = query.LastIndexOf('.');
        return separator > 0 &&
               OwnerName(query[..separator]) == card.Owner &&
               query[(separator + 1)..].Equals(card.Name, StringComparison.OrdinalIgnoreCase);
    }
}

public sealed record FortSourcePoint(string File, int Line, int Column);
public sealed record FortParameterInfo(string Name, string Type);
