/*
 * Lowers hosted-runtime features: generic list and map calls, `для каждого` loops over lists,
 * arrays and value tables, and the fixed-signature collection, stream, network and thread
 * functions registered into the standard namespace. Parsing and emission are interleaved. Each
 * call reads its arguments from the token stream, keeps each value in a Local, then loads them and
 * emits a `вызов` of a runtime symbol. Every hosted use records its group in `hostedGroups`.
 * EmitHostedRuntime reads that set once, after the program is lowered, to append and import only
 * the runtime parts those groups need, plus the parts they depend on.
 */
using System.Text;

namespace Garlavik;

public static partial class FortCompiler
{
    private sealed partial class Lowering
    {
        /// <summary>
        /// Lowers a generic routine whose receiver comes in as its first argument rather than
        /// before a dot. The receiver must be a collection kind of the routine's shape, either a
        /// map or a growable list. The call is then handed to ReadCollectionCall with
        /// `separateReceiver` set, so a comma is required before the next argument.
        /// </summary>
        private Kind CallGeneric(Token name, GenericRoutine routine)
        {
            // A default Operation means the routine names no collection operation, which the
            // message treats as a missing type argument list at creation.
            if (routine.Operation == default)
                Fail(name, "Укажите типы при создании коллекции, например Создать<число<32>>()");
            RequireGenericTarget(name);
            var location = Current;
            // Unwrap is applied before the kind check, so the check sees the unwrapped kind rather
            // than the kind of the expression as written.
            var containerType = Unwrap(Expression());
            if ((int)containerType < FirstCollectionType ||
                collectionTypes[(int)containerType - FirstCollectionType].Shape !=
                    (routine.Map ? CollectionShape.Map : CollectionShape.List)) Fail(location,
                    $"Ожидается {(routine.Map ? "обобщённый словарь" : "растущий массив")}, получен «{TypeName(containerType)}»");
            var type = collectionTypes[(int)containerType - FirstCollectionType];
            // The receiver is saved into a Local before the remaining arguments are parsed, so
            // later argument expressions cannot overwrite it.
            return ReadCollectionCall(routine.Operation, type, Save(containerType), true);
        }

        /// <summary>
        /// Parses the rest of a collection call after its receiver and emits the runtime call. Get
        /// is handled apart because its symbol and result depend on whether a default value is
        /// given. Every other operation takes a fixed argument list and returns Int32 for Count and
        /// Bool otherwise.
        /// </summary>
        private Kind ReadCollectionCall(CollectionOperation operation, CollectionType type, Local receiver,
            bool separateReceiver)
        {
            bool map = type.Shape == CollectionShape.Map;
            // Picks the key kind. A map uses its key type. A list Contains searches by element, so
            // it uses the element type. Any other list operation takes an Int32 index.
            Kind key = map ? type.KeyOrElement : operation == CollectionOperation.Contains ? type.Value : Kind.Int32;
            if (operation == CollectionOperation.Get)
            {
                if (separateReceiver) Expect(",");
                var keyLocation = Current;
                Kind keyType = Expression();
                bool hasDefault = Take(",");
                // A list Get without a default widens the index to Int64 and goes to the
                // `_optional` routine. For example, `Получить(i)` on a list emits `list_optional`
                // and yields Optional(element). `Получить(i, 0)` keeps the Int32 index and emits
                // `list_get` with the default copy.
                Kind keyKind = hasDefault || map ? key : Kind.Int64;
                Coerce(keyType, keyKind, keyLocation);
                Local keyValue = Save(keyKind);
                // String-keyed maps have their own runtime family, so a map with String keys gets
                // `text_map_get` / `text_map_optional` and other maps get `map_get` /
                // `map_optional`.
                string family = !map ? "list" : key == Kind.String ? "text_map" : "map";
                if (hasDefault)
                {
                    Local defaultCopy = ReadCollectionArgument(type.Value);
                    Expect(")");
                    CallCollectionRuntime(family + "_get", [receiver, keyValue, defaultCopy]);
                    return type.Value;
                }

                Expect(")");
                CallCollectionRuntime(family + "_optional", [receiver, keyValue]);
                return Optional(type.Value);
            }

            // Argument kinds after the receiver. Add takes a value, Set and Replace take key then
            // value, Remove and Contains take only the key. Valid, Count and Close take nothing.
            Kind[] parameters = operation switch
            {
                CollectionOperation.Add => [type.Value],
                CollectionOperation.Set or CollectionOperation.Replace => [key, type.Value],
                CollectionOperation.Remove or CollectionOperation.Contains => [key],
                _ => []
            };
            var arguments = new List<Local> { receiver };
            for (int i = 0; i < parameters.Length; i++)
            {
                // The first argument needs a leading comma only when the receiver was itself an
                // argument. After `receiver.Method(` it follows the parenthesis directly.
                if (i > 0 || separateReceiver) Expect(",");
                arguments.Add(ReadCollectionArgument(parameters[i]));
            }

            Expect(")");
            // Maps an operation to a runtime symbol. The fallback builds names such as
            // `map_replace`, `map_remove`, `list_remove` or `list_set` from the enum name in lower
            // case.
            string operationName = operation switch
            {
                // A closed list or map keeps its address without access (list_close retires it).
                CollectionOperation.Valid => "readable",
                CollectionOperation.Count => "list_count",
                CollectionOperation.Close => map ? "map_close" : "list_close",
                CollectionOperation.Add => "list_add",
                CollectionOperation.Set when map => "map_write",
                CollectionOperation.Contains => map ? "map_has" : "list_contains",
                _ => (map ? "map_" : "list_") + operation.ToString().ToLowerInvariant()
            };
            // For String-keyed maps the symbol gets a `text_` prefix on top of the choice above.
            // For example, `map_write` becomes `text_map_write` and `map_has` becomes
            // `text_map_has`. Replace is not renamed.
            if (map && key == Kind.String && operation is CollectionOperation.Set or CollectionOperation.Get or
                CollectionOperation.Remove or CollectionOperation.Contains) operationName = "text_" + operationName;
            // A list of Number elements searches through the `_форт_num_` family, which emits
            // `_форт_num_list_contains` instead of the `_форт_rt_` routine used for other element
            // kinds.
            if (!map && key == Kind.Number && operation == CollectionOperation.Contains)
                CallCollectionRuntime(operationName, arguments, "_форт_num_");
            else
                CallCollectionRuntime(operationName, arguments);
            return operation == CollectionOperation.Count ? Kind.Int32 : Kind.Bool;
        }

        /// <summary>
        /// Dispatches `receiver.Name(` by receiver kind. Result kinds are handled before the method
        /// name is read. Date, Structure, value-table, symbol, float and number receivers each have
        /// their own member lowering. Only collection kinds fall through to the collection methods
        /// below. Any other kind fails.
        /// </summary>
        private Kind CallInstanceMethod(Kind receiver)
        {
            if (IsResult(receiver)) return CallResultMethod(receiver);
            Token name = Identifier();
            Expect("(");
            if (receiver == Kind.Date) return CallDateMember(name);
            if (receiver == Kind.Structure) return CallStructureMember(name);
            if (receiver is Kind.ValueTable or Kind.ValueRow) return CallValueTableMember(name, receiver);
            if (receiver is Kind.Symbol or Kind.Float32 or Kind.Float64 || IsNumber(receiver))
                return CallScalarMember(name, receiver);
            if ((int)receiver < FirstCollectionType) Fail(name, $"У типа «{TypeName(receiver)}» нет метода «{name.Text}»");
            var type = collectionTypes[(int)receiver - FirstCollectionType];
            // When a filter argument follows, Отобрать on any collection and Количество on a
            // non-map become a filtered traversal. Maps also pass their key type to
            // FilterCollection.
            if (HasFilterArgument && (name.Text == "Отобрать" ||
                                      name.Text == "Количество" && type.Shape != CollectionShape.Map))
                return FilterCollection(name, receiver, type.Value,
                    type.Shape == CollectionShape.Map ? type.KeyOrElement : null);
            // Ключи on a map returns a new list type whose element kind is the map's key kind.
            // That kind is passed as both key and value of the new CollectionType.
            if (type.Shape == CollectionShape.Map && name.Text == "Ключи")
            {
                RequireGenericTarget(name);
                Expect(")");
                CallCollectionRuntime("map_keys", [Save(receiver)]);
                return GetCollectionKind(new CollectionType(CollectionShape.List, type.KeyOrElement, type.KeyOrElement));
            }

            if (type.Shape != CollectionShape.Map && name.Text is "Отобрать" or "Преобразовать" or "Отсортировать" or
                    "Сгруппировать") return ProjectSequence(name, receiver, type.Value);
            // Some names are valid only for one shape. Заменить and Удалить apply to maps only.
            // Добавить and УдалитьПоИндексу apply to lists only. Содержит applies to non-maps,
            // while maps use СодержитКлюч. Both map to Contains. A switch expression arm needs a
            // value, so an unknown name throws CompilationException directly instead of calling
            // Fail.
            var operation = name.Text switch
            {
                "Действителен" => CollectionOperation.Valid,
                "Количество" => CollectionOperation.Count,
                "Закрыть" => CollectionOperation.Close,
                "Получить" => CollectionOperation.Get,
                "Установить" => CollectionOperation.Set,
                "Заменить" when type.Shape == CollectionShape.Map => CollectionOperation.Replace,
                "Добавить" when type.Shape == CollectionShape.List => CollectionOperation.Add,
                "УдалитьПоИндексу" when type.Shape == CollectionShape.List => CollectionOperation.Remove,
                "Содержит" when type.Shape != CollectionShape.Map => CollectionOperation.Contains,
                "СодержитКлюч" when type.Shape == CollectionShape.Map => CollectionOperation.Contains,
                "Удалить" when type.Shape == CollectionShape.Map => CollectionOperation.Remove,
                _ => throw new CompilationException($"У типа «{TypeName(receiver)}» нет метода «{name.Text}»",
                    name.Source, name.Line, name.Column)
            };
            RequireGenericTarget(name);
            return ReadCollectionCall(operation, type, Save(receiver), false);
        }

        /// <summary>
        /// Parses one argument, coerces it to the parameter kind and keeps it in a Local of that
        /// kind, so the runtime always receives the declared kind rather than the expression's own.
        /// </summary>
        private Local ReadCollectionArgument(Kind parameter)
        {
            Token location = Current;
            Coerce(Expression(), parameter, location);
            return Save(parameter);
        }

        /// <summary>
        /// The cast is needed to pick the list overload. Passing the `Local[]` directly would bind
        /// back to this `params` overload and recurse without end.
        /// </summary>
        private void CallCollectionRuntime(string operation, params Local[] values) =>
            CallCollectionRuntime(operation, (IReadOnlyList<Local>)values);

        private void CallCollectionRuntime(string operation, IReadOnlyList<Local> values,
            string prefix = "_форт_rt_")
        {
            // Parameter kinds are taken from each Local's own type, so no coercion happens at load
            // time. Callers must have saved values in the kinds the runtime expects.
            LoadArguments([.. values.Select(value => new Parameter(default, value.Type))], values);
            Emit("вызов " + prefix + operation);
        }

        /// <summary>
        /// Lowers `для каждого имя из последовательность`. The loop calls `list_next` with the
        /// sequence, the current index and the address of the loop variable. It exits when the call
        /// reports false in the Bool accumulator, and otherwise runs the body and advances the
        /// index.
        /// </summary>
        private void ForEach()
        {
            // The first free slot is remembered so the loop variable and helper locals release
            // their stack slots once the loop ends.
            int slot = nextSlot;
            Token name = Identifier();
            Expect("из");
            var sequenceLocation = Current;
            Kind sequenceType = Unwrap(Expression());
            Kind elementType = SequenceElement(sequenceType, sequenceLocation);
            RequireGenericTarget(sequenceLocation);
            var sequence = Save(sequenceType);
            // A fresh scope holds the loop variable so its name is visible only inside the body
            // and is dropped by the Pop below.
            scopes.Push(new Dictionary<string, Local>(StringComparer.Ordinal));
            var value = Declare(name, elementType);
            // Value tables start iterating at index 1, and every other sequence starts at 0.
            var (index, list) = PrepareIteration(value, sequenceType == Kind.ValueTable ? 1 : 0);
            string start = Label();
            string end = Label();
            Emit(start + ":");
            CallCollectionRuntime("list_next", [sequence, index, list]);
            Emit("если " + Acc(Kind.Bool) + " == 0 " + end);
            // The increment and back jump are emitted only when the body can reach its end. A body
            // that always leaves the loop gets neither.
            if (FallsThrough(LoopBody(end)))
            {
                AdvanceIteration(index);
                Emit("прыжок " + start);
            }

            Emit(end + ":");
            scopes.Pop();
            nextSlot = slot;
        }

        /// <summary>
        /// Emits the two loop helpers. The index is initialised to `firstIndex`. The second Local
        /// holds the address of the loop variable's slot (stack base plus `value.Slot`), which
        /// `list_next` receives as its third argument.
        /// </summary>
        private (Local Index, Local Items) PrepareIteration(Local value, int firstIndex = 0)
        {
            Emit($"{Acc(Kind.Int32)} <- {firstIndex}");
            var index = Save(Kind.Int32);
            Emit(Acc(Kind.Address) + " <- " + Stack);
            Emit($"{Acc(Kind.Address)} += {value.Slot}");
            return (index, Save(Kind.Address));
        }

        /// <summary>
        /// Increments the Int32 index Local in place by loading it, adding 1 and storing it back.
        /// </summary>
        private void AdvanceIteration(Local index)
        {
            Load(index, Acc(Kind.Int32));
            Emit(Acc(Kind.Int32) + " += 1");
            Store(index, Acc(Kind.Int32));
        }

        /// <summary>
        /// Returns the loop-variable kind for a sequence. A value table yields ValueRow. A
        /// collection kind in the range from FirstCollectionType up to ResultOffset with list or
        /// fixed-array shape yields its element kind. Maps and other kinds fail.
        /// </summary>
        private Kind SequenceElement(Kind type, Token location)
        {
            if (type == Kind.ValueTable) return Kind.ValueRow;
            if ((int)type >= FirstCollectionType && (int)type < ResultOffset &&
                collectionTypes[(int)type - FirstCollectionType].Shape is CollectionShape.List or CollectionShape.Array)
                return collectionTypes[(int)type - FirstCollectionType].Value;
            Fail(location, "Для «для каждого» требуется список, фиксированный массив или таблица значений, получен «" +
                           TypeName(type) + "»");
            // Int32 is returned only as a placeholder kind after the failure report.
            return Kind.Int32;
        }

        /// <summary>
        /// Generic collections need the hosted runtime, so only the `win64` and `linux64` targets
        /// are accepted. Recording the Collections group makes EmitHostedRuntime emit the list, map
        /// and optional runtime parts.
        /// </summary>
        private void RequireGenericTarget(Token name)
        {
            if (target is not ("win64" or "linux64"))
                Fail(name, "Обобщённые коллекции доступны в исполняемых программах Windows x64 и Linux x64");
            hostedGroups.Add(HostedGroup.Collections);
        }

        /// <summary>
        /// Registers the fixed-signature hosted functions as procedures under standard sections,
        /// then the library sources and the generic and extended libraries. Several names share one
        /// runtime symbol. The Словарь32 length and close reuse `list_count` and `list_close`, and
        /// all five Многопоточность start variants call `task_start`, differing only in worker and
        /// argument kinds.
        /// </summary>
        private void RegisterHostedLibrary()
        {
            // On `win64` the 32-bit list constructor binds `list32_new`, and on other targets it
            // binds `list_new`.
            RegisterHosted(HostedGroup.Collections, "Коллекции", "СоздатьСписок32",
                target == "win64" ? "list32_new" : "list_new", Int32ListKind, []);
            RegisterHosted(HostedGroup.Collections, "Коллекции", "Действителен", "readable", Kind.Bool, [Int32ListKind]);
            RegisterHosted(HostedGroup.Collections, "Коллекции", "Длина", "list_count", Kind.Int32, [Int32ListKind]);
            RegisterHosted(HostedGroup.Collections, "Коллекции", "Добавить", "list_add", Kind.Bool,
                [Int32ListKind, Kind.Int32]);
            RegisterHosted(HostedGroup.Collections, "Коллекции", "Получить", "list_get", Kind.Int32,
                [Int32ListKind, Kind.Int32, Kind.Int32]);
            RegisterHosted(HostedGroup.Collections, "Коллекции", "Установить", "list_set", Kind.Bool,
                [Int32ListKind, Kind.Int32, Kind.Int32]);
            RegisterHosted(HostedGroup.Collections, "Коллекции", "Удалить", "list_remove", Kind.Bool,
                [Int32ListKind, Kind.Int32]);
            RegisterHosted(HostedGroup.Collections, "Коллекции", "Закрыть", "list_close", Kind.Bool, [Int32ListKind]);
            RegisterHosted(HostedGroup.Collections, "Коллекции.Словарь32", "Создать", "map_new", Int32MapKind, []);
            RegisterHosted(HostedGroup.Collections, "Коллекции.Словарь32", "Действителен", "readable", Kind.Bool,
                [Int32MapKind]);
            RegisterHosted(HostedGroup.Collections, "Коллекции.Словарь32", "Длина", "list_count", Kind.Int32,
                [Int32MapKind]);
            RegisterHosted(HostedGroup.Collections, "Коллекции.Словарь32", "Записать", "map_write", Kind.Bool,
                [Int32MapKind, Kind.Int32, Kind.Int32]);
            RegisterHosted(HostedGroup.Collections, "Коллекции.Словарь32", "Получить", "map_get", Kind.Int32,
                [Int32MapKind, Kind.Int32, Kind.Int32]);
            RegisterHosted(HostedGroup.Collections, "Коллекции.Словарь32", "Содержит", "map_has", Kind.Bool,
                [Int32MapKind, Kind.Int32]);
            RegisterHosted(HostedGroup.Collections, "Коллекции.Словарь32", "Удалить", "map_remove", Kind.Bool,
                [Int32MapKind, Kind.Int32]);
            RegisterHosted(HostedGroup.Collections, "Коллекции.Словарь32", "Закрыть", "list_close", Kind.Bool,
                [Int32MapKind]);
            RegisterHosted(HostedGroup.Streams, "Потоки", "ОткрытьЧтение", "stream_open_read", Kind.Stream,
                [Kind.String]);
            RegisterHosted(HostedGroup.Streams, "Потоки", "ОткрытьЗапись", "stream_open_write", Kind.Stream,
                [Kind.String]);
            RegisterHosted(HostedGroup.Streams, "Потоки", "ОткрытьДобавление", "stream_open_append", Kind.Stream,
                [Kind.String]);
            RegisterHosted(HostedGroup.Streams, "Потоки", "Действителен", "stream_valid", Kind.Bool, [Kind.Stream]);
            RegisterHosted(HostedGroup.Streams, "Потоки", "ОшибкаОткрытия", "stream_open_error", Kind.Int32,
                [Kind.Stream]);
            RegisterHosted(HostedGroup.Streams, "Потоки", "ПрочитатьБайт", "stream_read", Kind.Int32, [Kind.Stream]);
            RegisterHosted(HostedGroup.Streams, "Потоки", "ЗаписатьБайт", "stream_write", Kind.Bool,
                [Kind.Stream, Kind.Int32]);
            RegisterHosted(HostedGroup.Streams, "Потоки", "Позиция", "stream_position", Kind.Int64, [Kind.Stream]);
            RegisterHosted(HostedGroup.Streams, "Потоки", "Перейти", "stream_seek", Kind.Bool,
                [Kind.Stream, Kind.Int64]);
            RegisterHosted(HostedGroup.Streams, "Потоки", "Сбросить", "stream_flush", Kind.Bool, [Kind.Stream]);
            RegisterHosted(HostedGroup.Streams, "Потоки", "Закрыть", "stream_close", Kind.Bool, [Kind.Stream]);
            RegisterHosted(HostedGroup.Network, "Сеть", "СлушатьЛокально", "net_listen", Kind.Socket, [Kind.Int32]);
            RegisterHosted(HostedGroup.Network, "Сеть", "Подключить", "net_connect", Kind.Socket,
                [Kind.Int32, Kind.Int32]);
            RegisterHosted(HostedGroup.Network, "Сеть", "Принять", "net_accept", Kind.Socket, [Kind.Socket]);
            RegisterHosted(HostedGroup.Network, "Сеть", "Порт", "net_port", Kind.Int32, [Kind.Socket]);
            RegisterHosted(HostedGroup.Network, "Сеть", "Действителен", "net_valid", Kind.Bool, [Kind.Socket]);
            RegisterHosted(HostedGroup.Network, "Сеть", "ПринятьБайт", "net_read", Kind.Int32, [Kind.Socket]);
            RegisterHosted(HostedGroup.Network, "Сеть", "ОтправитьБайт", "net_write", Kind.Bool,
                [Kind.Socket, Kind.Int32]);
            RegisterHosted(HostedGroup.Network, "Сеть", "Таймаут", "net_timeout", Kind.Bool,
                [Kind.Socket, Kind.Int32]);
            RegisterHosted(HostedGroup.Network, "Сеть", "Закрыть", "net_close", Kind.Bool, [Kind.Socket]);
            RegisterHosted(HostedGroup.Threads, "Многопоточность", "Запустить", "task_start", Kind.Task,
                [Kind.Worker, Kind.Int32]);
            RegisterHosted(HostedGroup.Threads, "Многопоточность", "ЗапуститьСоСписком", "task_start", Kind.Task,
                [Kind.ListWorker, Int32ListKind]);
            RegisterHosted(HostedGroup.Threads, "Многопоточность", "ЗапуститьСоСловарём", "task_start", Kind.Task,
                [Kind.MapWorker, Int32MapKind]);
            RegisterHosted(HostedGroup.Threads, "Многопоточность", "ЗапуститьСПотоком", "task_start", Kind.Task,
                [Kind.StreamWorker, Kind.Stream]);
            RegisterHosted(HostedGroup.Threads, "Многопоточность", "ЗапуститьССокетом", "task_start", Kind.Task,
                [Kind.SocketWorker, Kind.Socket]);
            RegisterHosted(HostedGroup.Threads, "Многопоточность", "Действительна", "valid", Kind.Bool, [Kind.Task]);
            RegisterHosted(HostedGroup.Threads, "Многопоточность", "Ждать", "task_join", Kind.Int32,
                [Kind.Task, Kind.Int32]);
            RegisterLibrarySource("Потоки");
            RegisterLibrarySource("Причина");
            RegisterLibrarySource("Проверки");
            RegisterLibrarySource("Сеть");
            RegisterGenericCollections();
            RegisterExtendedLibrary();
        }

        private void RegisterHosted(HostedGroup group, string section, string name, string symbol, Kind result,
            params Kind[] kinds)
        {
            string canonical = Qualify(StandardRoot, section);
            RegisterNamespace(canonical);
            var token = new Token(name, canonical + ".ф", 1, 1, Form.Identifier);
            var parameters = kinds.Select((kind, index) => new Parameter(default, kind)).ToArray();
            // The flag is true only for a signature of exactly one String parameter. Among the
            // functions registered above, those are the three Потоки open functions.
            var function = new HostedFunction(group, "_форт_rt_" + symbol,
                kinds is [Kind.String]);
            AddProcedure(new Procedure(token, function.Symbol, parameters, result, new Unit([], canonical, true, ""),
                0, false, false, false, null, null, function));
        }

        /// <summary>
        /// Emits a call to a hosted procedure, which is allowed only on the two hosted targets, and
        /// records its group for runtime emission. A Path function goes through EmitFileCall with
        /// only its first argument. Any other function has all arguments loaded and its symbol
        /// called.
        /// </summary>
        private void EmitHostedCall(Token name, Procedure procedure, HostedFunction function, List<Local> arguments)
        {
            if (target is not ("win64" or "linux64"))
                Fail(name, "«" + name.Text + "» доступно в исполняемых программах Windows x64 и Linux x64");
            hostedGroups.Add(function.Group);
            if (function.Path)
            {
                EmitFileCall(arguments[0], procedure.Result, function.Symbol);
                return;
            }

            LoadArguments(procedure, arguments);
            // With the exception ABI, `task_start` is replaced by `_форт_rt_task_start_checked`.
            // Other symbols are called unchanged.
            string callable = exceptionAbi && function.Symbol == "_форт_rt_task_start"
                ? "_форт_rt_task_start_checked"
                : function.Symbol;
            Emit("вызов " + callable);
        }

        /// <summary>
        /// Appends the runtime parts for the recorded groups, or nothing when no hosted feature was
        /// used. Dependent groups are added before any test reads them. Async pulls in streams,
        /// network and threads. Extended networking or TLS pulls in network. Collections pull in
        /// number values. The `extended`, `async` and `tls` flags are read before these additions.
        /// </summary>
        private void EmitHostedRuntime(StringBuilder program)
        {
            if (hostedGroups.Count == 0) return;
            bool extended = hostedGroups.Contains(HostedGroup.NetworkExtended);
            bool async = hostedGroups.Contains(HostedGroup.AsyncIo);
            bool tls = hostedGroups.Contains(HostedGroup.Tls);
            if (async)
            {
                hostedGroups.Add(HostedGroup.Streams);
                hostedGroups.Add(HostedGroup.Network);
                hostedGroups.Add(HostedGroup.Threads);
            }

            if (extended || tls) hostedGroups.Add(HostedGroup.Network);
            if (hostedGroups.Contains(HostedGroup.Collections)) hostedGroups.Add(HostedGroup.NumberValues);
            // `handles` is appended whenever any hosted group was used, ahead of every other
            // runtime part.
            AppendRuntime(program, "handles");
            if (extended || tls) AppendRuntime(program, "cstring");
            // The memory runtime and its VirtualAlloc, VirtualFree and VirtualQuery imports are
            // needed by collections, streams, threads, number values, extended networking and TLS.
            if (hostedGroups.Contains(HostedGroup.Collections) || hostedGroups.Contains(HostedGroup.Streams) ||
                hostedGroups.Contains(HostedGroup.Threads) || hostedGroups.Contains(HostedGroup.NumberValues) ||
                extended || tls)
            {
                ImportRuntime(program, "kernel32", "VirtualAlloc", "VirtualFree", "VirtualQuery");
                AppendRuntime(program, "memory");
            }

            if (hostedGroups.Contains(HostedGroup.Collections))
            {
                AppendRuntime(program, "lists");
                AppendRuntime(program, "maps");
                AppendRuntime(program, "optional");
                AppendRuntime(program, "number-compare");
                if (usesSplit) AppendRuntime(program, "split");
            }

            if (hostedGroups.Contains(HostedGroup.ValueTables))
            {
                AppendRuntime(program, "tables");
                AppendRuntime(program, "structure-fields");
                AppendRuntime(program, "number-collections");
            }

            if (hostedGroups.Contains(HostedGroup.NumberValues)) AppendRuntime(program, "number-value");
            if (usesResultValue) AppendRuntime(program, "result-value");
            // Number-text support is emitted for every program that uses any hosted group.
            EmitNumberTextRuntime(program);
            if (hostedGroups.Contains(HostedGroup.Streams))
            {
                ImportRuntime(program, "kernel32", "CreateFileW", "ReadFile", "WriteFile", "CloseHandle",
                    "GetLastError", "SetFilePointerEx", "FlushFileBuffers");
                AppendRuntime(program, "streams");
            }

            if (hostedGroups.Contains(HostedGroup.Network))
            {
                ImportRuntime(program, "ws2_32", "WSAStartup", "WSACleanup", "socket", "bind", "listen", "connect",
                    "accept", "getsockname",
                    "recv", "send", "setsockopt", "closesocket");
                AppendRuntime(program, "network");
            }

            if (hostedGroups.Contains(HostedGroup.Threads))
            {
                ImportRuntime(program, "kernel32", "CreateThread", "WaitForSingleObject", "GetExitCodeThread",
                    "CloseHandle");
                // On Linux with extended networking, TLS or a native adapter, threads come from libc
                // pthreads, so a worker is a libc thread. Otherwise the plain "threads" runtime is
                // used. Its kernel32 imports are skipped on Linux by ImportRuntime.
                if (platform == Platform.Linux && (extended || tls || usedAdapters.Count > 0))
                {
                    ImportElf(program, "libc.so.6", "pthread_create", "pthread_join");
                    AppendRuntime(program, "threads-libc");
                }
                else
                {
                    AppendRuntime(program, "threads");
                }
            }

            // Extended networking turns on UTF-8 pointer support and asks both import helpers for
            // `inet_pton`. Only the helper matching the platform emits anything.
            if (extended)
            {
                needsUtf8Pointers = true;
                ImportRuntime(program, "ws2_32", "inet_pton", "sendto", "recvfrom");
                ImportElf(program, "libc.so.6", "inet_pton");
                AppendRuntime(program, "network-extended");
                AppendRuntime(program, "udp");
            }

            if (async) AppendRuntime(program, "async");
            if (tls) EmitTlsRuntime(program);
        }

        /// <summary>
        /// Binds each Windows import under the alias `_форт_os_` plus its name from `library.dll`.
        /// On any platform other than Windows64 it emits nothing.
        /// </summary>
        private void ImportRuntime(StringBuilder program, string library, params string[] symbols)
        {
            if (platform != Platform.Windows64) return;
            foreach (string symbol in symbols)
                EmitExternal(program, "_форт_os_" + symbol, symbol, library + ".dll");
        }

        /// <summary>
        /// Linux counterpart of ImportRuntime. It uses the same `_форт_os_` aliases with the
        /// library name taken as given, and emits nothing on other platforms.
        /// </summary>
        private void ImportElf(StringBuilder program, string library, params string[] symbols)
        {
            if (platform != Platform.Linux) return;
            foreach (string symbol in symbols) EmitExternal(program, "_форт_os_" + symbol, symbol, library);
        }
    }
}
