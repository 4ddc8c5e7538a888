/*
 * Handles module-level declarations and cross-module name resolution for the lowering pass. It
 * parses global variables with literal initial values and namespace headers. It checks
 * accessibility using a (project, qualified name) key and loads imported namespaces as dependency
 * files. It also validates C-convention signatures and native library names, and emits the data
 * section and linkage lines into the program text. The methods share the lowering state: the token
 * array and cursor, the globals, procedures, namespaces and emittedExternals collections.
 * ReadHeader replaces that token state, so a unit must be fully read before the next header is
 * parsed.
 */
using System.Buffers;
using System.Text;

namespace Garlavik;

/// <summary>Компилятор форта</summary>
public static partial class FortCompiler
{
    private sealed partial class Lowering
    {
        /// <summary>Читает глобальную переменную уровня модуля</summary>
        void ReadModuleVariable(Unit unit)
        {
            // Bounds for a literal stored into число<32>, kept as long so they can be compared
            // with the reinterpreted 64-bit value below.
            const long MinimumInteger = int.MinValue, MaximumInteger = int.MaxValue;
            // The access modifier comes first, then «переменная» for a mutable global or «кон» for
            // a constant; isVariable is carried into the Local definition.
            var access = ReadAccess();
            var isVariable = Take("переменная");
            if (!isVariable) Expect("кон");
            var name = Identifier();
            // declaringTypeIn and declaringAccess are set only while the optional explicit type is
            // read, then declaringTypeIn is reset so later type reads are not tied to this
            // declaration.
            declaringTypeIn = unit; declaringAccess = access;
            var explicitType = Take(":") ? ReadType() : (Kind?)null;
            declaringTypeIn = null;
            Expect("=");
            // The token before any minus sign is kept so that range and literal errors point at
            // the start of the value.
            var valueToken = Current;
            var isMinus = Take("-");
            var literal = Current;
            ulong value = 0;
            string? symbol = null;
            bool isDigit = false;
            Kind inferred;
            if (literal.Form is Form.Integer or Form.Decimal) {
                inferred = literal.Form == Form.Decimal ? Kind.Decimal : Kind.Int64;
                // Negation wraps in ulong: a magnitude of 5 with a minus becomes 2^64-5, which
                // reads back as -5 when cast to long.
                var magnitude = inferred == Kind.Decimal ? (ulong)DecimalLiteral(literal) : IntegerLiteral(literal).Magnitude;
                value = isMinus ? 0 - magnitude : magnitude;
                // The literal was inspected through Current rather than Take, so the cursor is
                // advanced by hand.
                cursor++;
            }
            else {
                if (isMinus) Fail(literal, "После «-» ожидается числовой литерал");
                // Take has already moved past the token, but literal still holds it, so its text
                // decides between 1 and 0.
                if (Take("истина") || Take("ложь")) { inferred = Kind.Bool; value = literal.Text == "истина" ? 1UL : 0UL; }
                else if (Take("пусто")) inferred = Kind.Empty;
                else if (literal.Form is Form.String or Form.Char) {
                    // The cursor moves past the literal before ReadString decodes it.
                    cursor++; var text = ReadString(literal);
                    inferred = literal.Form == Form.String ? Kind.String : Kind.Symbol;
                    if (inferred == Kind.Symbol) {
                        // A char literal must decode to exactly one Unicode scalar. A surrogate
                        // pair like an emoji uses both UTF-16 units and passes. "ab" decodes one
                        // unit of two and fails.
                        if (Rune.DecodeFromUtf16(text.AsSpan(), out var rune, out var used) != OperationStatus.Done || used != text.Length)
                            Fail(literal, "Ожидается ровно один символ Unicode");
                        isDigit = Rune.IsDigit(rune);
                    }
                    // String and char literals keep their value in the symbol, and value stays 0.
                    symbol = GetStringSymbol(text);
                }
                else {
                    // Anything other than a numeric, boolean, «пусто», string or char literal is
                    // rejected as an initial value.
                    Fail(valueToken, "Начальное значение объявления уровня модуля должно быть литералом"); return;
                }
            }
            EndStatement();
            // An explicit type overrides the inferred one. The branches below only reconcile an
            // integer literal with a narrower or decimal target.
            var kind = explicitType ?? inferred;
            if (kind == Kind.Int32 && inferred == Kind.Int64) {
                var number = (long)value;
                // For example, 3000000000 exceeds int.MaxValue and fails, while a negated value
                // like -5 is back within range after the cast.
                if (number < MinimumInteger || number > MaximumInteger) Fail(valueToken, "Значение вне диапазона число<32>");
            }
            else if (kind == Kind.Decimal && inferred == Kind.Int64) {
                var whole = (long)value;
                // Limit chosen so that whole * DecimalScale cannot overflow a long.
                const long maximum = long.MaxValue / DecimalScale;
                if (whole is < -maximum or > maximum) Fail(valueToken, "Дробный литерал вне диапазона");
                // An integer literal assigned to a decimal type is stored in scaled form, so 2
                // becomes 2 * DecimalScale.
                value = unchecked((ulong)(whole * DecimalScale));
            }
            else if (kind != Kind.Number || !IsNumber(inferred)) Require(inferred, kind, valueToken);
            // A Number that is not wide is packed as value << 2 | tag in EmitModuleStorage. Values
            // outside [-2^61, 2^61) would lose their top bits in that shift, so they are marked
            // wide. For example, 2^61 shifted left by 2 reaches 2^63.
            var wide = kind == Kind.Number && ((long)value is < -(1L << 61) or >= 1L << 61);
            // The storage label is numbered by globals.Count at declaration time, so successive
            // globals get distinct labels.
            var definition = new Local(0, kind, isVariable, $"_форт_модуль_{globals.Count}", symbol, isDigit, wide);
            var key = ModuleKey(unit, name.Text);
            // One key space is shared by functions, module types and globals in the same project,
            // so any of them with the same qualified name is a duplicate.
            if (procedures.ContainsKey(key) || moduleTypes.ContainsKey(key) ||
                 !globals.TryAdd(key, new(unit, access, definition, value, kind == Kind.Decimal)))
                Fail(name, $"Имя «{key.Name}» уже объявлено");
        }

        /// <summary>Размещает собранные глобальные переменные перед кодом программы</summary>
        void EmitModuleStorage(StringBuilder program)
        {
            // Without globals, no data section is emitted at all.
            if (globals.Count == 0) return;
            program.AppendLine("данные");
            foreach (var variable in globals.Values) {
                var bits = Bits(variable.Storage.Type);
                // Each global is preceded by its size in bytes: 8 for a 64-bit type, 4 for a
                // 32-bit type.
                program.AppendLine($"ровно {bits / 8}");
                program.AppendLine(variable.Storage.Global + ":");
                // The tag marks decimal values and is packed into Number values or written as a
                // separate word.
                var tag = variable.Decimal ? 1UL : 0UL;
                // A wide Number is written as three 64-bit words: 3, the raw value, and the tag.
                if (variable.Storage.WideNumber)
                    program.AppendLine($"двойные 3, 0x{variable.Initial:x}, {tag}");
                else {
                    // Number values carry the tag in the low two bits: a decimal Number with
                    // initial 7 becomes 7 << 2 | 1 = 0x1d. Other types keep the raw value.
                    var representation = variable.Storage.Type == Kind.Number ? variable.Initial << 2 | tag : variable.Initial;
                    // 32-bit storage is truncated to uint, so a negative int such as -1 is written
                    // as 0xffffffff.
                    program.AppendLine(bits == 64 ? $"двойные 0x{representation:x}" : $"слова 0x{(uint)representation:x}");
                }
            }
            // Switches back to code so the program body follows the data.
            program.AppendLine("код");
        }

        /// <summary>Читает необязательное пространство модуля</summary>
        Unit ReadHeader(Source source, bool standard = false)
        {
            // The token array and cursor are replaced here, so this unit's tokens become the
            // current input for the lowering.
            tokens = Scan(source).ToArray();
            cursor = 0;
            // An empty space means the global namespace, where Qualify returns bare names.
            var space = "";
            if (Take("пространство"))
            {
                var name = QualifiedIdentifier();
                // Only the standard library may declare a namespace that InStandardLibrary
                // reports. The standard flag bypasses this check.
                if (!standard && InStandardLibrary(name.Text)) Fail(name, "Имя «Базовая» зарезервировано для встроенной библиотеки");
                space = name.Text;
                // The namespace and its parents become known here, so imports of them are resolved
                // without loading a file.
                RegisterNamespace(space);
                EndStatement();
            }
            // Проект определяется один раз на единицу компиляции по её файлу.
            return new(tokens, space, standard, standard ? "" : FindProject(source.Name));
        }


        /// <summary>Определяет корень проекта для исходного файла</summary>
        /// <returns>Абсолютный путь корня без завершающего разделителя либо
        /// пустая строка, если файл проекта не найден</returns>
        static string FindProject(string source)
        {
            // Walks from the file's directory up to the root. The nearest directory containing
            // «форт.проект» wins.
            for (var directory = Path.GetDirectoryName(Path.GetFullPath(source));
                 directory is not null;
                 directory = Path.GetDirectoryName(directory))
                if (File.Exists(Path.Combine(directory, "форт.проект")))
                    // Сравнение путей проекта только регистронезависимое:
                    // файловая система Windows регистронечувствительна.
                    return OperatingSystem.IsWindows() ? directory.ToUpperInvariant() : directory;
            // The empty string is also the project of standard-library units (see the return in
            // ReadHeader).
            return "";
        }

        /// <summary>
        /// The same three modifiers that ReadAccess accepts.
        /// </summary>
        static bool IsAccessibility(string value) => value is "в_модуле" or "в_проекте" or "публично";

        /// <summary>Читает модификатор доступности. Без него — «в_проекте».</summary>
        Access ReadAccess()
        {
            if (Take("в_модуле")) return Access.Module;
            if (Take("в_проекте")) return Access.Project;
            // No modifier gives project access.
            return Take("публично") ? Access.Public : Access.Project;
        }

        /// <summary>Ключ пользовательского модуля. Встроенная библиотека — при пустом проекте.</summary>
        static (string Project, string Name) ModuleKey(Unit unit, string name) => (unit.Project, Qualify(unit.Space, name));

        /// <summary>Проверяет видимость модуля в точке использования.</summary>
        static bool CanAccess(Unit caller, Unit owner, Access access)
            => owner.Standard ||
                access == Access.Public ||
                (caller.Project == owner.Project &&
                    (access == Access.Project || caller.Space == owner.Space));

        /// <summary>
        /// Public access never fails, because CanAccess accepts it. Otherwise the message
        /// distinguishes module-only access from project-only access.
        /// </summary>
        static void RequireAccess(Token name, Unit caller, Unit owner, Access access)
        {
            if (CanAccess(caller, owner, access)) return;
            Fail(name, access == Access.Module
                ? $"«{name.Text}» доступно только в своём модуле «{owner.Space}»"
                : $"«{name.Text}» доступно только внутри своего проекта");
        }

        /// <summary>Регистрирует пространство и все его родительские пакеты</summary>
        void RegisterNamespace(string space)
        {
            // For "А.Б.В" this adds "А.Б.В", "А.Б" and "А".
            namespaces.Add(space);
            for (var split = space.LastIndexOf('.'); split >= 0; split = space.LastIndexOf('.'))
            {
                space = space[..split];
                namespaces.Add(space);
            }
        }

        /// <summary>Разрешает имена пространств после загрузки всех подключённых модулей</summary>
        void ResolveNamespaceImports()
        {
            // Count is read on every iteration, so entries added to namespaceImports while a
            // dependency is loaded are also visited.
            for (var index = 0; index < namespaceImports.Count; index++)
            {
                var namespaceName = namespaceImports[index];
                // Namespaces already declared by a loaded unit need no file.
                if (namespaces.Contains(namespaceName.Text)) continue;
                if (InStandardLibrary(namespaceName.Text))
                    Fail(namespaceName, $"Во встроенной библиотеке нет пространства «{namespaceName.Text}»");
                // "А.Б" maps to the file "А/Б.ф", read through the resolver relative to the first
                // source.
                var path = namespaceName.Text.Replace('.', '/') + ".ф";
                var dependency = ReadUnit(ReadDependency(sources[0], path, namespaceName), false, namespaceName);
                // The loaded file must declare exactly the imported namespace, or the import
                // fails.
                if (dependency.Space != namespaceName.Text)
                    Fail(namespaceName, $"В файле «{path}» должно быть объявлено «пространство {namespaceName.Text}»");
            }
        }

        /// <summary>Читает файл относительно проекта или единицы компиляции</summary>
        Source ReadDependency(Source source, string path, Token location)
        {
            // File inclusion is only possible when an include resolver was given.
            if (includeResolver is null)
                Fail(location, "Для подключения файлов передайте компилятору средство чтения проекта");
            // I/O, permission and argument errors from the resolver become compilation errors at
            // the import token. Other exceptions propagate unchanged.
            try { return includeResolver(source, path); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
            { throw new CompilationException($"Не удалось открыть «{path}»: {error.Message}", location.Source, location.Line, location.Column); }
        }

        /// <summary>Разворачивает составное имя пространства и функции</summary>
        static string Qualify(string space, string name) => space.Length == 0 ? name : space + "." + name;

        /// <summary>
        /// Reads a dotted name such as А.Б.ф and returns a token carrying the first part's position
        /// with the joined text.
        /// </summary>
        Token QualifiedIdentifier()
        {
            var first = Identifier();
            if (!Take("."))
                return first;
            var text = new StringBuilder(first.Text);
            do
            {
                text.Append('.');
                var part = Identifier();
                text.Append(part.Text);
            } while (Take("."));

            var result = first;
            result.Text = text.ToString();
            return result;
        }

        /// <summary>
        /// The null return after Fail only satisfies the compiler's return requirement.
        /// </summary>
        Procedure ResolveProcedure(Token name)
        {
            if (FindProcedure(name) is { } result) return result;
            Fail(name, $"Функция «{name.Text}» не объявлена");
            return null!;
        }

        /// <summary>Ищет объявленную функцию по имени</summary>
        Procedure? FindProcedure(Token name) => this.FindModuleMember(name, procedures, procedure => (procedure.Unit, procedure.Access));

        /// <summary>Находит однозначное имя модуля по языковым правилам, не открывая внутренности файлов</summary>
        T? FindModuleMember<T>(Token token, Dictionary<(string Project, string Name), T> members,
            Func<T, (Unit Unit, Access Access)> owner, Unit? caller = null) where T : class
        {
            // Lookup is limited to the caller's project. With no explicit caller, the unit being
            // compiled is used.
            var unit = caller ?? current!.Unit;
            var name = token.Text;
            // A dotted name is first tried as an already-qualified name.
            var member = name.Contains('.') ? members.GetValueOrDefault((unit.Project, name)) : null;
            // Next, the name is tried inside the caller's namespace. For caller space "А", the
            // name "ф" becomes "А.ф".
            member ??= members.GetValueOrDefault((unit.Project, Qualify(unit.Space, name)));
            // Finally, a caller in a namespace may see a bare name from the global namespace.
            if (member is null && unit.Space.Length != 0)
                member = members.GetValueOrDefault((unit.Project, name));

            if (member is not null)
            {
                var (otherUnit, otherAccess) = owner(member);
                RequireAccess(token, unit, otherUnit, otherAccess);
                return member;
            }

            // Only if the direct lookups fail, each imported namespace is tried as a prefix. One
            // match is used, several are an ambiguity error, and none yields null.
            var candidates = unit.Imports.Select(path => $"{path.Text}.{name}")
                .Select(qualified => (Name: qualified, Procedure: members.GetValueOrDefault((unit.Project, qualified))))
                .Where(item => item.Procedure is not null).ToArray();
            if (candidates.Length > 1)
                Fail(token, $"Имя «{name}» неоднозначно. Укажите полное имя: {string.Join(", ", candidates.Select(item => item.Name))}");
            if (candidates.Length == 0) return null!;
            var selected = candidates[0].Procedure!;
            var (selectedUnit, selectedAccess) = owner(selected);
            RequireAccess(token, unit, selectedUnit, selectedAccess);
            return selected;
        }

        /// <summary>Проверяет сигнатуру функции для соглашения C</summary>
        void ValidateNativeSignature(Token name, List<Parameter> parameters, Kind result, bool export)
        {
            // C symbols allow only ASCII letters, digits and underscore.
            if (!name.Text.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_'))
                Fail(name, "Имя для соглашения C должно состоять из латинских букв, цифр и «_»");
            // Exporting is only possible when the target name ends in "-obj".
            if (export && !target.EndsWith("-obj", StringComparison.Ordinal))
                Fail(name, "«открытая функция» требует сборки объектного файла");
            // A void result is allowed. Other results and all parameters must be Int32, Int64 or
            // Address.
            if (result != Kind.Void && !CanUseNative(result))
                Fail(name, "Результат для соглашения C должен иметь тип «число<32>», «число» или «адрес»");
            foreach (var parameter in parameters)
                if (!CanUseNative(parameter.Type))
                    Fail(parameter.Name, "Параметр для соглашения C должен иметь тип «число<32>», «число» или «адрес»");
        }

        /// <summary>Проверяет, допустим ли тип в соглашении C</summary>
        static bool CanUseNative(Kind type) => type is Kind.Int32 or Kind.Int64 or Kind.Address;

        /// <summary>Читает имя динамической библиотеки только для внешней функции</summary>
        string? ReadNativeLibrary(Token name)
        {
            // Without «из», the symbol is left for the linker, so an object-file target is
            // required and no library is returned.
            if (!Take("из"))
            {
                if (!target.EndsWith("-obj", StringComparison.Ordinal))
                    Fail(name, "Внешний символ требует объектного файла или имени динамической библиотеки после «из»");
                return null;
            }
            // Importing from a named dynamic library is only supported for the win64 and linux64
            // targets.
            if (target is not ("win64" or "linux64"))
                Fail(name, "Прямой импорт динамической библиотеки доступен для Windows x64 и Linux x64");
            var token = Current;
            if (token.Form != Form.String)
                Fail(token, "Укажите имя динамической библиотеки в кавычках");
            cursor++;
            var library = ReadString(token);
            // On win64 the name must end in .dll, in any case. On linux64 it must match the .so or
            // .so.N form.
            var valid = target == "win64" ? library.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) : IsElfLibrary(library);
            // The allowed characters exclude path separators, so only a bare file name passes.
            if (!valid || !library.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_'))
                Fail(token, target == "win64" ? "Укажите только имя DLL без пути" : "Укажите имя библиотеки .so или .so.N без пути");
            return library;
        }

        /// <summary>Проверяет имя библиотеки ELF вида .so или .so.N</summary>
        static bool IsElfLibrary(string library)
        {
            // The first ".so" is used, and it must follow at least one character.
            var marker = library.IndexOf(".so", StringComparison.Ordinal);
            if (marker < 1) return false;
            var tail = library[(marker + 3)..];
            // "libm.so.6" leaves ".6" and passes. "libm.so." leaves an empty part and fails.
            // "libm.so6" fails because its tail does not start with a dot.
            return tail.Length == 0 || (tail[0] == '.' && tail[1..].Split('.').All(part => part.Length > 0 && part.All(char.IsAsciiDigit)));
        }

        /// <summary>Выпускает экспортные и импортные имена в заголовке программы</summary>
        void EmitLinkage(StringBuilder program)
        {
            // Duplicate export symbols are detected in a first pass, before any linkage line is
            // written.
            var exporting = new HashSet<string>(StringComparer.Ordinal);
            foreach (var procedure in procedures.Values)
                if (procedure.Export && !exporting.Add(procedure.Symbol))
                    Fail(procedure.Name, $"Нативный символ «{procedure.Symbol}» уже экспортирован");
            foreach (var procedure in procedures.Values)
                if (procedure.Export) program.AppendLine($"экспорт {procedure.Symbol}");
                else if (procedure.External) EmitExternal(program, procedure.Symbol, procedure.Name.Text, procedure.Library);
        }

        /// <summary>
        /// emittedExternals maps each alias to its library. A repeat with the same library
        /// (compared case-insensitively) emits nothing, while a different library is an error.
        /// </summary>
        void EmitExternal(StringBuilder program, string alias, string symbol, string? library = null)
        {
            if (emittedExternals.TryAdd(alias, library))
                program.AppendLine(library is null ? $"внешний {symbol}" : $"импорт {alias} = {library}!{symbol}");
            else if (!string.Equals(emittedExternals[alias], library, StringComparison.OrdinalIgnoreCase))
                throw new CompilationException($"Символ «{symbol}» уже импортирован из другой библиотеки");
        }

        /// <summary>
        /// unsafeDepth counts the enclosing «небезопасно» blocks. Zero means the code is outside
        /// all of them.
        /// </summary>
        void RequireUnsafe(Token name)
        { if (unsafeDepth == 0) Fail(name, $"«{name.Text}» доступно только внутри блока «небезопасно»"); }

        /// <summary>Компилирует встроенные операции с адресами и памятью</summary>
        Kind MemoryIntrinsic(Token name)
        {
            // Every memory intrinsic requires an unsafe block. Each branch reads its arguments and
            // the closing parenthesis.
            RequireUnsafe(name);
            if (name.Text == "адрес_функции")
            {
                var functionName = QualifiedIdentifier();
                var function = ResolveProcedure(functionName);
                Expect(")");
                // A callback address is only taken for a Fort function of a user unit whose result
                // and parameters all satisfy CanUseNative.
                if (function.External || function.Unit.Standard || !CanUseNative(function.Result) ||
                    function.Parameters.Any(parameter => !CanUseNative(parameter.Type)))
                    Fail(functionName, "Обратный вызов требует функцию «Форта» с параметрами и результатом соглашения C");
                Emit(Acc(Kind.Address) + " <- &" + function.Symbol);
                return Kind.Address;
            }
            if (name.Text == "адрес")
            {
                // An integer expression is converted to Int64, and the result is typed as an
                // address.
                Coerce(Expression(), Kind.Int64, name);
                Expect(")");
                return Kind.Address;
            }
            if (name.Text is "адрес_utf8" or "адрес_utf16")
            {
                Require(Expression(), Kind.String, name);
                Expect(")");
                StringAddress(name.Text == "адрес_utf16");
                return Kind.Address;
            }
            // The remaining intrinsics take an address as their first argument.
            Require(Expression(), Kind.Address, name);
            if (name.Text == "смещение")
            {
                // The address is saved because evaluating the offset expression overwrites the
                // accumulator. It is then reloaded into scratch and added.
                var address = Save(Kind.Address);
                Expect(",");
                Coerce(Expression(), Kind.Int64, name);
                Expect(")");
                Load(address, Scratch(Kind.Address));
                Emit(Acc(Kind.Address) + " += " + Scratch(Kind.Address));
                return Kind.Address;
            }
            // A name ending in "32" selects 32-bit access. Any other name uses 64 bits.
            var type = name.Text.EndsWith("32", StringComparison.Ordinal) ? Kind.Int32 : Kind.Int64;
            var bits = Bits(type);
            if (name.Text.StartsWith("читать", StringComparison.Ordinal))
            {
                Expect(")");
                Emit($"{Acc(type)} <- {bits} [{Acc(Kind.Address)}]");
                return type;
            }
            // For writes, the pointer is saved while the value expression is evaluated, then
            // reloaded into scratch as the store target. The written value is also the result.
            var pointer = Save(Kind.Address);
            Expect(",");
            Coerce(Expression(), type, name);
            Expect(")");
            Load(pointer, Scratch(Kind.Address));
            Emit($"[{Scratch(Kind.Address)}] <- {bits} {Acc(type)}");
            return type;
        }

        void StringAddress(bool wide)
        {
            // Records which pointer form, UTF-8 or UTF-16, the program needs. The flags only
            // accumulate.
            needsUtf8Pointers |= !wide;
            needsUtf16Pointers |= wide;
            // Reads a 32-bit value from the string at byte 16 for UTF-8 or byte 20 for UTF-16.
            // That value, read at address width from scratch, is added to the accumulator.
            Emit($"{Scratch(Kind.Int32)} <- 32 [{Acc(Kind.String)}+{(wide ? 20 : 16)}]");
            Emit(Acc(Kind.Address) + " += " + Scratch(Kind.Address));
        }

        /// <summary>Регистрирует встроенные операции тензоров и моделей ONNX</summary>
        void RegisterModelLibrary()
        {
            // Each call binds a name in «ИИ.Тензоры» or «ИИ.ONNX» to an "onnx" native symbol with
            // a result kind and parameter kinds. Only model opening passes true for the boolean
            // argument.
            RegisterAdapter("ИИ.Тензоры", "Создать", "onnx", "fort_tensor_create", Kind.Tensor, false, [Kind.Int32, Kind.String, Kind.Int32]);
            RegisterAdapter("ИИ.Тензоры", "Действителен", "onnx", "fort_tensor_valid", Kind.Bool, false, [Kind.Tensor]);
            RegisterAdapter("ИИ.Тензоры", "ЗаписатьЦелое", "onnx", "fort_tensor_set_integer", Kind.Bool, false, [Kind.Tensor, Kind.Int64, Kind.Int64]);
            RegisterAdapter("ИИ.Тензоры", "ПрочитатьЦелое", "onnx", "fort_tensor_get_integer", Kind.Int64, false, [Kind.Tensor, Kind.Int64, Kind.Int64]);
            RegisterAdapter("ИИ.Тензоры", "Ранг", "onnx", "fort_tensor_rank", Kind.Int32, false, [Kind.Tensor]);
            RegisterAdapter("ИИ.Тензоры", "Размер", "onnx", "fort_tensor_dimension", Kind.Int64, false, [Kind.Tensor, Kind.Int32]);
            RegisterAdapter("ИИ.Тензоры", "ТипЭлемента", "onnx", "fort_tensor_type", Kind.Int32, false, [Kind.Tensor]);
            RegisterAdapter("ИИ.Тензоры", "АдресДанных", "onnx", "fort_tensor_data", Kind.Address, false, [Kind.Tensor]);
            RegisterAdapter("ИИ.Тензоры", "Закрыть", "onnx", "fort_tensor_close", Kind.Bool, false, [Kind.Tensor]);
            RegisterAdapter("ИИ.ONNX", "Открыть", "onnx", "fort_model_open", Kind.Model, true, [Kind.String, Kind.Int32]);
            RegisterAdapter("ИИ.ONNX", "Действительна", "onnx", "fort_model_valid", Kind.Bool, false, [Kind.Model]);
            RegisterAdapter("ИИ.ONNX", "Выполнить", "onnx", "fort_model_run", Kind.Tensor, false, [Kind.Model, Kind.String, Kind.Tensor, Kind.String]);
            RegisterAdapter("ИИ.ONNX", "Закрыть", "onnx", "fort_model_close", Kind.Bool, false, [Kind.Model]);
            RegisterAdapter("ИИ.ONNX", "ДлинаОшибки", "onnx", "fort_onnx_error_size", Kind.Int32, false, []);
            RegisterAdapter("ИИ.ONNX", "БайтОшибки", "onnx", "fort_onnx_error_byte", Kind.Int32, false, [Kind.Int32]);
        }
    }
}
