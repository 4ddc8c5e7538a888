using Xunit;

namespace Garlavik.Tests;

// ФОРТ programs lowered to Garlavik text and assembled, as garlavik-native builds them.
public sealed class FortTests
{
    private readonly Workspace work = new();

    private void WriteProgram()
    {
        work.Write("библиотека.ф", """
            функция Удвоить(значение: число<32>): число<32>
                вернуть значение * 2
            ;
            """);
        work.Write("программа.ф", """
            подключить "библиотека.ф"
            тип Код = число<32>
            в_модуле пер вызовов: число<32> = 0
            функция Сумма(а: число<32>, б: число<32>): Код
                вызовов += 1
                вернуть а + б
            ;
            функция начало(): число<32>
                кон большое: число<64> = 5000000000
                пер итог: число<32> = 0
                для пер н = 1 по 4
                    итог += н
                ;
                пер счёт: число<32> = 0
                пока истина, счёт+
                    если счёт == 3
                        прервать
                    ;
                ;
                выбор итог
                когда 10
                    сообщить("десять")
                иначе
                    сообщить("не десять")
                ;
                если большое < 0
                    сообщить("отрицательное")
                иначеЕсли большое > 4000000000
                    сообщить("большое")
                ;
                если Сумма(б: 2, а: 40) == 42 и Удвоить(счёт) == 6 и вызовов == 1
                    сообщить("вызовы верны")
                ;
                вернуть итог
            ;
            """);
    }

    [Fact]
    public void ProgramWithProceduresLoopsAndChoicesRunsOnLinux()
    {
        WriteProgram();
        Assert.Equal((10, "десять\nбольшое\nвызовы верны\n"), work.BuildAndRun("программа.ф"));
    }

    [Fact]
    public void ScriptModeRunsTopLevelCommands()
    {
        work.Write("скрипт.ф", "сообщить(\"скрипт\")\nкон а: число<32> = 2\nесли а == 2\n    сообщить(\"два\")\n;\n");
        Assert.Equal((0, "скрипт\nдва\n"), work.BuildAndRun("скрипт.ф"));
    }

    [Fact]
    public void RaisedExceptionIsCaughtWithItsCode()
    {
        work.Write("исключение.ф", """
            функция Проверить(к: число<32>): число<32>
                если к > 2
                    кон код: число<32> = 7
                    вызватьИсключение(код, "слишком много")
                ;
                вернуть к
            ;
            функция начало(): число<32>
                попытка
                    Проверить(5)
                    сообщить("не сюда")
                исключение ошибка
                    сообщить("поймано")
                    вернуть ошибка.Код()
                ;
                вернуть 0
            ;
            """);
        Assert.Equal((7, "поймано\n"), work.BuildAndRun("исключение.ф"));
    }

    [Fact]
    public void StringMembersAndDatesRunThroughTheLibrarySections()
    {
        work.Write("даты.ф", """
            функция начало(): число<32>
                кон т: строка = "горячий чай"
                если т.Содержит("чай") и не т.Содержит("кофе") и т.Длина() == 11
                    сообщить("строка верна")
                ;
                кон а = дата(2024, 2, 28)
                кон б = а.ПрибавитьДни(2)
                если б == дата("01.03.2024") и б.Месяц() == 3 и б.День() == 1 и б - а == 2
                    сообщить("даты верны")
                ;
                если дата("2023-12-31").ПрибавитьДни(1).Год() == 2024
                    сообщить("новый год")
                ;
                вернуть 0
            ;
            """);
        Assert.Equal((0, "строка верна\nдаты верны\nновый год\n"), work.BuildAndRun("даты.ф"));
    }

    [Fact]
    public void NumbersAndDatesPrintAsText()
    {
        work.Write("числа.ф", """
            функция начало(): число<32>
                кон к: число<32> = -1234
                сообщить(к)
                кон б: число<64> = 9000000000
                сообщить(б)
                кон ц: число<д> = 19.99
                сообщить(ц)
                кон м: число<д> = -0.5
                сообщить(м)
                сообщить(дата("31.12.2023 23:59:58").ВСтроку())
                вернуть 0
            ;
            """);
        Assert.Equal((0, "-1234\n9000000000\n19.99\n-0.5\n31.12.2023 23:59:58\n"), work.BuildAndRun("числа.ф"));
        var image = work.Write("числа.exe", "");
        File.WriteAllBytes(image, work.Build("win64", "числа.ф"));
        Assert.Contains("VirtualAlloc", Workspace.Run("objdump", "-p", image).Output);
    }

    [Fact]
    public void ListsGrowWalkFilterMapAndSort()
    {
        work.Write("списки.ф", """
            функция начало(): число<32>
                кон цены = массив<число<32>>()
                пер н: число<32> = 0
                пока н < 20
                    цены.Добавить(н * 10)
                    н += 1
                ;
                пер сумма: число<32> = 0
                для каждого цена из цены
                    сумма += цена
                ;
                сообщить(сумма)
                цены.УдалитьПоИндексу(0)
                если цены.Содержит(190) и не цены.Содержит(5) и цены.Получить(0, -1) == 10 и цены.Получить(50) == пусто
                    сообщить(цены.Количество())
                ;
                кон дорогие = цены.Отобрать(цена => цена > 150).Преобразовать(цена => цена * 2)
                сообщить(дорогие.Получить(0, 0))
                кон ф = фиксМассив<число<32>>(3, 7)
                сообщить(ф.Получить(2, 0))
                кон имена = массив<строка>()
                имена.Добавить("чай")
                имена.Добавить("апельсин")
                имена.Добавить("чайник")
                для каждого имя из имена.Отсортировать(имя => имя)
                    сообщить(имя)
                ;
                цены.Закрыть()
                вернуть 0
            ;
            """);
        Assert.Equal((0, "1900\n19\n320\n7\nапельсин\nчай\nчайник\n"), work.BuildAndRun("списки.ф"));
        var image = work.Write("списки.exe", "");
        File.WriteAllBytes(image, work.Build("win64", "списки.ф"));
        Assert.Equal(0, Workspace.Run("objdump", "-d", image).Code);
    }

    [Theory]
    [InlineData("win64"), InlineData("win64-obj"), InlineData("linux64-obj")]
    public void TheSameProgramBuildsForWindowsAndObjects(string target)
    {
        WriteProgram();
        var image = work.Write("образ", "");
        File.WriteAllBytes(image, work.Build(target, "программа.ф"));
        var check = Workspace.Run("objdump", "-d", image);
        Assert.True(check.Code == 0 && check.Error.Length == 0, check.Error);
    }

    [Theory]
    [InlineData("функция начало(): число<32>\n    вернуть неизвестное\n;\n", "(2,13): Переменная не объявлена в текущей области: «неизвестное»")]
    [InlineData("функция начало(): число<32>\n    кон а: число<32> = \"строка\"\n    вернуть а\n;\n", "(2,9): Ожидается тип «число<32>», получен «строка»")]
    [InlineData("функция помощь(): число<32>\n    вернуть 1\n;\n", "(1,1): Объявите «функция начало(): число<32>» или напишите команды прямо в главном файле")]
    public void MistakeFailsWithFileLineAndColumn(string text, string message)
    {
        work.Write("ошибка.ф", text);
        var error = Assert.Throws<CompilationException>(() => work.Build("linux64", "ошибка.ф"));
        Assert.EndsWith("ошибка.ф" + message, error.Message);
    }
}
