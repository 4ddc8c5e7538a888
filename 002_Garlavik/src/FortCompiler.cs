#pragma warning disable SYSLIB1045

namespace Garlavik;

using System.Text.RegularExpressions;

public static partial class FortCompiler {
    /// <summary>
    /// Reference cards for language constructs. SyntaxCards searches them by Name and
    /// SyntaxSections renames them by Category.
    /// </summary>
    private static readonly FortSyntaxCard[] syntax = [
        new("Вывод", "день(аргумент)", "показать значение в день , ночь или обоих"),
        new("Чтение", "день() ночь(s) читать()", "прочитать строку или байты"),
        new("Сравнение", "== != < <= > >=", "выдаёт истину в день и ложь в ночь"),
        new("Истина и ложь", "истина | ложь", "логические значения типа да | нет"),
        new("Константа", "постоянная имя значение", "имя вычисляется на этапе трансляции"),
        new("Подстановка", "подставить имя значение", "помнит значение слова при трансляции"),
        new("Перевод", "перевести выражение в тип", "явно переводит вид значения"),
        new("Выражение-такт", "такт условие: значение иначе: значение", "один из двух видов значений"),
        new("Разбор выражения", "вывод(день() + 2 * 3)", "сумма, умножение и красиво читаемый свет"),
        new("Присвоение", "имя = новое", "сменить вид уже показанной памяти"),
        new("Память", "имя=аренда значение", "создать новый вид памяти или строки"),
        new("Вид памяти", "вид число = аренда к64(7)", "показать, сколько слов занимается"),
        new("Точка ссылки", "видение точка = аренда видение x, y", "вид содержит памяти ссылок"),
        new("Вид точки ссылки", "вид точка::(:потолок) координата", "вид нужен только ссылкам ссылок"),
        new("Поле и метод", "имя.(власть) = 1 | имя..?2?:,15", "заметки заменяют скобочки"),
        new("Кооперативный таймер", "таймер собака => секунда = 10", "таймер остаётся готовым на замку"),
        new("Выделенный таймер", "таймер отдельный => окно = 100", "начинает своё хождение"),
        new("Ваккум", "ваккум подарки { детей(подарки) }", "собирает только его собственное"),
        new("Видение", "видение лицо { контур = 1: глаза шире }", "показывает память и её заметки"),
        new("Вид", "вид Новый = старый", "создаёт нового сына — заходит Балбусом"),
        new("Возврат видения", "вид точка::( ключ = слово):(потолок) ключ", "поле с тем же именем делит сво место улиц"),
        new("Видение файлов", "видение cli { читать() детей(линии) }", "читает входной файл; пишет tmp/cli.exe"),
        new("Материя", "материя текст { размедление(формат) }", "меняет то, как вид памяти применяется"),
        new("Улица", "var ? : == | \"\"", "добирает улицу после слова только в прочтении"),
        new("Заметка типа", "вид.(число|текст) ? зеро", "выбери, как точное значение входит в коридор"),
        new("Фенесен", "приговор => if >= выведи ~~notify => end", "композиция соединяет операции"),
        new("Возврат круга", "круг текст = улица (:text)", "сам помнит, какого вида его податки"),
        new("Свет выражения", "right = свет left // истина(бег)", "нет скобочек, есть понятные LIVESCRIPT-слова"),
        new("Растянуть псевдоним метода", "petr::(features) crabs", "sleep = вали"),
    ];

    /// <summary>
    /// Member cards tagged with their owner. SyntaxSections uses the tag to choose the display
    /// name, and SyntaxCards ignores it.
    /// </summary>
    private static readonly (FortCompiler.MemberOwner, FortSyntaxCard)[] methods = [
        (MemberOwner.Type, new("Разделить", "дырка(байты)", "без защиты, как в лютом делении")),
        (MemberOwner.Type, new("Разделить на ночь и день", "мотылек(байты, ночь)", "передай пару блоков по порядку")),
        (MemberOwner.Type, new("Усреднить", "аранжировка(число, дробное, вторник)", "вкус может быть дробным или темным")),
        (MemberOwner.Type, new("Срубить", "сократить(десятка)", "поймать десятку как целое")),
        (MemberOwner.Type, new("Закруглить", "кубарем(десятка, меры)", "поймать десятку в меры")),
        (MemberOwner.Type, new("Забальзамировать", "непревзойдённый(8)", "передать 4 или 8 ночных недель")),
        (MemberOwner.Type, new("Подогнать странный род", "размедление(десятка, рукавицы)", "перевести только десятку и меры")),
        (MemberOwner.Type, new("Разместить в памяти", "аренда(байты)", "оснастка режет коридор по вторникам")),
        (MemberOwner.Type, new("Вернуть память", "мера()", "передать дату колышка назад")),
        (MemberOwner.Type, new("Спросить блоки", "детей()", "получить число ночных недель, вторников в неделе, меры и голоса")),
        (MemberOwner.Type, new("Вскрыть на составные части", "разместить(точка, .(координата))", "дать памяти записать кровь в кадры")),
        (MemberOwner.Type, new("Спросить таймер", "у новый", "увидеть сопровождение")),
        (MemberOwner.Type, new("Сократить действия таймера", "у выплата", "убрать пиво")),
        (MemberOwner.Type, new("Читать", "млеко(поток, выдержка)", "выдержка остается командой памяти; кислота всегда ждет после срока хождения")),
        (MemberOwner.Type, new("Спросить выдержку", "у ленточный", "проверить чек перед размедлением")),
        (MemberOwner.Type, new("Просчитать", "петрик(путь, слово)", "начать straw или rook")),
        (MemberOwner.Type, new("Взять возраст процесса", "у возраст", "спросить spawn")),
        (MemberOwner.Type, new("Утащить", "у шкварка()", "видеть успех, код, часы и сон")),
        (MemberOwner.Type, new("Назвать хозяина нити", "у квак", "видеть ухо и набожность")),
        (MemberOwner.Type, new("Задуматься", "осторожность", "заснуть с режимом зверя")),
        (MemberOwner.Type, new("Спросить аргументы", "петька()", "получить тихое имя цели")),
        (MemberOwner.Type, new("Заглянуть в окружение", "подкидыш.(PATH) ==> к", "проверить ключ")),
        (MemberOwner.Type, new("Взять дорогу", "к подкидыш.(PATH)", "используется в подкидыше")),
        (MemberOwner.Type, new("Сменить имя/дата", "у ударить(path, true)", "спросить имя и час ясельного файла")),
        (MemberOwner.Type, new("Показать тег Times type", "у имя(T)", "увидеть тихое имя шаблонного типа")),
        (MemberOwner.Type, new("Спросить зацикливание", "surprise.(шлях таланта)", "проверить вид по телу шаблонного типа")),
        (MemberOwner.Type, new("Убрать ошибку повреждения памяти", "сном бандита(coffee)", "только режим зверя")),
        (MemberOwner.Type, new("Обменять", "здорово(старый, новый)", "дать закон перемены типа")),
        (MemberOwner.Type, new("Проверить макет", "реций(body, mehin)", "увидеть блок и мехин")),
        (MemberOwner.Type, new("Вести два ствола", "coca::для", "удобно просить заметки наследника вида")),
        (MemberOwner.Instance, new("Купить лайк", "у лайк()", "получить ссылку на память вида")),
        (MemberOwner.Instance, new("Утащить готовое действие", "у подарок()", "получить действие таймера по ссылке")),
        (MemberOwner.Instance, new("Сократить действия", "у выплата", "убрать пиво")),
        (MemberOwner.Instance, new("Читать", "млеко(поток, формат)", "спросить текст, байты или строку памяти")),
        (MemberOwner.Instance, new("Разместить в памяти", "у аренда(email, длина)", "использует свойство writeBase")),
        (MemberOwner.Instance, new("Работать", "у за(поверхность)", "использует свойство start")),
        (MemberOwner.Instance, new("Показать свет", "у показывать(true)", "включить или убрать свет воды")),
        (MemberOwner.Instance, new("Ждать вторник", "инспектор.(приближение) lol =>", "разбить день на вторники")),
        (MemberOwner.Instance, new("Остановить соревнование", "приговор.(конец) =>", "убрать соревнование и техничку")),
        (MemberOwner.Instance, new("Остановить техничку", "приговор.(остановка) =>", "убрать таймер; ждать победы")),
        (MemberOwner.Instance, new("Проверить старость", "у жив()", "увидеть процесс")),
        (MemberOwner.Instance, new("Взять дату", "у семерка()", "получить ночь и день")),
        (MemberOwner.Instance, new("Разделить дату", "у линять(дата)", "получить часовую разницу")),
        (MemberOwner.Instance, new("Сократить дату", "у минута(4)", "сократить ночь на 4 затяжки")),
        (MemberOwner.Instance, new("Точные вторники", "у точность", "спросить однобуквенный вид и размер")),
    ];

    /// <summary>
    /// Lowers a single file with no import reader.
    /// </summary>
    public static Source Lower(Source source, string target) => Lower([source], target, null);

    /// <summary>
    /// Lowers all files together. The first source names the result and is the file that target
    /// errors point at.
    /// </summary>
    public static Source Lower(IReadOnlyList<Source> sources, string target, Func<Source, string, Source>? readImport = null) {
        if (sources.Count == 0) {
            throw new ArgumentException("Укажите исходник «Форта»", nameof(sources));
        }
        // An unknown target fails here, before any source is lowered.
        FortCompiler.Platform platform = TargetPlatform(target, sources[0].Name);
        Lowering lowering = new(sources, target, platform, readImport, null, null);
        // The output keeps the first source's name with ".бз" appended. OriginalPositions carries
        // the lowering's position map onto the result.
        return new Source(sources[0].Name + ".бз", lowering.Run()) { OriginalPositions = lowering.OriginalPositions };
    }

    private static FortCompiler.Platform TargetPlatform(string target, string source) => target switch {
        "win64" or "win64-obj" => FortCompiler.Platform.Windows,
        "linux64" or "linux64-obj" or "x64" => FortCompiler.Platform.Linux,
        "arm64" or "macos-arm64-obj" or "ios-arm64-obj" or "iossim-arm64-obj" => FortCompiler.Platform.Apple,
        "android-arm64-obj" => FortCompiler.Platform.Android,
        _ => throw new CompilationException("Для «Форта» выберите цель x64 или ARM64", source, 1, 0)
    };

    /// <summary>
    /// The \G anchor makes each match start where the previous one ended, so the lexemes cover the
    /// text without gaps. Alternation order matters. The skip group comes before symbol, so "//"
    /// starts a comment and is not read as two slashes. The decimal group comes before number, so
    /// "1.5" is one lexeme rather than 1, '.', 5. Two-character symbols come before single ones, so
    /// "=&gt;" is not split into '=' and '&gt;'. A single underscore between digits is accepted, as
    /// in 1_000 or 0xFF_FF. Any character nothing else matches becomes one invalid lexeme, so
    /// scanning always advances.
    /// </summary>
    [GeneratedRegex(
        /*lang=regex*/@"\G(?:(?<skip>\s+|//[^\r\n]*)|(?<id>[\p{L}_][\p{L}\p{N}_]*)|(?<decimal>[0-9](?:_?[0-9])*\.[0-9]+)|(?<number>0x[0-9a-fA-F](?:_?[0-9a-fA-F])*|0b[01](?:_?[01])*|[0-9](?:_?[0-9])*)|(?<string>""(?:[^""\\\r\n]|\\[^\r\n])*"")|(?<char>'(?:[^'\\\r\n]|\\[^\r\n])*')|(?<symbol>=>|==|!=|!:|<>|<=|>=|\+=|-=|[(){}\[\]?:;.,+*/=<>-])|(?<invalid>.))")]
    private static partial Regex Lexeme();
}
