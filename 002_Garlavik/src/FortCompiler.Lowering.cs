/*
 * Part of the lowering pass that turns parsed source into the compiler's own assembly text. It
 * registers standard-library procedures, either as intrinsic primitives or as sections parsed from
 * embedded source, and emits inline code for those primitives. Primitives set `uses*` flags, and
 * `EmitStandardRuntime` reads those flags to append only the runtime helpers that were actually
 * needed, so it has to run after every body is lowered. The same code parses blocks, if-chains,
 * conditional expressions, compound assignments and counted loops. Definite initialization is
 * tracked in the shared `uninitialized` slot set, which is snapshotted before branches and merged
 * or restored after them.
 */
using System.Text;

namespace Garlavik;

public static partial class FortCompiler
{
    private sealed partial class Lowering
    {
        /// <summary>
        /// Appends an embedded runtime module, with placeholders filled in for the current
        /// platform. Argument placeholders follow the platform calling convention: Windows x64
        /// passes the first four integer arguments in rcx, rdx, r8 and r9, and System V passes them
        /// in rdi, rsi, rdx and rcx. The `!` only silences the nullable warning, so a missing
        /// resource name makes the StreamReader constructor throw.
        /// </summary>
        private void AppendRuntime(StringBuilder program, string module)
        {
            using var stream = typeof(FortCompiler).Assembly.GetManifestResourceStream("Garlavik.FortRuntime." + module)!;
            using var reader = new StreamReader(stream, Encoding.UTF8);

            bool windows = platform == Platform.Windows;
            // Every replacement is ordinal and textual, so the placeholder spellings must match
            // the resource exactly. The unwind directive is inserted only for Windows and becomes
            // an empty string elsewhere.
            string runtime = reader.ReadToEnd()
                .Replace("двойные 0 # размер заголовка строки", "двойные " + StringHeaderSize + " # размер заголовка строки", StringComparison.Ordinal)
                .Replace("@stringHeader@", Number(StringHeaderSize), StringComparison.Ordinal)
                .Replace("@mapStringHeader@", Number(StringHeaderSize), StringComparison.Ordinal)
                .Replace("@allocate@", "_форт_rt_allocate", StringComparison.Ordinal)
                .Replace("@unwind@", windows ? "раскрутка" : "", StringComparison.Ordinal)
                .Replace("@a@", windows ? "rcx" : "rdi", StringComparison.Ordinal)
                .Replace("@b@", windows ? "rdx" : "rsi", StringComparison.Ordinal)
                .Replace("@c@", windows ? "r8" : "rdx", StringComparison.Ordinal)
                .Replace("@d@", windows ? "r9" : "rcx", StringComparison.Ordinal)
                .Replace("@a32@", windows ? "ecx" : "edi", StringComparison.Ordinal)
                .Replace("@b32@", windows ? "edx" : "esi", StringComparison.Ordinal)
                .Replace("@c32@", windows ? "r8d" : "edx", StringComparison.Ordinal)
                .Replace("@d32@", windows ? "r9d" : "ecx", StringComparison.Ordinal);
            program.AppendLine(runtime);
        }
        /// <summary>
        /// Matches the root namespace itself or any name beneath the `Базовая.` prefix.
        /// </summary>
        private static bool InStandardLibrary(string name) =>
            name == StandardRoot || name.StartsWith("Базовая.", StringComparison.Ordinal);
        /// <summary>
        /// The order of registration is kept as shown: the primitives come first, then the source
        /// sections and hosted libraries. The Android primitive exists only when the platform is
        /// Android. The calendar primitive and both date sections exist only for the `win64` and
        /// `linux64` targets. The three empty-handle primitives for JSON are registered before the
        /// JSON source section.
        /// </summary>
        private void RegisterStandardLibrary()
        {
            RegisterPrimitive("Консоль", "сообщить", LibraryPrimitive.Print, Kind.Int32, Kind.String);
            RegisterPrimitive("Текст", "Длина", LibraryPrimitive.Length, Kind.Int32, Kind.String);
            RegisterPrimitive("Текст", "Байтов", LibraryPrimitive.ByteCount, Kind.Int32, Kind.String);
            RegisterPrimitive("Текст", "Байт", LibraryPrimitive.ByteAt, Kind.Int32, Kind.String, Kind.Int32);
            RegisterPrimitive("Файлы", "Существует", LibraryPrimitive.PathExists, Kind.Bool, Kind.String);
            RegisterPrimitive("Файлы", "Размер", LibraryPrimitive.FileSize, Kind.Int64, Kind.String);
            RegisterPrimitive("Биты", "И", LibraryPrimitive.And, Kind.Int32, Kind.Int32, Kind.Int32);
            RegisterPrimitive("Биты", "Или", LibraryPrimitive.Or, Kind.Int32, Kind.Int32, Kind.Int32);
            RegisterPrimitive("Биты", "ИсключающееИли", LibraryPrimitive.Xor, Kind.Int32, Kind.Int32, Kind.Int32);
            RegisterPrimitive("Биты", "Инверсия", LibraryPrimitive.Complement, Kind.Int32, Kind.Int32);
            if (platform == Platform.Android)
                RegisterPrimitive("Android", "ПоказатьЧисло", LibraryPrimitive.AndroidNumber, Kind.Bool,
                    Kind.Address, Kind.Address, Kind.Int32);
            RegisterLibrarySource("Математика");
            RegisterLibrarySource("Текст");
            RegisterLibrarySource("Логика");
            RegisterLibrarySource("Числа");
            RegisterHostedLibrary();
            RegisterPrimitive("Веб.JSON", "ПустойБуфер", LibraryPrimitive.EmptyHandle, GetCollectionKind(
                new CollectionType(CollectionShape.List, Kind.Int32, Kind.Int32)));
            RegisterPrimitive("Веб.JSON", "ПустойСписокСтрок", LibraryPrimitive.EmptyHandle, GetCollectionKind(
                new CollectionType(CollectionShape.List, Kind.String, Kind.String)));
            RegisterPrimitive("Веб.JSON", "ПустаяСтруктура", LibraryPrimitive.EmptyHandle, Kind.Structure);
            RegisterLibrarySource("JSON");
            bool flatDateLibrary = target is "win64" or "linux64";
            if (flatDateLibrary)
                RegisterPrimitive("Служебная", "КалендарьТекст", LibraryPrimitive.CalendarText, Kind.String,
                    Kind.Int64, Kind.Int64, Kind.Int64, Kind.Int64, Kind.Int64);
            if (flatDateLibrary)
            {
                RegisterLibrarySource("Даты");
                RegisterLibrarySource("Даты-JSON");
            }
            RegisterLibrarySource("Веб");
            RegisterModelLibrary();
            RegisterDatabaseLibrary();
            RegisterPythonLibrary();
            RegisterSystemLibrary();
            RegisterUsbLibrary();
            RegisterFormsLibrary();
            RegisterLibrarySource("Значок");
        }
        /// <summary>
        /// Parses one embedded library section as a unit named after `StandardRoot.section` with a
        /// `.ф` file name. It then reads module variables and procedures until the End token of
        /// that source.
        /// </summary>
        private void RegisterLibrarySource(string section)
        {
            using var stream = typeof(FortCompiler).Assembly.GetManifestResourceStream(
                "Garlavik.FortLibrary." + section)!;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var unit = ReadHeader(new Source(Qualify(StandardRoot, section) + ".ф", reader.ReadToEnd()), true);
            while (Current.Form != Form.End)
                if (StartsModuleVariable()) ReadModuleVariable(unit);
                else ReadProcedure(unit);
        }
        /// <summary>
        /// The argument type picks the callee. A string argument redirects the call to
        /// `ПопробоватьЧисло32ИзСтроки` in the same unit. Int32 and Int64 arguments are widened to
        /// Int64 and passed to the original procedure. Any other type fails. For example, an Int32
        /// argument is coerced, saved as an Int64 local, and the result kind returned is that
        /// procedure's `Result`.
        /// </summary>
        private Kind CallTryInt32(Token location, Procedure procedure)
        {
            var type = Expression();
            if (type == Kind.String)
                procedure = procedures[ModuleKey(procedure.Unit, "ПопробоватьЧисло32ИзСтроки")];
            else if (type is not (Kind.Int32 or Kind.Int64))
                Fail(location, "ПопробоватьЧисло32 принимает строку, число или число<32>");
            else
            { Coerce(type, Kind.Int64, location); type = Kind.Int64; }
            var value = Save(type);
            Expect(")");
            CallOrdinary(procedure, [value]);
            return procedure.Result;
        }
        private void RegisterPrimitive(string section, string name, LibraryPrimitive intrinsic,
            Kind result, params Kind[] kinds)
        {
            string ns = Qualify(StandardRoot, section);
            RegisterNamespace(ns);
            var token = new Token(name, ns + ".ф", 1, 1, Form.Identifier);
            var parameters = kinds.Select(kind => new Parameter(default, kind)).ToArray();
            AddProcedure(new Procedure(token, NewSymbol(), parameters, result,
                new Unit([], ns, true, ""), 0, false, false, false, null, intrinsic,
                null, null, Access.Project, null));
        }
        /// <summary>
        /// `values` holds the saved argument locals in parameter order. Each case leaves its result
        /// in the accumulator of the primitive's result kind. Any primitive without a case goes to
        /// `EmitBitOperation`, which throws for anything other than the four bit operations.
        /// </summary>
        private void EmitStandardIntrinsic(LibraryPrimitive primitive,
            Token location, List<Local> values)
        {
            switch (primitive)
            {
                case LibraryPrimitive.Print:
                    Load(values[0], Acc(Kind.String));
                    EmitPrintCall(location);
                    break;
                case LibraryPrimitive.Length:
                case LibraryPrimitive.ByteCount:
                    Load(values[0], Acc(Kind.String));
                    // Length reads the 32-bit field at offset 12 of the string. ByteCount reads
                    // the field at offset 0 and subtracts one. For example, an offset-0 value of 6
                    // yields a byte count of 5. `EmitStringByte` uses the same length rule for its
                    // bounds check.
                    Emit(Acc(Kind.Int32) + " <- 32 [" + Acc(Kind.String) + "+" +
                        (primitive == LibraryPrimitive.Length ? 12 : 0) + "]");
                    if (primitive == LibraryPrimitive.ByteCount)
                        Emit(Acc(Kind.Int32) + " -= 1");
                    break;
                case LibraryPrimitive.ByteAt: EmitStringByte(values[0], values[1]); break;
                case LibraryPrimitive.PathExists:
                    EnsureHosted(location); usesPathExists = true;
                    EmitFileCall(values[0], Kind.Bool, "_форт_путь_существует"); break;
                case LibraryPrimitive.FileSize:
                    // FileSize is rejected on ARM and on flat targets. PathExists goes through
                    // `EnsureHosted` instead, which rejects only flat targets.
                    if (ArmTarget || Flat) Fail(location, "«" + location.Text + "» доступно для Windows x64 и Linux x64");
                    usesFileSize = true;
                    EmitFileCall(values[0], Kind.Int64, "_форт_размер_файла"); break;
                case LibraryPrimitive.AndroidNumber:
                    usesAndroidNumber = true;
                    LoadArguments([.. values.Select(value => new Parameter(default, value.Type))], values);
                    Emit("вызов fort_android_show_number"); break;
                case LibraryPrimitive.EmptyHandle:
                    // An empty handle is the null address, 0.
                    Emit(Acc(Kind.Address) + " <- 0"); break;
                case LibraryPrimitive.CalendarText:
                    EmitCalendarText(location, values); break;
                case LibraryPrimitive.UtcClock:
                    usesUtcClock = true; Emit("вызов _форт_системное_время_utc"); break;
                default:
                    EmitBitOperation(primitive, values); break;
            }
        }
        /// <summary>
        /// Expects the string in the accumulator. On x86 it moves the string into the first
        /// argument register before calling the print helper, and setting `usesPrint` records that
        /// the helper is needed.
        /// </summary>
        private void EmitPrintCall(Token name)
        {
            EnsureHosted(name);
            usesPrint = true;
            MoveFirstAddressArgument();
            Emit("вызов _форт_печать");
        }
        /// <summary>
        /// Copies rax into rcx on Windows or into rdi elsewhere. On ARM it emits nothing, so the
        /// value must already be in the callee's argument register.
        /// </summary>
        private void MoveFirstAddressArgument()
        {
            if (!ArmTarget)
                Emit(platform == Platform.Windows ? "rcx <- rax" : "rdi <- rax");
        }
        /// <summary>
        /// Flat targets have no operating system, so any primitive that needs one is reported at
        /// its call site.
        /// </summary>
        private void EnsureHosted(Token name)
        {
            if (Flat)
                Fail(name, "«" + name.Text + "» требует целевой платформы с операционной системой");
        }
        /// <summary>
        /// Returns the byte at the index, or -1 when the index is not below the length. With a
        /// length field of 4 the usable length is 3: index 1 reads the byte at header offset + 1,
        /// and index 3 jumps to the -1 path. r11/w11 is used as a temporary so the text and index
        /// registers stay intact.
        /// </summary>
        private void EmitStringByte(Local text, Local index)
        {
            string value = Scratch(Kind.String), position = Acc(Kind.Int32);
            string length = ArmTarget ? "w11" : "r11d";
            string outside = Label(), done = Label();
            Load(text, value); Load(index, position);
            Emit(length + " <- 32 [" + value + "]");
            Emit(length + " -= 1");
            Emit("если " + position + " >= " + length + " " + outside);
            // Offsets the string pointer by the address-width accumulator. The byte load then
            // skips the header through the `StringHeaderSize` displacement.
            Emit(value + " += " + Acc(Kind.Address));
            Emit(position + " <- 8 [" + value + "+" + StringHeaderSize + "]");
            Emit("прыжок " + done);
            Emit(outside + ":");
            Emit(position + " <- -1");
            Emit(done + ":");
        }
        /// <summary>
        /// Loads the first operand into the result register and the second into scratch, then emits
        /// a single compound operator. Complement has no second operand, so it XORs with -1
        /// instead. For example, 5 ^ -1 = -6.
        /// </summary>
        private void EmitBitOperation(LibraryPrimitive primitive, List<Local> values)
        {
            string result = Acc(Kind.Int32), operand = Scratch(Kind.Int32);
            Load(values[0], result);
            if (primitive == LibraryPrimitive.Complement)
                Emit(operand + " <- -1");
            else
                Load(values[1], operand);
            string bitwiseOperator = primitive switch
            {
                LibraryPrimitive.And => "&",
                LibraryPrimitive.Or => "|",
                LibraryPrimitive.Xor or LibraryPrimitive.Complement => "^",
                _ => throw new ArgumentOutOfRangeException(nameof(primitive)),
            };
            Emit(result + " " + bitwiseOperator + "= " + operand);
        }
        /// <summary>
        /// Appends each helper only when a lowered body set its flag, which keeps unused imports
        /// and functions out of the output.
        /// </summary>
        private void EmitStandardRuntime(StringBuilder program)
        {
            if (usesPathExists) EmitPathExists(program);
            if (usesFileSize) EmitFileSize(program);
            if (usesUtcClock) AppendRuntime(program, "clock");
            if (usesAndroidNumber) EmitExternal(program, "fort_android_show_number", "fort_android_show_number", null);
        }
        /// <summary>
        /// Emits `_форт_путь_существует`, which receives the path in the first argument register
        /// and returns 1 or 0 in the Bool accumulator. Each platform branch only sets up the call
        /// and picks the success test, and the code after the branches builds the 0/1 result.
        /// </summary>
        private void EmitPathExists(StringBuilder program)
        {
            string success;
            if (platform == Platform.Windows)
            {
                // On the `win64` target the function is imported from kernel32.dll and called
                // through the import form. Other Windows targets declare it as a plain external.
                bool imported = target == "win64";
                string name = imported ? "_форт_api_GetFileAttributesW" : "GetFileAttributesW";
                EmitExternal(program, name, "GetFileAttributesW",
                    imported ? "kernel32.dll" : null);
                program.AppendLine("функция _форт_путь_существует");
                // Reserves the 32-byte shadow space the Windows x64 ABI requires, plus 8 bytes to
                // realign the stack after the return address.
                program.AppendLine("rsp -= 40");
                program.AppendLine("раскрутка");
                program.AppendLine((imported ? "вызов_импорта" : "вызов") + " " + name);
                // GetFileAttributesW returns INVALID_FILE_ATTRIBUTES, which is all bits set (-1 in
                // 32 bits), on failure, so any other value means the path exists.
                success = "eax != -1";
            }
            else if (ArmTarget)
            {
                EmitExternal(program, "access", "access", null);
                program.AppendLine("функция _форт_путь_существует");
                program.AppendLine("начать_кадр");
                // Passes mode 0 (F_OK) to `access`, which returns 0 when the path exists.
                program.AppendLine("w1 <- 0");
                program.AppendLine("вызов access");
                success = "w0 == 0";
            }
            else
            {
                program.AppendLine("функция _форт_путь_существует");
                program.AppendLine("rsp -= 8");
                program.AppendLine("esi <- 0");
                // Linux x86-64 system call 21 is `access`. The path is already in rdi, and esi = 0
                // requests an existence check.
                program.AppendLine("eax <- 21");
                program.AppendLine("система");
                success = "eax == 0";
            }
            string value = Acc(Kind.Bool);
            program.AppendLine("если " + success + " .есть");
            program.AppendLine(value + " <- 0");
            program.AppendLine("прыжок .готово");
            program.AppendLine(".есть:");
            program.AppendLine(value + " <- 1");
            program.AppendLine(".готово:");
            // Undoes exactly the stack adjustment made by the branch that produced the call.
            program.AppendLine(ArmTarget ? "закончить_кадр" : platform == Platform.Windows ? "rsp += 40" : "rsp += 8");
            program.AppendLine("возврат");
            program.AppendLine("конец_функции");
        }
        /// <summary>
        /// Returns a copy, so later changes to `uninitialized` do not affect the snapshot.
        /// </summary>
        private HashSet<int> InitializationState()
        {
            var state = new HashSet<int>();
            foreach (int slot in uninitialized) state.Add(slot);
            return state;
        }
        /// <summary>
        /// Replaces the contents in place, so the set instance held in `uninitialized` stays the
        /// same.
        /// </summary>
        private void RestoreInitialization(HashSet<int> state)
        {
            uninitialized.Clear();
            uninitialized.UnionWith(state);
        }
        private void RequireInitialized(Local local, Token name)
        {
            // Only locals are checked. Globals, which have a non-null `Global`, are never
            // reported.
            if (local.Global == null && uninitialized.Contains(local.Slot))
                Fail(name, "Переменная «" + name.Text + "» может остаться без начального значения");
        }
        /// <summary>
        /// Maps a resource kind to the runtime close procedure and records its hosted group so that
        /// group gets linked. Collection kinds are the values in [FirstCollectionType,
        /// ResultOffset), and each indexes `collectionTypes` to choose between closing a map and
        /// closing a list. Any other kind is a compilation error at `name`.
        /// </summary>
        private string ResourceClose(Token name, Kind kind)
        {
            RequireGenericTarget(name);
            (HostedGroup group, string procedure) = kind switch
            {
                Kind.ValueTable => (HostedGroup.ValueTables, "table_close"),
                Kind.Stream => (HostedGroup.Streams, "stream_close"),
                Kind.Socket or Kind.UdpSocket => (HostedGroup.Network, "net_close"),
                Kind.Tls => (HostedGroup.Tls, "tls_close"),
                Kind.Structure => (HostedGroup.ValueTables, "shape_close"),
                _ => (int)kind >= FirstCollectionType && (int)kind < ResultOffset
                    ? (HostedGroup.Collections,
                      collectionTypes[(int)kind - FirstCollectionType].Shape == CollectionShape.Map
                      ? "map_close" : "list_close")
                    : throw new CompilationException(
                        "В «использовать» требуется таблица, коллекция, поток или сокет",
                        name.Source, name.Line, name.Column),
            };
            hostedGroups.Add(group);
            return procedure;
        }
        /// <summary>
        /// Closes resources in reverse order of registration, from the last entry down to index
        /// `depth`. With three resources and depth 1, entries 2 and 1 are closed and entry 0 is
        /// not. The entries are not removed from `resources`.
        /// </summary>
        private void CloseResources(int depth = 0, Local? failures = null)
        {
            for (int index = resources.Count - 1; index >= depth; index--)
            {
                (Local resource, string procedure) = resources[index];
                CallCollectionRuntime(procedure, [resource], "_форт_rt_");
                // When a failure counter is given, a nonzero eax from a close call adds one to it.
                // Closing continues either way.
                if (failures is { } total)
                {
                    string clear = Label();
                    Emit("если eax != 0 " + clear);
                    Load(total, "eax");
                    Emit("eax += 1");
                    Store(total, "eax");
                    Emit(clear + ":");
                }
            }
        }
        private static bool BranchMarker(string text) =>
            text is "иначеЕсли" or "иначе" or "когда";
        private static bool OpensBlock(string text) =>
            text is "если" or "пока" or "для" or "выбор" or
                "использовать" or "небезопасно";
        /// <summary>
        /// The body must start on a line after the token that ends the header. A source that ends
        /// there is left to the caller's unclosed-block check.
        /// </summary>
        private void BeginBlock()
        {
            if (Current.Form != Form.End && Current.Line <= tokens[cursor - 1].Line)
                Fail(Current, "Начните тело блока с новой строки");
        }
        private void EndBlock(Token owner)
        {
            if (!Take("}")) UnclosedBlock(owner);
        }
        /// <summary>
        /// Builds error FT0002, whose span covers only the owner keyword. `использовать` is shown
        /// as `исп`, and the span length follows the shown text.
        /// </summary>
        private static void UnclosedBlock(Token owner)
        {
            string name = owner.Text == "использовать" ? "исп" : owner.Text;
            throw new CompilationException("Блок «" + name + "» не завершён. Добавьте «;» на отдельной строке",
                owner.Source, owner.Line, owner.Column)
            { Code = "FT0002", EndLine = owner.Line, EndColumn = owner.Column + name.Length };
        }
        /// <summary>
        /// Skips a block without emitting anything by counting nested openers on a stack. A token
        /// counts as an opener only at a statement start: the first token, a token after `;`, or a
        /// token on a new line. This keeps keywords in the middle of a statement from nesting. Each
        /// `}` pops one owner. If the source ends while owners remain, the innermost one is
        /// reported.
        /// </summary>
        private void SkipBlock(Token owner)
        {
            BeginBlock();
            var owners = new Stack<Token>();
            owners.Push(owner);
            int statementLine = 0;
            bool statementStarted = true;
            while (owners.Count != 0 && Current.Form != Form.End)
            {
                if (Current.Text == "}") owners.Pop();
                else if (statementStarted || Current.Line != statementLine)
                {
                        if (OpensBlock(Current.Text) || IsTryHeader(Current, tokens[cursor + 1]))
                            owners.Push(Current);
                }
                statementStarted = Current.Text == ";";
                statementLine = Current.Line;
                ++cursor;
            }
            if (owners.TryPeek(out Token unclosed)) UnclosedBlock(unclosed);
        }
        /// <summary>
        /// Parses statements in a fresh scope until `}`, a branch marker, or an exception branch
        /// when `stopOnException` is set. `initialize` runs inside the new scope, so anything it
        /// declares belongs to the branch.
        /// </summary>
        private Flow BranchBody(Token owner, bool stopOnException = false,
            Action? initialize = null)
        {
            int firstSlot = nextSlot;
            scopes.Push(new Dictionary<string, Local>(StringComparer.Ordinal));
            initialize?.Invoke();
            Flow result = Flow.FallsThrough;
            while (Current.Text != "}" && !BranchMarker(Current.Text) &&
                (!stopOnException || !IsExceptionBranch))
            {
                // Reaching End inside the body makes EndBlock fail on the missing `}` and report
                // the block as unclosed.
                if (Current.Form == Form.End) EndBlock(owner);
                if (!FallsThrough(result)) Fail(Current, "Недостижимая команда");
                // Other flow flags accumulate across statements, while FallsThrough reflects only
                // the latest one. After a statement that does not fall through, any further
                // statement is reported as unreachable.
                result = result & ~Flow.FallsThrough | Statement();
            }
            scopes.Pop();
            // Release the branch-local slots so the parent scope can reuse them.
            uninitialized.RemoveWhere(slot => slot >= firstSlot);
            // Slot numbers allocated in the branch become free again once its scope is popped.
            nextSlot = firstSlot;
            return result;
        }
        /// <summary>
        /// Each condition jumps to its own `next` label when false, and each body that falls
        /// through jumps to `end`. Every branch starts from the initialization state before the
        /// chain. A slot counts as uninitialized after the chain if it is uninitialized at the end
        /// of any branch that falls through.
        /// </summary>
        private Flow IfChain(Token owner, Local? fresh)
        {
            string end = Label();
            var initial = InitializationState();
            HashSet<int>? falls = null;
            Flow result = 0;
            do
            {
                string next = Label();
                int conditionStart = cursor;
                Condition(next);
                // Presence and field guards are recognized from the tokens the condition consumed.
                // `fresh` applies only to the first condition.
                Local? checkedPresent = PresenceGuard(conditionStart, cursor);
                (Local Local, string Field)? checkedField = FirstFieldGuard(conditionStart, cursor, fresh);
                fresh = null;
                BeginBlock();
                // The local is removed after the branch only if this branch added it, so an outer
                // guard on the same local stays in force.
                bool presenceScoped = checkedPresent.HasValue && presentLocals.Add(checkedPresent.Value);
                (Local Local, string Field)? outerField = provedField;
                if (checkedField.HasValue) provedField = checkedField;
                Flow branch = BranchBody(owner);
                provedField = outerField;
                if (presenceScoped) presentLocals.Remove(checkedPresent!.Value);
                result |= branch;
                if (FallsThrough(branch))
                {
                    if (falls == null) falls = InitializationState();
                    else falls.UnionWith(uninitialized);
                    Emit("прыжок " + end);
                }
                Emit(next + ":");
                // Resets the state so the next condition and body see only what was initialized
                // before the chain.
                RestoreInitialization(initial);
            } while (Take("иначеЕсли"));
            Flow otherwise = Flow.FallsThrough;
            if (Take("иначе"))
            {
                BeginBlock();
                otherwise = BranchBody(owner);
            }
            EndBlock(owner);
            // When the else branch falls through, its state is merged with the earlier falling
            // branches. Otherwise only those branches continue past the chain. Without `иначе`,
            // `otherwise` stays FallsThrough, so the implicit empty branch keeps the initial
            // state.
            if (falls != null)
            {
                if (FallsThrough(otherwise)) uninitialized.UnionWith(falls);
                else RestoreInitialization(falls);
            }
            Emit(end + ":");
            return result | otherwise;
        }
        /// <summary>
        /// Lowers `(condition, a, b)`. The true value is computed first and jumps to `end`, where
        /// it is coerced. The false value is coerced inline and jumps to `done`. Each coercion
        /// therefore runs while its own value is still in the accumulator.
        /// </summary>
        private Kind ConditionalExpression(Token origin)
        {
            Expect("(");
            string whenFalse = Label(), end = Label(), done = Label();
            Condition(whenFalse);
            Expect(",");
            Kind left = Expression();
            if (left == Kind.Void) Fail(origin, "Ветвь должна вернуть значение");
            Emit("прыжок " + end);
            Expect(",");
            Emit(whenFalse + ":");
            Kind right = Expression();
            Expect(")");
            // If both sides have the same kind, that kind is used. If both are numbers and either
            // is Number, the type is Number. If both are numbers and either is Decimal, the type
            // is Decimal. Any other numeric pair is Int64, so Int32 with Int64 gives Int64. Empty
            // on the left with an optional on the right gives the right kind. Everything else
            // takes the left kind.
            Kind type = left == right ? left :
                IsNumber(left) && IsNumber(right) && (left == Kind.Number || right == Kind.Number)
                ? Kind.Number :
                IsNumber(left) && IsNumber(right)
                    ? left == Kind.Decimal || right == Kind.Decimal ? Kind.Decimal : Kind.Int64
                    : left == Kind.Empty && IsOptional(right) ? right : left;
            Coerce(right, type, origin);
            Emit("прыжок " + done);
            Emit(end + ":");
            Coerce(left, type, origin);
            Emit(done + ":");
            return type;
        }
        private static bool IsNumber(Kind kind) => kind is Kind.Int32 or Kind.Int64
            or Kind.Decimal or Kind.Number;
        /// <summary>
        /// Leaves the new value in the accumulator and stores nothing itself.
        /// </summary>
        private void CompoundAssignment(Local local, Token name, Token operation)
        {
            RequireInitialized(local, name);
            Load(local, Acc(local.Type));
            EmitCompoundValue(local.Type, operation);
        }
        /// <summary>
        /// Number operands go through EmitNumberOperation using only the operator's first
        /// character, so `+=` becomes `+`. Other types are widened to Int64 or Decimal, and the
        /// left value is kept in scratch, which keeps non-commutative operators in source order.
        /// For example, an Int32 of 7 with `-= 2` computes scratch 7 -= 2, giving 5, then moves it
        /// back and narrows it to Int32.
        /// </summary>
        private void EmitCompoundValue(Kind type, Token operation, bool path = false)
        {
            RequireNumeric(type, operation);
            if (type == Kind.Number)
            {
                Local left = Save(type);
                Kind operand = Expression();
                if (path) operand = PathNumericOperand(operand, operation);
                EmitNumberOperation(left, operand,
                    operation with { Text = operation.Text[..1] });
                return;
            }
            Kind working = type == Kind.Decimal ? Kind.Decimal : Kind.Int64;
            Coerce(type, working, operation);
            Local save = Save(working);
            var right = Expression();
            if (path) right = PathNumericOperand(right, operation);
            Coerce(right, working, operation);
            Load(save, Scratch(working));
            Emit(Scratch(working) + " " + operation.Text + " " + Acc(working));
            if (type == Kind.Decimal) CheckDecimalRange();
            Emit(Acc(working) + " <- " + Scratch(working));
            Coerce(working, type, operation);
        }
        /// <summary>
        /// The start and limit are evaluated once, in that order, and saved in slots before the
        /// loop. The test at the top is a signed comparison, so when start &gt; limit the body
        /// never runs.
        /// </summary>
        private void CountedLoop()
        {
            Token name = Identifier();
            Expect("=");
            int frame = nextSlot;
            Coerce(Expression(), Kind.Int64, name);
            Local position = Save(Kind.Int64);
            Expect("по");
            Coerce(Expression(), Kind.Int64, name);
            Local limit = Save(Kind.Int64);
            scopes.Push(new Dictionary<string, Local>(StringComparer.Ordinal));
            Local counter = Declare(name, Kind.Int64, false);
            Load(position, Acc(Kind.Int64)); Store(counter, Acc(Kind.Int64));
            string start = Label(), after = Label();
            Emit(start + ":");
            Load(counter, Scratch(Kind.Int64)); Load(limit, Acc(Kind.Int64));
            Emit("если_знак " + Scratch(Kind.Int64) + " > " + Acc(Kind.Int64) + " " + after);
            if (FallsThrough(LoopBody(after)))
            {
                Load(counter, Acc(Kind.Int64)); Load(limit, Scratch(Kind.Int64));
                // Exits on equality before the increment, so a limit equal to the largest Int64
                // does not overflow. For `1 по 3` the body sees 1, 2 and 3, then the loop exits at
                // 3.
                Emit("если " + Acc(Kind.Int64) + " == " + Scratch(Kind.Int64) + " " + after);
                Emit(Acc(Kind.Int64) + " += 1"); Store(counter, Acc(Kind.Int64));
                Emit("прыжок " + start);
            }
            Emit(after + ":");
            // Frees the start, limit and counter slots together by restoring the slot counter from
            // before the loop.
            scopes.Pop(); nextSlot = frame;
        }
        /// <summary>
        /// Sets `declaringTypeIn` and `declaringAccess` while the target type is read, so any
        /// reference inside it is checked against this declaration. The name must not already be
        /// taken by a procedure, a global or another module type in the same unit.
        /// </summary>
        private void ReadModuleType(Unit unit)
        {
            Access access = ReadAccess();
            Expect("тип"); Token name = Identifier(); Expect("=");
            declaringTypeIn = unit; declaringAccess = access;
            Kind target = ReadType(); declaringTypeIn = null; EndStatement();
            var key = ModuleKey(unit, name.Text);
            if (procedures.ContainsKey(key) || globals.ContainsKey(key) ||
                !moduleTypes.TryAdd(key, new ModuleType(unit, access, target)))
                Fail(name, "Имя «" + key.Item2 + "» уже объявлено");
        }
        /// <summary>
        /// The first token has already been consumed, so the cursor steps back one token to re-read
        /// it as a qualified name. The name is resolved against module types from the scope of the
        /// type being declared, if there is one. Inside a declaration, a referenced type whose
        /// access compares lower than the declaration's access is rejected.
        /// </summary>
        private Kind ReadModuleTypeReference(Token start)
        {
            if (start.Form != Form.Identifier) Fail(start, "Ожидается имя типа");
            --cursor;
            Token name = QualifiedIdentifier();
            var target = FindModuleMember(name, moduleTypes, item =>
                (item.Unit, item.Access), declaringTypeIn);
            if (target == null) Fail(name, "Неизвестный тип «" + name.Text + "»");
            if (declaringTypeIn != null && target!.Access < declaringAccess)
                Fail(name, "Тип «" + name.Text + "» имеет более узкий доступ, чем его объявление");
            return target!.Kind;
        }
    }
}
