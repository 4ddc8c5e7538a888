/*
 * Lowers the calendar date type and collection filters into the compiler's assembly-like text.
 * Date constructors, members, subtraction and comparisons become calls to helpers resolved under
 * «Базовая.Даты», or direct integer compares, and date codes pass through a sign check that traps
 * on negative values. Only the standard library may use the raw code conversions and the inline
 * formatter, which builds a string buffer byte by byte. Filters written after «!:» are parsed into
 * terms by ReadFilter and tested per element by MatchFilter. FilterCollection's loop then counts,
 * finds, collects, copies or removes the matches, and all of these share the token cursor, the
 * nextSlot counter and the label generator.
 */
namespace Garlavik;

using System.Globalization;
using System.Text;

public static partial class FortCompiler
{
    private sealed partial class Lowering(IReadOnlyList<Source> sources, string target, Platform platform, Func<Source, string, Source> includeResolver, CompletionCursor? completion, SymbolCollector? symbolCollector = null)
    {
        /// <summary>
        /// Only a procedure with exactly this name, declared in the standard «Базовая.Даты» space,
        /// is turned into the built-in UTC clock primitive.
        /// </summary>
        private const string UtcClockSymbol = "_форт_системное_время_utc";

        private bool usesUtcClock;

        private readonly Dictionary<(string Space, string Name), Procedure> procedures = [];

        private readonly Dictionary<string, bool> imports = [];

        private readonly Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.Ordinal);

        private readonly Stack<Dictionary<string, Local>> scopes = [];

        private readonly List<(string End, int Fence)> loops = [];

        private readonly HashSet<int> uninitialized = [];

        private readonly List<(Local Variable, string Close)> resources = [];

        private readonly StringBuilder output = new StringBuilder();

        private readonly List<SourcePosition> procedurePositions = [];

        private int programLines;

        private Token sourceLocation;

        private Token[] tokens = null!;

        private Procedure? current;

        /// <summary>
        /// Index of the current token in tokens; DateLiteralPart compares it with an expression's
        /// start to tell how many tokens the expression consumed.
        /// </summary>
        private int cursor;

        /// <summary>
        /// Next free stack slot for saved temporaries; ReadFilter and MatchFilter record it and
        /// restore it after a runtime call to release slots used only for that call's arguments.
        /// </summary>
        private int nextSlot;

        private int peakSlot;

        private int outgoing;

        private int labels;

        private int unsafeDepth;

        private bool usesPrint;

        private const int DecimalScale = 10000;

        private readonly Stack<ExceptionTarget> exceptionTargets = [];

        private readonly Stack<ExceptionSlots> activeExceptions = [];

        private readonly Dictionary<int, ExceptionSlots> caughtExceptions = [];

        private bool exceptionAbi;

        private bool usesExceptionPrint;

        private const int FirstCollectionType = 256;

        private readonly Dictionary<CollectionType, Kind> collectionKinds = new();

        private readonly List<CollectionType> collectionTypes = [];

        /// <summary>
        /// Runtime groups the program needs; EmitCalendarText adds Collections before it emits its
        /// call to _форт_rt_allocate.
        /// </summary>
        private readonly HashSet<HostedGroup> hostedGroups = [];

        /// <summary>
        /// Root namespace of the standard library; date helpers are resolved as
        /// «Базовая.Даты.&lt;method&gt;».
        /// </summary>
        private const string StandardRoot = "Базовая";

        private readonly HashSet<string> usedLibrary = [];

        private readonly Queue<Procedure> pendingLibrary = [];

        private bool usesPathExists;

        private bool usesFileSize;

        private bool usesAndroidNumber;

        private readonly Dictionary<(string Space, string Name), ModuleVariable> globals = [];

        private readonly Dictionary<(string Space, string Name), ModuleType> moduleTypes = [];

        private Unit? declaringTypeIn;

        private Access declaringAccess;

        private readonly Dictionary<string, Unit> units = [];

        private readonly HashSet<string> namespaces = [];

        private readonly List<Token> namespaceImports = [];

        private readonly Dictionary<string, string> emittedExternals = [];

        private readonly Dictionary<string, NativeAdapter> usedAdapters = [];

        private const int OptionalOffset = 65536;

        private readonly HashSet<Local> presentLocals = [];

        private bool usesFieldPath;

        private int fieldCacheCount;

        private (int, Local)? freshStructure;

        private (Local, string)? provedField;

        /// <summary>
        /// Added to a Kind's numeric value to form the kind returned by ПопробоватьУдалитьСтроки,
        /// distinct from plain Int64.
        /// </summary>
        private const int ResultOffset = 32768;

        private bool usesResultValue;

        /// <summary>
        /// Offset of the first 8-bit character in the buffers EmitCalendarText builds; the 24 bytes
        /// before it hold six 32-bit header cells.
        /// </summary>
        private const int StringHeaderSize = 24;

        private bool needsUtf8Pointers;

        private bool needsUtf16Pointers;

        private bool usesNumberText;

        private bool usesSplit;

        /// <summary>
        /// Returns false for any other unit, space or name, so the caller parses the declaration
        /// normally. A matching name with parameters, a non-Int64 result or non-public access is
        /// reported as an invalid clock signature. A valid declaration is registered with
        /// LibraryPrimitive.UtcClock and an empty parameter list.
        /// </summary>
        private bool TryReadCalendarRuntimeDeclaration(Unit unit, Token name, List<Parameter> parameters, Kind result, Access access)
        {
            if (!unit.Standard || unit.Space != "Базовая.Даты" || name.Text != UtcClockSymbol)
            {
                return false;
            }

            if (parameters.Count != 0 || result != Kind.Int64 || access != Access.Public)
            {
                Fail(name, "Недопустимая сигнатура системных часов");
            }

            EndStatement();
            AddProcedure(new Procedure(name, UtcClockSymbol, [], result, unit, 0, false, false, false, null, LibraryPrimitive.UtcClock, null, null, access, null));
            return true;
        }

        /// <summary>
        /// Allows dates only when the target string is exactly "win64" or "linux64"; any other
        /// target gets a compile error. Returns Kind.Date so callers can use the call as a type
        /// result.
        /// </summary>
        private Kind RequireDateTarget(Token token)
        {
            if (target is not ("win64" or "linux64"))
            {
                Fail(token, "Тип «дата» доступен в программах Windows x64 и Linux x64");
            }

            return Kind.Date;
        }

        /// <summary>
        /// Rewrites only the token's text to the fully qualified helper name, so errors from
        /// ResolveProcedure still carry the original token's position.
        /// </summary>
        private Procedure DateProcedure(Token token, string method)
        {
            Token qualified = token;
            qualified.Text = StandardRoot + ".Даты." + method;
            return ResolveProcedure(qualified);
        }

        /// <summary>
        /// Lowers «дата(...)» in one of two forms. A single string argument is converted at run
        /// time by КодИзСтроки. Otherwise three to six integer parts (year, month, day, hour,
        /// minute, second) go to КодИзЧастей, and parts written as literals are also checked at
        /// compile time. Both paths end in CheckCalendarCode.
        /// </summary>
        private Kind CallDateConstructor(Token token)
        {
            RequireDateTarget(token);
            Expect("(");
            Token source = Current;
            // A lone string literal is validated at compile time, and the same tokens are then
            // parsed as an ordinary expression below.
            if (source.Form == Form.String && tokens[cursor + 1].Text == ")")
            {
                string text = ReadString(source);
                // A two-digit year is widened to the 2000s by inserting "20" at index 6:
                // "05.03.24" (length 8) becomes "05.03.2024", and "05.03.24 10:20:30" (length 17)
                // gets the same change.
                if (text.Length is 8 or 17 && text[2] == '.' && text[5] == '.')
                {
                    text = text.Insert(6, "20");
                }

                // The text must match one of three exact invariant-culture patterns; TryParseExact
                // also rejects impossible days such as 30.02.2024.
                if (!DateTime.TryParseExact(text, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) && !DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) && !DateTime.TryParseExact(text, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                {
                    Fail(source, "Неверный формат даты или несуществующая дата");
                }
            }

            int first = cursor;
            Kind type = Unwrap(Expression());
            if (type == Kind.String)
            {
                Expect(")");
                CallOrdinary(DateProcedure(token, "КодИзСтроки"), [Save(type)]);
                return CheckCalendarCode();
            }

            Coerce(type, Kind.Int64, source);
            // parts holds each argument's constant value, or null when it is not a literal; values
            // holds the saved run-time locals in the same order.
            long?[] parts = new long?[6];
            List<Local> values = [Save(Kind.Int64)];
            parts[0] = DateLiteralPart(first);
            // At most six arguments are read; a further comma is left for Expect(")") to reject.
            while (values.Count < parts.Length && Take(","))
            {
                first = cursor;
                Coerce(Unwrap(Expression()), Kind.Int64, tokens[first]);
                parts[values.Count] = DateLiteralPart(first);
                values.Add(Save(Kind.Int64));
            }

            if (values.Count < 3)
            {
                Fail(token, "Дата ожидает строку или год, месяц и день");
            }

            Expect(")");
            // Missing hour, minute and second default to zero, both as constants and as emitted
            // locals, so КодИзЧастей receives six values.
            for (int slot = values.Count; slot < parts.Length; slot++)
            {
                parts[slot] = 0;
                Emit("rax <- 0");
                values.Add(Save(Kind.Int64));
            }

            // These checks run only when every part is a literal. The year and month tests come
            // first in the || chain, so DateTime.DaysInMonth is never reached with an out-of-range
            // year or month. For example, (2023, 2, 29) fails because February 2023 has 28 days.
            if (parts.All(part => part != null)
                && (parts[0]!.Value is < 1 or > 9999 || parts[1]!.Value is < 1 or > 12
                || parts[2]!.Value < 1 || parts[2]!.Value > DateTime.DaysInMonth((int)parts[0]!.Value, (int)parts[1]!.Value)
                || parts[3] is < 0 or > 23 || parts[4] is < 0 or > 59 || parts[5] is < 0 or > 59))
            {
                Fail(token, "Несуществующая дата или время");
            }

            CallOrdinary(DateProcedure(token, "КодИзЧастей"), values);
            return CheckCalendarCode();
        }

        /// <summary>
        /// Uses how far cursor moved to decide the result. One number token, or a minus followed by
        /// one, gives its constant value; any longer expression gives null.
        /// </summary>
        private long? DateLiteralPart(int start)
        {
            if (cursor == start + 1 && tokens[start].Form == Form.Number)
            {
                return (long)IntegerLiteral(tokens[start]).Magnitude;
            }

            if (cursor == start + 2 && tokens[start].Text == "-" && tokens[start + 1].Form == Form.Number)
            {
                return -(long)IntegerLiteral(tokens[start + 1]).Magnitude;
            }

            return null;
        }

        /// <summary>
        /// Guards the date code in rax: a non-negative value jumps past, while a negative value
        /// reaches bytes 0F 0B, the x86 UD2 instruction, which raises an invalid-opcode fault.
        /// </summary>
        private Kind CheckCalendarCode()
        {
            string ok = Label();
            Emit($"если_знак rax >= 0 {ok}");
            Emit("байты 0x0f, 0x0b");
            Emit($"{ok}:");
            return Kind.Date;
        }

        /// <summary>
        /// «__дата_из_кода» retypes an Int64 as a date behind the sign guard. Any other name takes
        /// a date and returns it as Int64, with no code beyond the expression itself.
        /// </summary>
        private Kind ConvertDateCode(Token name)
        {
            if (!current!.Unit.Standard)
            {
                Fail(name, "Служебное преобразование доступно в «Базовой»");
            }

            Expect("(");
            if (name.Text == "__дата_из_кода")
            {
                Coerce(Expression(), Kind.Int64, name);
                Expect(")");
                return CheckCalendarCode();
            }

            Coerce(Expression(), Kind.Date, name);
            Expect(")");
            return Kind.Int64;
        }

        /// <summary>
        /// The date is in the accumulator and the opening parenthesis has already been consumed;
        /// the date is saved first as an Int64 local. ПрибавитьДни takes a day count and returns a
        /// checked date. ВСтроку formats with form 0, and Год, Месяц and День return an Int64 from
        /// the matching helper.
        /// </summary>
        private Kind CallDateMember(Token name)
        {
            Local value = Save(Kind.Int64);
            if (name.Text == "ПрибавитьДни")
            {
                Coerce(Unwrap(Expression()), Kind.Int64, name);
                Expect(")");
                CallOrdinary(DateProcedure(name, "СдвигКода"), [value, Save(Kind.Int64)]);
                return CheckCalendarCode();
            }

            Expect(")");
            if (name.Text == "ВСтроку")
            {
                return FormatDate(name, value, 0);
            }

            // Any other member name throws a CompilationException at the member's position.
            string operation = name.Text switch
            {
                "Год" => "ГодКода",
                "Месяц" => "МесяцКода",
                "День" => "ДеньКода",
                _ => throw new CompilationException("У даты нет метода «" + name.Text + "»", name.Source, name.Line, name.Column),
            };

            CallOrdinary(DateProcedure(name, operation), [value]);
            return Kind.Int64;
        }

        /// <summary>
        /// The form number is loaded into rax and saved, so it becomes ТекстКода's second argument
        /// after the date.
        /// </summary>
        private Kind FormatDate(Token name, Local date, int form)
        {
            Emit($"rax <- {form}");
            CallOrdinary(DateProcedure(name, "ТекстКода"), [date, Save(Kind.Int64)]);
            return Kind.String;
        }

        /// <summary>
        /// The left date is saved and the right one is in the accumulator. Subtraction calls
        /// РазностьКодов and yields an Int64; the six comparisons compare the two codes as
        /// integers; any other operator is rejected.
        /// </summary>
        private Kind EmitDateOperation(Local left, Kind right, Token token)
        {
            Require(left.Type, Kind.Date, token);
            Require(right, Kind.Date, token);
            if (token.Text == "-")
            {
                left.Type = Kind.Int64;
                CallOrdinary(DateProcedure(token, "РазностьКодов"), [left, Save(Kind.Int64)]);
                return Kind.Int64;
            }

            string text = token.Text;
            if (text is not ("==" or "!=" or "<" or "<=" or ">" or ">="))
            {
                Fail(token, "Для дат поддерживаются сравнение и разность в календарных днях");
            }

            // The left code goes into r10 so SetBool can compare it with the right code still in
            // rax.
            Load(left, "r10");
            SetBool("r10", token.Text, "rax");
            return Kind.Bool;
        }

        /// <summary>
        /// Builds a date's text inline from five saved values: year, month, day, seconds since
        /// midnight and a form number. Form 0 gives "dd.MM.yyyy HH:mm:ss", form 1 gives
        /// "yyyy-MM-dd", and any other form gives "yyyy-MM-ddTHH:mm:ss". The 176-byte buffer holds
        /// the text four times; a failed allocation yields the empty string constant instead.
        /// </summary>
        private void EmitCalendarText(Token location, List<Local> values)
        {
            if (!current!.Unit.Standard)
            {
                Fail(location, "Форматирование даты доступно через тип «дата»");
            }

            hostedGroups.Add(HostedGroup.Collections);
            string finished = Label();
            string yearFirst = Label();
            string withTime = Label();
            string ready = Label();
            string done = Label();
            // The byte count goes in the first integer-argument register of the platform's calling
            // convention: rcx on Windows x64, rdi on System V.
            Emit($"{(platform == Platform.WindowsAmd64 ? "rcx" : "rdi")} <- 176");
            Emit("вызов _форт_rt_allocate");
            Emit($"если rax == 0 {finished}");
            Emit("r11 <- rax");
            // r8 stays 10 for the whole routine as the divisor WriteDigits uses to peel off
            // decimal digits.
            Emit("r8 <- 10");
            Load(values[4], "rax");
            Emit($"если rax != 0 {yearFirst}");
            WriteField(2, 0, 2);
            WriteCharacter(2, '.');
            WriteField(1, 3, 2);
            WriteCharacter(5, '.');
            WriteField(0, 6, 4);
            WriteCharacter(10, ' ');
            Emit($"прыжок {withTime}");
            Emit($"{yearFirst}:");
            WriteField(0, 0, 4);
            WriteCharacter(4, '-');
            WriteField(1, 5, 2);
            WriteCharacter(7, '-');
            WriteField(2, 8, 2);
            Load(values[4], "rax");
            // Form 1 ends after the date with a 10-character header; forms other than 0 and 1 go
            // on to the time part.
            Emit($"если rax != 1 {withTime}");
            WriteHeader(10);
            Emit($"прыжок {ready}");
            Emit($"{withTime}:");
            Load(values[4], "rax");
            string spaced = Label();
            // Form 0 has already written a space at position 10, so only the other time-bearing
            // forms place a 'T' there.
            Emit($"если rax == 0 {spaced}");
            WriteCharacter(10, 'T');
            Emit($"{spaced}:");
            // Splits the seconds since midnight: 3725 / 3600 gives hour 1 with 125 left in r9,
            // then 125 / 60 gives minute 2 and second 5, written "01:02:05".
            Load(values[3], "rax");
            Emit("r10 <- 3600");
            Emit("edx <- 0");
            Emit("инструкция Div_rm64 r10");
            Emit("r9 <- rdx");
            WriteDigits(11, 2);
            WriteCharacter(13, ':');
            Emit("rax <- r9");
            Emit("r10 <- 60");
            Emit("edx <- 0");
            Emit("инструкция Div_rm64 r10");
            Emit("r9 <- rdx");
            WriteDigits(14, 2);
            WriteCharacter(16, ':');
            Emit("rax <- r9");
            WriteDigits(17, 2);
            WriteHeader(19);
            Emit($"{ready}:");
            Emit("rax <- r11");
            Emit($"прыжок {done}");
            Emit($"{finished}:");
            EmitStringConstant("");
            Emit($"{done}:");

            void WriteField(int value, int offset, int digits)
            {
                Load(values[value], "rax");
                WriteDigits(offset, digits);
            }

            // Writes the low decimal digits of rax right to left by repeated division by r8.
            // Leading zeros are kept and higher digits are dropped, so 987 in four places becomes
            // "0987" and 12345 becomes "2345". Only rax, rdx and the buffer change, so r9
            // survives.
            void WriteDigits(int offset, int digits)
            {
                for (int position = offset + digits - 1; position >= offset; position--)
                {
                    Emit("edx <- 0");
                    Emit("инструкция Div_rm64 r8");
                    Emit("edx += 48");
                    StoreCharacter(position);
                }
            }

            void WriteCharacter(int offset, int value)
            {
                Emit($"edx <- {value}");
                StoreCharacter(offset);
            }

            // Stores edx in all four copies: bytes at 24 and 144, and 16-bit units at 48 and 96,
            // so character 18 lands at bytes 42, 84, 132 and 162.
            void StoreCharacter(int offset)
            {
                Emit($"[r11+{StringHeaderSize + offset}] <- 8 edx");
                Emit($"[r11+{48 + offset * 2}] <- 16 edx");
                Emit($"[r11+{96 + offset * 2}] <- 16 edx");
                Emit($"[r11+{144 + offset}] <- 8 edx");
            }

            // Writes six 32-bit header cells: length + 1, length + 2, 48, length, 144 and 96. It
            // then writes byte 10 after the 8-bit copy at 24 and the 16-bit pair 13, 10 after the
            // copy at 48. For length 19 that pair ends at byte 89, inside the buffer.
            void WriteHeader(int length)
            {
                WriteCell(0, 32, length + 1);
                WriteCell(4, 32, length + 2);
                WriteCell(8, 32, 48);
                WriteCell(12, 32, length);
                WriteCell(16, 32, 144);
                WriteCell(20, 32, 96);
                WriteCell(StringHeaderSize + length, 8, 10);
                WriteCell(48 + length * 2, 16, 13);
                WriteCell(50 + length * 2, 16, 10);
            }

            void WriteCell(int offset, int bits, int value)
            {
                Emit($"edx <- {value}");
                Emit($"[r11+{offset}] <- {bits} edx");
            }
        }

        /// <summary>
        /// True when the current token is «!:», the marker that starts a filter argument.
        /// </summary>
        private bool HasFilterArgument
        {
            get
            {
                return Current.Text == "!:";
            }
        }

        /// <summary>
        /// Parses terms up to the closing parenthesis. Each term compares a column (named by a
        /// string literal for value tables), the key or the value with an expression, using ==, !=,
        /// &lt;, &lt;=, &gt; or &gt;=, coded 31, 32, 41, 42, 43 and 44. Terms joined by «и» form a
        /// group, and «или» starts the next one. Each term also emits a run-time filter_compatible
        /// check that jumps to invalidFilter.
        /// </summary>
        private List<FilterTerm> ReadFilter(Local source, Kind element, Kind? keyType, string invalidFilter)
        {
            Expect("!:");
            List<FilterTerm> terms = [];
            bool andNext;
            do
            {
                Token location = Current;
                bool table = source.Type == Kind.ValueTable;
                // «ключ» is recognised only when the collection has a key type; otherwise
                // «значение» is required.
                bool key = keyType != null && location.Text == "ключ";
                Local column = default;
                int leftTag = 0;
                if (table)
                {
                    if (location.Form != Form.String)
                    {
                        Fail(location, "Ожидается имя столбца в кавычках");
                    }

                    column = Save(PrimaryValue());
                }
                else
                {
                    Expect(key ? "ключ" : "значение");
                    leftTag = TableCellTag(key ? keyType!.Value : element);
                    if (leftTag == 0)
                    {
                        Fail(location, "Этот тип элемента не поддерживает сравнения в отборе");
                    }
                }

                int mode = Current.Text switch { "==" => 31, "!=" => 32, "<" => 41, "<=" => 42, ">" => 43, ">=" => 44, _ => 0 };
                if (mode == 0)
                {
                    Fail(Current, "Ожидается оператор сравнения в отборе");
                }

                cursor++;
                Local right = Save(Expression(2));
                int rightTag = TableCellTag(right.Type);
                if (rightTag == 0)
                {
                    Fail(location, "Этот тип значения не поддерживает сравнения в отборе");
                }

                Local tag;
                // For a value table the left tag is known only at run time, so table_tag looks it
                // up by column name; other collections use the compile-time tag of the element or
                // key type.
                if (table)
                {
                    CallCollectionRuntime("table_tag", [source, column]);
                    tag = Save(Kind.Int32);
                }
                else
                {
                    tag = SaveTag(leftTag);
                }

                int comparison = nextSlot;
                CallCollectionRuntime("filter_compatible", [tag, SaveTag(rightTag), SaveTag(mode)], "_форт_num_");
                Emit($"если {Acc(Kind.Bool)} == 0 {invalidFilter}");
                // Releases the slots of the three tag arguments, while tag and right, saved
                // earlier, stay live for MatchFilter.
                nextSlot = comparison;
                andNext = Take("и");
                // Packs the right tag above the operator code: right tag 3 with < gives 3 * 64 +
                // 41 = 233, and every operator code stays below 64.
                terms.Add(new FilterTerm(column, key, tag, right, rightTag * 64 + mode, andNext));
            } while (andNext || Take("или"));

            Expect(")");
            return terms;
        }

        /// <summary>
        /// Jumps to matched as soon as every term of one «и» group passes, and to rejected when no
        /// group does. A failing term skips to the label placed after its group's jump to matched.
        /// For «a и b или c», a failure of a or b moves on to c, and a failure of c falls through
        /// to rejected.
        /// </summary>
        private void MatchFilter(IReadOnlyList<FilterTerm> terms, bool table, Local input, Local key, string matched, string rejected)
        {
            string next = Label();
            int start = nextSlot;
            foreach (FilterTerm term in terms)
            {
                Local value = term.UseKey ? key : input;
                // For a table row the column is read by row_get into a zeroed address slot, and
                // the returned address is what gets compared.
                if (table)
                {
                    Emit(Acc(Kind.Address) + " <- 0");
                    CallCollectionRuntime("row_get", [input, term.Column, term.LeftTag, Save(Kind.Address)]);
                    value = Save(Kind.Address);
                }

                CallCollectionRuntime("filter_match", [value, term.Right, term.LeftTag, SaveTag(term.Mode)], "_форт_num_");
                Emit($"если {Acc(Kind.Bool)} == 0 {next}");
                // Releases this term's temporaries, so every term starts from the same slot.
                nextSlot = start;
                if (!term.AndNext)
                {
                    Emit($"прыжок {matched}");
                    Emit($"{next}:");
                    // A fresh label for the next group; after the last group it is never placed,
                    // and nothing jumps to it.
                    next = Label();
                }
            }

            Emit($"прыжок {rejected}");
        }

        /// <summary>
        /// Lowers a filtered collection method. Количество counts matches, Найти returns the first
        /// matching item, and Скопировать and УдалитьСтроки pass the matched rows to the table
        /// runtime. ПопробоватьУдалитьСтроки does the same with a result-typed outcome, and any
        /// other name builds a new list or map of matches. One loop walks the source with list_next
        /// or map_next and runs MatchFilter on each element.
        /// </summary>
        private Kind FilterCollection(Token name, Kind type, Kind element, Kind? keyType = null)
        {
            RequireValueTableTarget(name);
            bool table = type == Kind.ValueTable;
            bool key = keyType != null;
            bool count = name.Text == "Количество";
            bool find = name.Text == "Найти";
            bool copy = name.Text == "Скопировать";
            bool dryRemoval = name.Text == "ПопробоватьУдалитьСтроки";
            bool removal = dryRemoval || name.Text == "УдалитьСтроки";
            Local values = Save(type);
            string invalid = Label();
            string none = Label();
            string done = Label();
            string writeFailed = Label();
            string next = Label();
            string matched = Label();
            string valueRejected = Label();
            string rejected = Label();
            List<FilterTerm> terms = ReadFilter(values, element, keyType, invalid);
            // An invalid source skips the loop and yields the fallback value at none.
            CallCollectionRuntime("valid", [values]);
            Emit($"если {Acc(Kind.Bool)} == 0 {none}");
            Kind result = count ? Kind.Int64 : Kind.Address;
            if (count | find)
            {
                Emit($"{Acc(result)} <- 0");
            }
            else
            {
                // Every other method, copy and removal included, first builds an empty list, or a
                // map when the source has keys; a null result goes to none.
                CallCollectionRuntime(key ? "map_new" : "list_new", []);
            }

            Local matches = Save(result);
            if (!count && !find)
            {
                Emit($"если {Acc(result)} == 0 {none}");
            }

            Local item = Allocate(element);
            (Local index, Local present) = PrepareIteration(item, table ? 1 : 0);
            Local mapKey = default;
            Local presence = default;
            // For maps, the address of mapKey's stack slot is passed so map_next can write each
            // key there for MatchFilter.
            if (key)
            {
                mapKey = Allocate(keyType!.Value);
                Emit($"{Acc(Kind.Address)} <- {Stack}");
                Emit($"{Acc(Kind.Address)} += {mapKey.Slot}");
                presence = Save(Kind.Address);
            }

            Emit($"{next}:");
            CallCollectionRuntime(key ? "map_next" : "list_next", key ? [values, index, presence, present] : [values, index, present]);
            // Running out of elements exits to rejected, which here marks the point after the
            // loop.
            Emit($"если {Acc(Kind.Bool)} == 0 {rejected}");
            MatchFilter(terms, table, item, mapKey, matched, valueRejected);
            Emit($"{matched}:");
            if (find)
            {
                // Найти keeps the first match and leaves the loop at once.
                Load(item, Acc(Kind.Address));
                Store(matches, Acc(Kind.Address));
                Emit($"прыжок {rejected}");
            }
            else if (count)
            {
                Load(matches, Acc(Kind.Int64));
                Emit($"{Acc(Kind.Int64)} += 1");
                Store(matches, Acc(Kind.Int64));
            }
            else
            {
                // String-keyed maps use text_map_write, other maps map_write and lists list_add. A
                // failed write closes the partial collection and yields the fallback.
                CallCollectionRuntime(key ? keyType == Kind.String ? "text_map_write" : "map_write" : "list_add", key ? [matches, mapKey, item] : [matches, item]);
                Emit($"если {Acc(Kind.Bool)} == 0 {writeFailed}");
            }

            Emit($"{valueRejected}:");
            AdvanceIteration(index);
            Emit($"прыжок {next}");
            Emit($"{rejected}:");
            if (copy | removal)
            {
                // Hands the list of matched rows to the table runtime, closes that list, then
                // loads the runtime's result. For ПопробоватьУдалитьСтроки a negative result
                // becomes code 25, and any other result is packed as an Int64.
                CallCollectionRuntime(copy ? "table_copy_rows" : "table_remove_rows", [values, matches]);
                Local removed = Save(Kind.Address);
                CallCollectionRuntime("list_close", [matches]);
                Load(removed, Acc(Kind.Address));
                if (dryRemoval)
                {
                    Emit($"если_знак rax < 0 {none}");
                    PackNumber(Kind.Int64, name);
                }
            }
            else
            {
                Load(matches, Acc(result));
            }

            Emit($"прыжок {done}");
            if (!count && !find)
            {
                Emit($"{writeFailed}:");
                CallCollectionRuntime(key ? "map_close" : "list_close", [matches]);
                Emit($"прыжок {none}");
            }

            // An incompatible filter yields code 21 for ПопробоватьУдалитьСтроки; every other
            // method prints a message and falls into none.
            Emit($"{invalid}:");
            if (dryRemoval)
            {
                Emit("rax <- 21");
                Emit($"прыжок {done}");
            }
            else
            {
                EmitStringConstant("Отбор: неизвестный столбец или несовместимое сравнение");
                EmitPrintCall(name);
            }

            Emit($"{none}:");
            // Fallback values: 25 for ПопробоватьУдалитьСтроки, -1 for Количество and removals,
            // and 0 for everything else.
            Emit($"rax <- {(dryRemoval ? 25 : count | removal ? -1 : 0)}");
            Emit($"{done}:");
            // Result kinds: Int64 offset by ResultOffset for the dry removal, Int64 for counts and
            // removals, ValueTable for copies and ValueRow for Найти. Other list filters give a
            // list of the element type, and map filters give the source's own type.
            return dryRemoval ? (Kind)(ResultOffset + (int)Kind.Int64) : count | removal ? Kind.Int64 : copy ? Kind.ValueTable : find ? Kind.ValueRow : !key ? GetCollectionKind(new CollectionType(CollectionShape.List, element, element)) : type;
        }
    }
}
