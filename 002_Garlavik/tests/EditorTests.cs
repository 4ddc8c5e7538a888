/*
 * Calls the compiler's editor entry points directly on in-memory sources: member completion,
 * symbol lookup, syntax cards and sections, and the bilingual reference catalog. Positions are
 * 1-based lines and columns. A completion column points just after the dot, and a symbol point may
 * fall anywhere inside the name.
 */
using Xunit;

namespace Garlavik.Tests;

// The calls an editor makes: member completion, symbol lookup, syntax cards and the reference catalog.
public sealed class EditorTests
{
    [Fact]
    public void CompletionGivesTheMembersOfTheTypeBeforeTheDot()
    {
        var text = "функция начало(): число<32>\n    кон имя: строка = \"чай\"\n    кон н = имя.Длина()\n    вернуть н\n;\n";
        // In "    кон н = имя.Длина()" the dot is column 16, so column 17 is the first character
        // after it; in "    цены." column 10 is just past the dot.
        Assert.Equal(["Длина", "Разобрать", "Содержит"], FortCompiler.CompleteMembers(new Source("/tmp/а.ф", text), "linux64", 3, 17).Select(card => card.Name));
        var list = "функция начало(): число<32>\n    кон цены = массив<число<32>>()\n    цены.\n    вернуть 0\n;\n";
        Assert.Contains("Добавить", FortCompiler.CompleteMembers(new Source("/tmp/б.ф", list), "linux64", 3, 10).Select(card => card.Name));
    }

    [Fact]
    public void CompletionInsideAnUnfinishedTryBlockStillFindsTheMembers()
    {
        // The unclosed string stops the whole file from lowering, so the text is cut after the dot
        // and every open block, the «попытка» block among them, is closed.
        var text = "функция начало(): число<32>\n    кон имя: строка = \"чай\"\n    попытка\n        кон н = имя.\n        сообщить(\"незакрыто\n";
        Assert.Equal(["Длина", "Разобрать", "Содержит"], FortCompiler.CompleteMembers(new Source("/tmp/в.ф", text), "linux64", 4, 21).Select(card => card.Name));
    }

    [Fact]
    public void FindSymbolDescribesTheProcedureUnderACallAndNothingElsewhere()
    {
        var text = "функция Сумма(а: число<32>, б: число<32>): число<32>\n    вернуть а + б\n;\nфункция начало(): число<32>\n    вернуть Сумма(1, 2)\n;\n";
        var source = new Source("/tmp/г.ф", text);
        // Column 14 is inside «Сумма»; the reported call is at 13, where the name starts, and the
        // definition at (1,9) is the name after «функция ».
        var info = FortCompiler.FindSymbol([source], "linux64", new FortSourcePoint("/tmp/г.ф", 5, 14))!;
        Assert.Equal("метод Сумма(а: число<32>, б: число<32>): число<32>", info.Signature);
        Assert.Equal(new FortSourcePoint("/tmp/г.ф", 1, 9), info.Definition);
        Assert.Equal([new FortSourcePoint("/tmp/г.ф", 5, 13)], info.Calls);
        Assert.Equal(["а", "б"], info.Parameters.Select(parameter => parameter.Name));
        Assert.Null(FortCompiler.FindSymbol([source], "linux64", new FortSourcePoint("/tmp/г.ф", 2, 5)));
    }

    [Fact]
    public void SyntaxCardsAndSectionsCoverEveryCardInSectionOrder()
    {
        Assert.Equal(["для каждого", "для пер"], FortCompiler.SyntaxCards("для").Select(card => card.Name));
        var sections = FortCompiler.SyntaxSections();
        Assert.Equal(FortCompiler.SyntaxCards().Count, sections.Count);
        string[] order = ["Типы данных", "Типы данных/Коллекции", "Переменные и константы", "Циклы", "Функции", "Методы/Строки и символы", "Базовая/Формы"];
        // Each section's first card index must be present and increasing, so the sections appear
        // in the listed order.
        var firstOf = order.Select(section => sections.ToList().FindIndex(card => card.Section == section)).ToArray();
        Assert.All(firstOf, index => Assert.True(index >= 0));
        Assert.Equal(firstOf.Order(), firstOf);
    }

    [Fact]
    public void TheCatalogAnswersInRussianAndEnglish()
    {
        // false selects the Russian catalog and true the English one; both hold the same cards.
        var russian = FortReferenceCatalog.GetCards(false);
        var english = FortReferenceCatalog.GetCards(true);
        Assert.Equal(russian.Count, english.Count);
        Assert.Equal("пока", FortReferenceCatalog.Search(russian, "цикл").First().Name);
        Assert.Equal("пока", FortReferenceCatalog.Search(english, "loop").First().Name);
        Assert.Contains("Loops", english.First(card => card.Name == "пока").PathLabels!);
        var open = FortReferenceCatalog.Search(russian, "Потоки.ОткрытьЧтение").First();
        Assert.Equal(("Базовая.Потоки.ОткрытьЧтение", "поток"), (open.FullName, open.Result));
        // OwnerName maps the generic «таблица<цел>» to the owner name «таблица_значений».
        Assert.Equal("таблица_значений", FortReferenceCatalog.OwnerName("таблица<цел>"));
        // The rows name what user code calls: the library written in ФОРТ and the generic collections.
        Assert.Equal("дата", russian.Single(card => card.FullName == "Базовая.Даты.Сейчас").Result);
        Assert.Equal("массив<T>", russian.Single(card => card.FullName == "Базовая.Коллекции.Список.Создать").Result);
        // Internal names such as the console primitive and КалендарьТекст must not appear as
        // cards.
        Assert.DoesNotContain(russian, card => card.FullName is "Базовая.Консоль.сообщить" or "Базовая.Служебная.КалендарьТекст");
    }
}
