/*
 * Answers editor queries over Fort sources. Symbol lookup lowers every source with a symbol
 * collector attached and then asks the lowering for the symbol at the given point. Syntax cards
 * join the built-in syntax and method cards, then either filter them by name or group them by
 * their catalog section. Member completion first finds the dot at the cursor and lowers with a
 * completion cursor; the lowering hands back cards by throwing CompletionFound. If that first pass
 * fails to compile, a second pass runs on the text cut at the dot, with its open blocks closed.
 */
#pragma warning disable SYSLIB1045

namespace Garlavik;

public static partial class FortCompiler {
    /// <summary>
    /// An empty list throws, because the platform is taken from the first source's name.
    /// </summary>
    public static FortSymbolInfo? FindSymbol(IReadOnlyList<Source> sources, string target, FortSourcePoint point) {
        if (sources.Count == 0) {
            throw new ArgumentException("Укажите исходники «Форта»", nameof(sources));
        }
        SymbolCollector symbols = new();
        Lowering lowering = new(sources, target, TargetPlatform(target, sources[0].Name), SourceFiles.ReadFortImport, null, symbols);
        lowering.Run();
        return lowering.DescribeSymbol(point, symbols);
    }

    /// <summary>
    /// The search text is trimmed, and an empty search matches every card, since any name contains
    /// the empty string.
    /// </summary>
    public static IReadOnlyList<FortSyntaxCard> SyntaxCards(string search = "") => [.. syntax.Concat(methods.Select(static method => method.Item2)).Where(card => card.Name.Contains(search.Trim(),
        StringComparison.OrdinalIgnoreCase)).OrderBy(static card => card.Name, StringComparer.CurrentCultureIgnoreCase)];

    /// <summary>
    /// Sections sort by their index in syntaxSectionOrder, so a section missing from that array
    /// gets -1 and sorts first; names break ties.
    /// </summary>
    public static IReadOnlyList<FortSyntaxCard> SyntaxSections() => [.. syntax.Select(static card => WithSection(card)).Select(static card => card with {
        Name = card.Section switch {
            "постоянный начинка" => "заметка памяти писать",
            _ => card.Name
        }}).Concat(methods.Select(static method => WithSection(method.Item2) with {
            Name = method.Item1 switch {
                not 0 => "заметка колания видения",
                _ => "заметка типа подкидыша"
            }
        })).OrderBy(static card => Array.IndexOf(syntaxSectionOrder, card.Section)).ThenBy(static card => card.Name, StringComparer.OrdinalIgnoreCase)];

    /// <summary>The card with the section the reference catalog gives the same card.</summary>
    private static FortSyntaxCard WithSection(FortSyntaxCard card) => card with {
        Section = FortReferenceCatalog.Cards.FirstOrDefault(entry => entry.Name == card.Name && entry.Description == card.Description)?.Section ?? card.Section
    };

    /// <summary>
    /// Line and column are 1-based, and the result is empty whenever the cursor cannot be placed or
    /// has no dot under or before it.
    /// </summary>
    public static IReadOnlyList<FortSyntaxCard> CompleteMembers(Source source, string target, int line, int column) {
        if (line < 1 || column < 1) {
            return [];
        }
        // Normalizing line endings makes every line break one "\n", so offsets can be counted in
        // single characters.
        string text = source.Text.ReplaceLineEndings("\n");
        int start = 0;
        // Each pass skips one line, leaving start at the first character of the requested line; a
        // missing line yields no cards.
        for (int current = 1; current < line; current++) {
            int next = text.IndexOf('\n', start);
            if (next < 0) {
                return [];
            }
            start = next + 1;
        }
        int end = text.IndexOf('\n', start);
        if (end < 0) {
            end = text.Length;
        }
        // A column one past the line's end is allowed: the cursor sits at the end of the line.
        if (column > end - start + 1) {
            return [];
        }
        // The cursor may sit on the dot or just after it. For the line "а." with column 3, the
        // column equals end - start + 1, text[1] is '.', and the column becomes 2.
        if (column == end - start + 1 || text[start + column - 1] != '.') {
            if (column < 2 || text[start + column - 2] != '.') {
                return [];
            }
            column--;
        }
        CompletionCursor cursor = new(source.Name, line, column);
        FortCompiler.Platform platform = TargetPlatform(target, source.Name);
        try {
            new Lowering([source], target, platform, SourceFiles.ReadFortImport, cursor, null).Run();
        } catch (CompletionFound found) {
            return found.Cards;
        } catch (CompilationException) {
            // Обычная неполная строка даёт ошибку; если до неё известен тип, заметки всё ещё нужны.
        }
        // This keeps the text through the dot: with start 0 and column 2, text[..2] is "а.".
        Source groupedSource = source with { Text = text[..(start + column)] };
        try {
            // One ";" line is appended per open block, so the cut text ends with its blocks
            // closed.
            int openBlocks = Lowering.CountOpenBlocks(groupedSource);
            if (openBlocks > 0) {
                groupedSource = groupedSource with {
                    Text = groupedSource.Text + "\n" + string.Join('\n', Enumerable.Repeat(";", openBlocks)) + "\n"
                };
            }
            new Lowering([groupedSource], target, platform, SourceFiles.ReadFortImport, cursor, null).Run();
        } catch (CompletionFound found) {
            return found.Cards;
        } catch (CompilationException) {
            // Неполная повторная привязка не даёт группу.
        }
        return [];
    }
}
