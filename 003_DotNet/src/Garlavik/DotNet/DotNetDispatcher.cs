/*
 * Runs reflection commands sent as JSON text against one component assembly loaded into a
 * collectible load context. It replies with a JSON envelope, or with a text answer prefixed by one
 * letter when the request asks for the "fort" format. Execute parses each request and dispatches
 * on its operation; "open" or "open-bundled" must succeed first, because type lookups go through
 * the context it sets. Members are found by reflection, cached per type, name, operation and
 * flags, then ranked by the conversion cost of the decoded arguments, unless a stored binding id
 * names the method directly. Results that are not scalars or flattened arrays are kept in a handle
 * table, which all later commands share until release, dispose or Dispose of the dispatcher.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;

namespace Garlavik.DotNet;

/// <summary>Диспетчер вызовов .NET из Форта.</summary>
internal sealed class DotNetDispatcher : IDisposable {
	/// <summary>Настройки сериализации ответов в веб-формате JSON.</summary>
	private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

	/// <summary>Объекты .NET, удерживаемые ненадёжным кодом по целочисленному дескриптору.</summary>
	private readonly Dictionary<int, object> objects = [];

	/// <summary>Дескрипторы уже известных ссылок .NET; объекты сравниваются по идентичности, а не по Equals.</summary>
	private readonly Dictionary<object, int> references = new(ReferenceEqualityComparer.Instance);

	/// <summary>Дескрипторы, которыми Форт владеет в scope исп.</summary>
	private readonly HashSet<int> owned = [];

	/// <summary>Публичные кандидаты вызова; метаданные сборки и рефлексия не повторяются при горячем вызове.</summary>
	private readonly Dictionary<(Type receiver, string member, string operation, BindingFlags flags), MethodBase[]> candidates = [];

	/// <summary>Привязки, выбранные транслятором; ненадёжный Форт может выбирать только доказанную перегрузку.</summary>
	private Dictionary<int, DotNetMetadata.Binding> bindings = [];

	/// <summary>Доказанные методы для выбранных привязок, чтобы горячий вызов не повторял поиск в метаданных.</summary>
	private readonly Dictionary<int, MethodBase> boundMethods = [];

	/// <summary>Следующий дескриптор; нумерация целочисленная и не зависит от адресов памяти .NET.</summary>
	private int nextHandle = 1;

	/// <summary>Контекст загрузки сборок проекта.</summary>
	private ProjectContext? context;

	/// <summary>Выполняет JSON-команду и возвращает JSON-конверт результата.</summary>
	public string Execute(string request) {
		// The format flag is read before any other check so that an ABI or operation failure is
		// answered in the requested shape; it stays false if parsing itself throws.
		var fort = false;
		try {
			using var json = JsonDocument.Parse(request);
			var root = json.RootElement;
			// Only the exact string "fort" selects the text reply; a missing or different value
			// gives the JSON envelope.
			fort = root.TryGetProperty("format", out var requestFormat) && requestFormat.GetString() == "fort";
			if (root.GetProperty("abi").GetInt32() != 1)
				throw new NotSupportedException("Поддерживается версия ABI .NET 1.");
			// A missing operation property makes GetProperty throw, which ends in the error reply
			// like any other failure.
			var operation = ReadName(root, "operation");
			// Each branch returns one of the anonymous result shapes; "release" and "dispose"
			// differ only in whether Dispose is called, and "open-bundled" opens a component from
			// a fixed subfolder beside this dispatcher's own assembly.
			var result = operation switch {
				"open" => Open(ReadName(root, "component")),
				"open-bundled" => Open(Path.Combine(
					Path.GetDirectoryName(typeof(DotNetDispatcher).Assembly.Location)!, "пакеты", "Компонент.dll")),
				"new" => Create(root, fort),
				"enum" => EnumMember(root),
				"call" => Call(root, fort),
				"get" => Property(root, true, fort),
				"set" => Property(root, false, fort),
				"get-index" => Index(root, true, fort),
				"set-index" => Index(root, false, fort),
				"require-owned" => RequireOwned(root.GetProperty("handle").GetInt32()),
				"release" => Release(root.GetProperty("handle").GetInt32(), false),
				"dispose" => Release(root.GetProperty("handle").GetInt32(), true),
				_ => throw new NotSupportedException($"Неизвестная операция «{operation}».")
			};
			// exactIntegers only matters for the text reply: without it, SByte, Byte, Int16,
			// UInt16 and UInt32 values all come back with the generic "I" prefix.
			var exactIntegers = fort && root.TryGetProperty("exactIntegers", out var exact) && exact.ValueKind == JsonValueKind.True;
			// For example, a call returning Int32 42 yields "I42" as text and
			// {"ok":true,"result":{"kind":"value","type":"System.Int32","value":42}} as JSON.
			return fort ? FormatFortResult(result, exactIntegers) : JsonSerializer.Serialize(new { ok = true, result }, JsonOptions);
		} catch (Exception error) {
			// Reflection Invoke wraps exceptions thrown by the called member, so the inner
			// exception is reported to show the member's own exception type and message.
			var actual = error is TargetInvocationException { InnerException: { } inner } ? inner : error;
			var errorJson = JsonSerializer.Serialize(new {
					ok = false,
					error = new { type = actual.GetType().FullName, actual.Message, actual.StackTrace, inner = actual.InnerException?.Message }
				}, JsonOptions);
			// In the text reply the error JSON gets an "E" prefix, which sets it apart from the N,
			// V, H, A and value letters of a success.
			return fort ? "E" + errorJson : errorJson;
		}
	}

	/// <summary>Помещает результат .NET в значение Форта либо в владеющий дескриптор.</summary>
	private static string FormatFortResult(object? result, bool exactIntegers) {
		// The result is one of the anonymous shapes built by Encode or a void marker; serializing
		// it to an element lets the text format read its kind back without knowing the anonymous
		// types.
		var response = JsonSerializer.SerializeToElement(result, JsonOptions);
		// Handles become "H" plus the number, and flattened arrays become "A" plus the raw JSON of
		// their items, so nested items stay in JSON form.
		return response.GetProperty("kind").GetString() switch {
			"null" => "N",
			"void" => "V",
			"object" => "H" + response.GetProperty("handle").GetRawText(),
			"array" => "A" + response.GetProperty("items").GetRawText(),
			"value" => FormatFortValue(response.GetProperty("value"), response.GetProperty("type").GetString()!, exactIntegers),
			_ => throw new InvalidOperationException("Неизвестный результат вызова .NET.")
		};
	}

	/// <summary>Переводит JSON-примитив в одно значение Форта с исходным типом .NET.</summary>
	private static string FormatFortValue(JsonElement value, string type, bool exactIntegers) {
		// Strings and chars both serialize as JSON strings and therefore both come back with the
		// "S" prefix.
		if (value.ValueKind == JsonValueKind.String) {
			var text = value.GetString()!;
			// A NUL character is refused here, so the text reply never carries one inside a string
			// value.
			if (text.Contains('\0')) throw new NotSupportedException("Строка .NET содержит нулевой символ.");
			return "S" + text;
		}
		// The letter is chosen from the .NET type name, not from the JSON number; for instance an
		// Int64 7 is "L7" while an Int32 7 is "I7".
		return value.ValueKind switch {
			JsonValueKind.True => "B1",
			JsonValueKind.False => "B0",
			JsonValueKind.Number => type switch {
				"System.Decimal" => "D" + value.GetRawText(),
				"System.Double" => "F" + value.GetRawText(),
				"System.Single" => "R" + value.GetRawText(),
				"System.Int64" => "L" + value.GetRawText(),
				"System.UInt64" => "U" + value.GetRawText(),
				"System.SByte" when exactIntegers => "J" + value.GetRawText(),
				"System.Byte" when exactIntegers => "Y" + value.GetRawText(),
				"System.Int16" when exactIntegers => "W" + value.GetRawText(),
				"System.UInt16" when exactIntegers => "Z" + value.GetRawText(),
				"System.UInt32" when exactIntegers => "Q" + value.GetRawText(),
				_ => "I" + value.GetRawText()
			},
			_ => throw new NotSupportedException($"Значение типа «{type}» не передаётся в Форт.")
		};
	}

	/// <summary>Загружает фиксированную сборку проекта в детерминированный контекст.</summary>
	private object? Open(string path) {
		// Only one component may be opened per dispatcher; a second open fails even with the same
		// path.
		if (context is not null) throw new InvalidOperationException("Контекст зависимостей уже открыт.");
		var full = Path.GetFullPath(path);
		// Existence is checked on the normalized full path, which is also the path the dependency
		// resolver is built around.
		if (!File.Exists(full)) throw new FileNotFoundException("Служебная сборка проекта отсутствует.", full);
		var loaded = new ProjectContext(full);
		try {
			loaded.LoadFromAssemblyPath(full);
			// The binding table is read from a fixed file name next to the component; without that
			// file, bindings keep their current contents and calls fall back to overload
			// selection.
			var bindingsPath = Path.Combine(Path.GetDirectoryName(full)!, "fort-dotnet-signatures.json");
			// A file holding JSON null deserializes to null and is rejected by the exception
			// below.
			if (File.Exists(bindingsPath))
				bindings = JsonSerializer.Deserialize<Dictionary<int, DotNetMetadata.Binding>>(File.ReadAllText(bindingsPath))
					?? throw new InvalidOperationException("Повреждён файл привязки вызовов .NET.");
			// The context field is set only after the load and the binding read succeed, so a
			// failed open leaves the dispatcher unopened and able to retry once the collectible
			// context has been unloaded.
			context = loaded;
		} catch {
			loaded.Unload();
			throw;
		}
		return new { kind = "void" };
	}

	/// <summary>Создаёт объект выбранного публичного конструктора.</summary>
	private object? Create(JsonElement command, bool fort) {
		// Constructors are looked up only on the type named in the command, never through a
		// handle.
		var type = ReadType(command);
		var supplied = ReadArguments(command);
		// A stored binding is tried first; only when the command has no binding id, or the id is
		// unknown, does the cached public constructor list go through cost ranking.
		var match = ReadBinding(command, type, "new", ".ctor", supplied)
			?? Select(ResolvedMembers(type, "", "new", BindingFlags.Default, type.GetConstructors), supplied);
		// owns is true only here, so a disposable object made by a constructor is the only kind
		// RequireOwned accepts.
		return Encode(((ConstructorInfo)match.Member).Invoke(match.Arguments), owns: true, keepArray: fort);
	}

	/// <summary>Проверяет именованное значение перечисления и возвращает его дескриптор.</summary>
	private object? EnumMember(JsonElement command) {
		var type = ReadType(command);
		var member = ReadName(command, "member");
		// Type and name are checked before Enum.Parse, so an unknown name fails with a message
		// naming the enum.
		if (!type.IsEnum) throw new ArgumentException($"Тип «{type.FullName}» не является перечислением.");
		if (!Enum.IsDefined(type, member)) throw new ArgumentException($"В перечислении «{type.FullName}» отсутствует значение «{member}».");
		// Enum values are not in Encode's scalar list, so the member comes back as a handle that
		// is not owned.
		return Encode(Enum.Parse(type, member), owns: false, keepArray: false);
	}

	/// <summary>Вызывает публичный метод закрытого типа по выбранной сигнатуре.</summary>
	private object? Call(JsonElement command, bool fort) {
		// Without a handle the call is static on the command's type; with one it targets that
		// object.
		var (type, instance) = ReadTarget(command);
		var name = ReadName(command, "member");
		// Static lookups add FlattenHierarchy so public static methods declared on base classes
		// are found; instance lookups instead reach interfaces through MemberTypes.
		var flags = BindingFlags.Public | (instance is null ? BindingFlags.Static | BindingFlags.FlattenHierarchy : BindingFlags.Instance);
		var supplied = ReadArguments(command);
		// The lambda runs only on the first lookup for this type, name and flags; later calls with
		// any arguments reuse the cached candidates and repeat only the ranking.
		var match = ReadBinding(command, type, "call", name, supplied)
			?? Select(ResolvedMembers(type, name, "call", flags, () => WithoutHiddenMembers(type, MemberTypes(type, instance is not null)
				.SelectMany(item => item.GetMethods(flags))
				.Where(method => method.Name == name)).ToArray<MethodBase>()), supplied);
		var method = (MethodInfo)match.Member;
		// The return type is checked after selection but before invoking, so an unsupported result
		// type fails without running the method.
		RequireSupportedResult(method.ReturnType, method);
		var result = method.Invoke(instance, match.Arguments);
		// A void method reports the void marker; a method that returns null reports the null
		// marker instead.
		return method.ReturnType == typeof(void) ? new { kind = "void" } : Encode(result, keepArray: fort);
	}

	/// <summary>Повторяет сведения, доказанные компилятором Garlavik, без повторного выбора перегрузки.</summary>
	private Match? ReadBinding(JsonElement command, Type receiver, string operation, string name, object?[] arguments) {
		// A command without a binding id, or with an id absent from the table, returns null so the
		// caller falls back to ranking by cost.
		if (!command.TryGetProperty("binding", out var bindingElement)) return null;
		var id = bindingElement.GetInt32();
		if (!bindings.TryGetValue(id, out var binding)) return null;
		// Bound calls are only static calls or constructors, so a command that also names a
		// handle, or whose operation or name differs from the stored binding, is refused rather
		// than rebound.
		if (binding.Operation != operation || binding.Name != name || command.TryGetProperty("handle", out _))
			throw new InvalidOperationException("Вызов расходится с сохранённой привязкой метода .NET.");
		if (!boundMethods.TryGetValue(id, out var method)) {
			// The method is resolved from its metadata token in the stored assembly and cached per
			// id before the checks below, so those checks run on every use, the first included.
			method = context!.LoadFromAssemblyName(new AssemblyName(binding.Assembly)).ManifestModule.ResolveMethod(binding.Token);
			boundMethods.Add(id, method);
		}
		// The token is trusted only after re-checking visibility, name and kind on every use. A
		// constructor must belong to the requested type exactly; a static method may come from a
		// base of the receiver.
		if (method?.IsPublic != true || method.Name != name || (operation == "new"
			? method is not ConstructorInfo || method.DeclaringType != receiver
			: method is not MethodInfo || !method.IsStatic || !method.DeclaringType!.IsAssignableFrom(receiver)))
			throw new InvalidOperationException("Сохранённая сигнатура метода .NET не найдена.");
		// Prepare still converts the supplied arguments against the bound parameters; if count or
		// types do not fit, the call fails instead of falling back to another overload.
		return Prepare(method, arguments) ?? throw new InvalidOperationException($"Аргументы расходятся с выбранной при сборке сигнатурой «{method}».");
	}

	/// <summary>Читает или записывает свойство либо поле .NET.</summary>
	private object? Property(JsonElement command, bool read, bool fort) {
		// Fields and properties share the target and flag rules of Call, so a static access needs
		// a type and no handle.
		var (type, instance) = ReadTarget(command);
		var flags = BindingFlags.Public | (instance is null ? BindingFlags.Static | BindingFlags.FlattenHierarchy : BindingFlags.Instance);
		var member = ReadName(command, "member");
		var supplied = ReadArguments(command);
		// Properties come first: a field is looked up only when no public accessor of that name
		// exists for the requested direction, read or write.
		var accessors = Accessors(type, member, flags, read, false);
		if (accessors.Length != 0) return InvokeAccessor(instance, accessors, supplied, read, fort);
		// With static flags, FlattenHierarchy also lets public static fields of base classes be
		// found.
		var field = type.GetField(member, flags) ?? throw new MissingMemberException(type.FullName, member);
		RequireSupportedResult(field.FieldType, field);
		// Reading a field takes no arguments; a read with any argument falls into the error below.
		if (read && supplied.Length == 0)
			return Encode(field.GetValue(instance), keepArray: fort);
		// A write needs exactly one value, a field that is neither readonly nor const, and a value
		// ConvertArgument accepts; the conversion cost is ignored because there is no overload to
		// rank.
		if (read || supplied.Length != 1 || field.IsInitOnly || field.IsLiteral || !ConvertArgument(supplied[0], field.FieldType, out var value, out _))
			throw new ArgumentException($"Поле «{member}» недоступно для записи переданного значения.");
		field.SetValue(instance, value);
		return new { kind = "void" };
	}

	/// <summary>Читает или записывает индексатор объекта .NET либо элемент одномерного массива.</summary>
	private object? Index(JsonElement command, bool read, bool fort) {
		// Indexing requires a handle; a type-only command yields a null instance and is rejected
		// below.
		var (type, instance) = ReadTarget(command);
		var supplied = ReadArguments(command);
		// A read supplies just the index; a write supplies the index followed by the new value.
		var valueCount = read ? 1 : 2;
		if (supplied.Length != valueCount || instance is null) throw new ArgumentException("Индексатор .NET требует экземпляр и один индекс.");
		// Arrays are indexed directly through Array.GetValue and SetValue rather than through
		// accessor lookup.
		if (instance is Array array) {
			if (array.Rank != 1) throw new NotSupportedException("Поддерживаются одномерные массивы .NET.");
			// Only int or long indices are accepted; a decimal from a fractional JSON number, or a
			// handle object, is rejected.
			long value = supplied[0] switch {
				int i32 => i32,
				long i64 => i64,
				_ => throw new ArgumentException("Индекс массива .NET должен быть целым.")
			};
			// Bounds come from the array itself, so non-zero lower bounds are honoured; for a
			// five-element zero-based array, index 5 is rejected here before GetValue.
			if (value < array.GetLowerBound(0) || value > array.GetUpperBound(0)) throw new IndexOutOfRangeException("Индекс массива .NET находится вне диапазона.");
			if (read) return Encode(array.GetValue(value), keepArray: fort);
			// The new value is converted to the element type with the same rules as method
			// arguments, so an int 3 stored into a long[] becomes 3L.
			if (!ConvertArgument(supplied[1], array.GetType().GetElementType()!, out var stored, out _))
				throw new ArgumentException("Несовместимый тип элемента массива .NET.");
			array.SetValue(stored, value);
			return new { kind = "void" };
		}
		// Other instances use their default-member properties, normally indexers, matched through
		// Select by the index and value types.
		var accessors = Accessors(type, "", BindingFlags.Public | BindingFlags.Instance, read, true);
		return InvokeAccessor(instance, accessors, supplied, read, fort);
	}

	/// <summary>Возвращает аксессоры обычных или индексированных свойств выбранной статичности.</summary>
	private MethodBase[] Accessors(Type type, string name, BindingFlags flags, bool read, bool indexed) {
		// The operation string keeps getter and setter lists apart in the candidate cache and
		// separates indexers, which use an empty name, from named properties.
		var operation = indexed ? read ? "get-index" : "set-index" : read ? "get" : "set";
		return ResolvedMembers(type, name, operation, flags, () => {
				// Instance lookups include interfaces, so a property implemented explicitly can
				// still be reached through its interface declaration.
				var types = MemberTypes(type, flags.HasFlag(BindingFlags.Instance));
				var properties = indexed
					? types.SelectMany(item => item.GetDefaultMembers()).OfType<PropertyInfo>()
					: types.SelectMany(item => item.GetProperties(flags)).Where(property => property.Name == name);
				// A property without a public accessor for the requested direction yields null and
				// is dropped by OfType.
				var accessors = properties.Select(property => read ? property.GetGetMethod() : property.GetSetMethod())
					.OfType<MethodInfo>().Where(accessor => accessor.IsStatic == flags.HasFlag(BindingFlags.Static));
				// The static filter matters for indexers, whose GetDefaultMembers lookup ignores
				// the flags.
				return WithoutHiddenMembers(type, accessors).ToArray<MethodBase>();
			});
	}

	/// <summary>Возвращает кэшированные публичные кандидаты; поиск рефлексией выполняется один раз для каждого ключа.</summary>
	private MethodBase[] ResolvedMembers(Type type, string name, string operation, BindingFlags flags, Func<MethodBase[]> find) {
		var key = (type, name, operation, flags);
		// The result is cached even when empty, so a missing member is also searched for only once
		// per key until Dispose.
		if (!candidates.TryGetValue(key, out var members)) candidates.Add(key, members = find());
		return members;
	}

	/// <summary>Вызывает методы доступа выбранного свойства и трактует отсутствие возвращаемого значения как пустой результат.</summary>
	private object? InvokeAccessor(object? instance, MethodBase[] accessors, object?[] arguments, bool read, bool fort) {
		// Accessors are ranked like methods; for a setter the value is its last parameter, so a
		// plain property write passes one argument.
		var match = Select(accessors, arguments);
		var method = (MethodInfo)match.Member;
		RequireSupportedResult(method.ReturnType, method);
		var result = method.Invoke(instance, match.Arguments);
		// A setter's own return value is not reported; writes always answer with the void marker.
		return read ? Encode(result, keepArray: fort) : new { kind = "void" };
	}

	/// <summary>Определяет тип и необязательный объект вызова; объект содержит внутренний тип, а тип переопределяет его только как более узкое представление.</summary>
	private (Type type, object? instance) ReadTarget(JsonElement command) {
		// Without a handle the command addresses a static member of the named type.
		if (!command.TryGetProperty("handle", out var handle)) return (ReadType(command), null);
		var instance = GetObject(handle.GetInt32());
		// With only a handle, members are looked up on the object's runtime type.
		if (!command.TryGetProperty("type", out _)) return (instance.GetType(), instance);
		var type = ReadType(command);
		// A named type must be implemented by the object; a handle to a List<int> may be viewed as
		// IList<int>, so lookup then uses that interface and the interfaces it inherits.
		if (!type.IsInstanceOfType(instance)) throw new InvalidCastException($"Объект не реализует тип «{type.FullName}».");
		return (type, instance);
	}

	/// <summary>Загружает публичную сборку проекта и закрытый тип из всех достижимых зависимостей.</summary>
	private Type ReadType(JsonElement command) {
		// Assembly names resolve through the project context, whose Load override finds the
		// component and its dependencies.
		var assembly = (context ?? throw new InvalidOperationException("Сначала откройте зависимости проекта."))
			.LoadFromAssemblyName(new AssemblyName(ReadName(command, "assembly")));
		var name = ReadName(command, "type");
		// throwOnError makes an unknown type name fail here instead of returning null.
		var type = assembly.GetType(name, throwOnError: true)!;
		// IsVisible is false for non-public types and for public types nested in non-public ones;
		// open generic definitions are rejected because they cannot be constructed or invoked.
		if (!type.IsVisible || type.ContainsGenericParameters) throw new NotSupportedException($"Тип «{name}» должен быть публичным и закрытым.");
		return type;
	}

	/// <summary>Читает аргументы, приведённые компилятором Форта к JSON-значениям.</summary>
	private object?[] ReadArguments(JsonElement command) => command.TryGetProperty("args", out var arguments)
		? arguments.EnumerateArray().Select(Decode).ToArray() : [];

	/// <summary>Декодирует одно значение конверта Форта.</summary>
	private object? Decode(JsonElement value) => value.ValueKind switch {
		JsonValueKind.Null => null,
		JsonValueKind.True => true,
		JsonValueKind.False => false,
		JsonValueKind.String => value.GetString(),
		JsonValueKind.Number => ReadNumber(value),
		JsonValueKind.Array => value.EnumerateArray().Select(Decode).ToArray(),
		JsonValueKind.Object when value.TryGetProperty("handle", out var handle) => GetObject(handle.GetInt32()),
		JsonValueKind.Object => ReadExplicitValue(value),
		_ => throw new NotSupportedException($"Тип аргумента {value.ValueKind} недоступен.")
	};

	/// <summary>Сначала сохраняет точный целый тип сценариев; дробные числа образуют decimal.</summary>
	private static object ReadNumber(JsonElement value) => value.TryGetInt32(out var integer)
		? integer : value.TryGetInt64(out var wide) ? wide : (object)value.GetDecimal();

	/// <summary>Восстанавливает явно типизированное значение аргумента без угадывания ширины числа.</summary>
	private static object? ReadExplicitValue(JsonElement argument) {
		// Explicit values are objects with "type" and "value"; the type fixes the .NET type, so a
		// small number passed as "int64" matches a long parameter at cost 0 instead of 2, and the
		// array forms build typed arrays that match exactly rather than being repacked.
		var value = argument.GetProperty("value");
		var type = ReadName(argument, "type");
		// The Get calls throw when the JSON value does not fit the named type, such as 300 given
		// as "byte".
		return type switch {
			"int64" => value.GetInt64(),
			"int32" => value.GetInt32(),
			"uint64" => value.GetUInt64(),
			"sbyte" => value.GetSByte(),
			"byte" => value.GetByte(),
			"int16" => value.GetInt16(),
			"uint16" => value.GetUInt16(),
			"uint32" => value.GetUInt32(),
			"char" => ReadCharacter(value),
			"decimal" => value.GetDecimal(),
			"double" => ReadFiniteDouble(value),
			"single" => ReadFiniteSingle(value),
			"string[]" => value.EnumerateArray().Select(item => item.GetString()).ToArray(),
			"bool[]" => value.EnumerateArray().Select(item => item.GetBoolean()).ToArray(),
			"int32[]" => value.EnumerateArray().Select(item => item.GetInt32()).ToArray(),
			"int64[]" => value.EnumerateArray().Select(item => item.GetInt64()).ToArray(),
			"decimal[]" => value.EnumerateArray().Select(item => item.GetDecimal()).ToArray(),
			_ => throw new NotSupportedException($"Явный тип аргумента «{type}» недоступен.")
		};
	}

	/// <summary>Символ сохраняется одной UTF-16 единицей вне суррогатной пары.</summary>
	private static char ReadCharacter(JsonElement element) {
		// An empty string, two characters, a character outside the Basic Multilingual Plane (a
		// surrogate pair of length 2) and a lone surrogate are all rejected.
		var text = element.GetString();
		if (text is null || text.Length != 1 || char.IsSurrogate(text[0])) throw new ArgumentException("Для char нужен один символ из основной плоскости Unicode.");
		return text[0];
	}

	/// <summary>Шлюз декодирования конверта Форта отсекает бесконечность и NaN до диспетчеризации.</summary>
	private static double ReadFiniteDouble(JsonElement element) {
		var value = element.GetDouble();
		return double.IsFinite(value) ? value : throw new OverflowException("Число вне диапазона double.");
	}

	/// <summary>Читает float конверта Форта, не пропуская бесконечность и NaN до диспетчеризации.</summary>
	private static float ReadFiniteSingle(JsonElement element) {
		var value = element.GetSingle();
		return float.IsFinite(value) ? value : throw new OverflowException("Число вне диапазона float.");
	}

	/// <summary>Возвращает объект по дескриптору или сообщает об освобождённом дескрипторе.</summary>
	private object GetObject(int handle) => objects.TryGetValue(handle, out var value)
		? value : throw new ObjectDisposedException($"Дескриптор .NET {handle}");

	/// <summary>Кодирует значение .NET: целые и скалярные — в виде значений, массивы — элементами, остальное — дескриптором.</summary>
	private object? Encode(object? value, bool owns = false, bool keepArray = false) {
		// Null is encoded as the null marker, never as a handle, so no handle refers to null.
		if (value is null) return new { kind = "null" };
		// Scalars travel by value with their .NET type name, which FormatFortValue uses to choose
		// the letter; enums, other structs and objects go to the handle table.
		if (value is bool or string or char or sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal)
			return new { kind = "value", type = value.GetType().FullName, value };
		// Arrays are flattened only when keepArray is false, as for the JSON reply; each item is
		// encoded recursively without ownership, so objects inside still get handles, while the
		// text reply passes keepArray and receives the array as one handle.
		if (!keepArray && value is Array { Rank: 1 } array)
			return new { kind = "array", items = array.Cast<object?>().Select(item => Encode(item)).ToArray() };
		// The identity map makes an object that is still held return its existing handle, so
		// repeated reads of one property do not grow the table.
		if (!references.TryGetValue(value, out var handle)) {
			// checked makes exhaustion throw OverflowException instead of wrapping; numbers only
			// increase, so a released handle's number is never issued again.
			handle = checked(nextHandle++);
			objects.Add(handle, value);
			references.Add(value, handle);
		}
		// Ownership is only ever added here, and only for constructor results that implement
		// IDisposable.
		if (owns && value is IDisposable) owned.Add(handle);
		return new { kind = "object", type = value.GetType().FullName, handle };
	}

	/// <summary>Снимает ссылку Форта и при необходимости вызывает Dispose объекта.</summary>
	private object? Release(int handle, bool dispose) {
		// An unknown or already released handle throws before any table changes.
		var value = GetObject(handle);
		// The IDisposable check comes before removal, so a refused dispose leaves the handle
		// usable.
		if (dispose && value is not IDisposable) throw new InvalidOperationException("Тип объекта не реализует IDisposable.");
		// All three tables drop the handle before Dispose runs, so it is gone even if Dispose
		// throws; a later Encode of the same object would assign a fresh number.
		objects.Remove(handle);
		references.Remove(value);
		owned.Remove(handle);
		if (dispose) ((IDisposable)value).Dispose();
		return new { kind = "void" };
	}

	/// <summary>Проверяет, что передаваемое Форту значение является владеющим объектом .NET.</summary>
	private object? RequireOwned(int handle) {
		// GetObject is called only for its check: a released handle fails with
		// ObjectDisposedException before the ownership test.
		GetObject(handle);
		if (!owned.Contains(handle)) throw new InvalidOperationException("Для «исп» требуется объект .NET, созданный вызовом конструктора и реализующий IDisposable.");
		return new { kind = "void" };
	}

	/// <summary>Возвращает тип вызова вместе с его интерфейсами, если ищутся члены экземпляра не массива или сам тип является интерфейсом.</summary>
	private static IEnumerable<Type> MemberTypes(Type type, bool interfaces) =>
		(!interfaces || type.IsArray) && !type.IsInterface ? [type] : type.GetInterfaces().Prepend(type);

	/// <summary>Заменяет метод интерфейса его реализацией в типе получателя, чтобы одна перегрузка не попадала в кандидаты дважды.</summary>
	private static MethodInfo Implementation(Type receiver, MethodInfo method) {
		// Only class or struct receivers have an interface map; for an interface receiver the
		// method is kept as is.
		if (!receiver.IsInterface && method.DeclaringType is { IsInterface: true } contract) {
			var map = receiver.GetInterfaceMap(contract);
			// With a List<int> receiver, ICollection<int>.Add maps to List<int>.Add, so both fall
			// under one key in WithoutHiddenMembers.
			var index = Array.IndexOf(map.InterfaceMethods, method);
			// A method absent from the map is returned unchanged and forms its own group.
			if (index >= 0) return map.TargetMethods[index];
		}
		return method;
	}

	/// <summary>Убирает повторы закрытых интерфейсов и методы базового класса, скрытые именованной перегрузкой производного класса, но оставляет несовместимые перегрузки.</summary>
	private static IEnumerable<MethodInfo> WithoutHiddenMembers(Type receiver, IEnumerable<MethodInfo> members) {
		// Grouping by implementation collapses an interface declaration and the class method
		// behind it; OrderBy places class declarations first because false sorts before true, so
		// the class method is kept.
		var candidates = members.Distinct().GroupBy(method => Implementation(receiver, method))
			.Select(group => group.OrderBy(method => method.DeclaringType!.IsInterface).First()).ToArray();
		// A candidate is dropped when a candidate from a more derived type has the same generic
		// arity and parameter types: Base.M(int) is hidden by Derived.M(int), while Base.M(string)
		// stays. Return types are not compared.
		return candidates.Where(member => !candidates.Any(other => member.DeclaringType != other.DeclaringType
			&& member.DeclaringType!.IsAssignableFrom(other.DeclaringType)
			&& member.GetGenericArguments().Length == other.GetGenericArguments().Length
			&& member.GetParameters().Select(parameter => parameter.ParameterType).SequenceEqual(
				other.GetParameters().Select(parameter => parameter.ParameterType))));
	}

	/// <summary>Выбирает единственную сигнатуру вызова .NET с наименьшей стоимостью преобразования аргументов.</summary>
	private static Match Select(MethodBase[] members, object?[] supplied) {
		// Members whose arguments fail to convert vanish through OfType; among the rest a lower
		// total cost wins, and on equal cost class members sort before interface members.
		var ranked = members.Select(member => Prepare(member, supplied)).OfType<Match>().OrderBy(match => match.Cost)
			.ThenBy(match => match.Member.DeclaringType!.IsInterface).ToArray();
		// The best match is taken only when it is alone, strictly cheaper than the runner-up, or a
		// class member tying with an interface member. With an int argument, M(int) costs 0 and
		// wins; M(object) at 1 beats M(long) at 2 and M(double) at 3; two reference overloads
		// given null both cost 0 and are ambiguous.
		if (ranked.Length > 0 && (ranked.Length == 1 || ranked[0].Cost < ranked[1].Cost ||
			(!ranked[0].Member.DeclaringType!.IsInterface && ranked[1].Member.DeclaringType!.IsInterface)))
			return ranked[0];
		// The message lists every candidate, not only those that converted, so the caller can see
		// why none fit.
		var candidates = string.Join(" | ", members.Select(member => member.ToString()).Distinct());
		throw new InvalidOperationException((ranked.Length == 0 ? "Совместимая публичная сигнатура не найдена" : "Неоднозначная перегрузка") + $". Кандидаты: {candidates}");
	}

	/// <summary>Нормализует аргументы по выбранной перегрузке и считает стоимость преобразований; неподходящая перегрузка даёт null.</summary>
	private static Match? Prepare(MethodBase member, object?[] supplied) {
		var parameters = member.GetParameters();
		// Arity must match exactly: optional parameters and params arrays are not filled in, and
		// open generic methods are skipped.
		if (member.ContainsGenericParameters || parameters.Length != supplied.Length) return null;
		var arguments = new object?[supplied.Length];
		var cost = 0;
		for (var index = 0; index < supplied.Length; index++) {
			var target = parameters[index].ParameterType;
			// By-reference, ref-like, pointer and delegate parameters have no form in the argument
			// format, so overloads with them are never selectable.
			if (target.IsByRef || target.IsByRefLike || target.IsPointer || typeof(Delegate).IsAssignableFrom(target)) return null;
			if (!ConvertArgument(supplied[index], target, out arguments[index], out var part)) return null;
			// The cost adds up over all arguments; for example (int, int) passed to F(long,
			// object) costs 2 + 1 = 3.
			cost += part;
		}
		return new Match(member, arguments, cost);
	}

	/// <summary>Принимает точное значение, расширение целого и переупаковку готового массива без скрытого разбора строк.</summary>
	private static bool ConvertArgument(object? value, Type type, out object? result, out int cost) {
		// result defaults to the value itself, so each accepting path below that needs no
		// conversion leaves it unchanged.
		result = value;
		cost = 0;
		var nullable = Nullable.GetUnderlyingType(type);
		// Null fits reference types and Nullable<T> at cost 0, never a plain value type.
		if (value is null) return !type.IsValueType || nullable is not null;
		var actual = value.GetType();
		if (type == actual) return true;
		cost = 1;
		// Assignable values, such as a string passed to object or an int to int?, cost 1 and are
		// passed unchanged.
		if (type.IsInstanceOfType(value) || nullable == actual) return true;
		// Later rules compare against the underlying type, so widening also works for nullable
		// targets, such as int to long?.
		type = nullable ?? type;
		// Plain JSON arrays decode as object arrays and are copied into a new array of the target
		// element type, each element converted by the same rules; the copy costs 2 whatever the
		// elements cost, and one unconvertible element rejects the overload.
		if (value is object[] reference && type.IsArray && type.GetArrayRank() == 1) {
			var element = type.GetElementType()!;
			var array = Array.CreateInstance(element, reference.Length);
			for (var index = 0; index < reference.Length; index++) {
				if (!ConvertArgument(reference[index], element, out var item, out _)) return false;
				array.SetValue(item, index);
			}
			result = array;
			cost = 2;
			return true;
		}
		// The only numeric widenings are int to long, double or decimal, and long to decimal; a
		// decimal from a fractional JSON number never reaches a double or float parameter here and
		// needs an explicit typed value.
		if (value is int && (type == typeof(long) || type == typeof(double) || type == typeof(decimal)) ||
			value is long && type == typeof(decimal)) {
			result = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
			// int to long costs 2 and the conversions to double or decimal cost 3, so an int
			// prefers a long overload to a double or decimal one.
			cost = type == typeof(long) ? 2 : 3;
			return true;
		}
		// No string parsing is attempted, so "5" never matches a numeric parameter.
		return false;
	}

	/// <summary>Запрещает сигнатуры, результат которых нельзя передать Форту: ссылки, указатели, делегаты и задачи.</summary>
	private static void RequireSupportedResult(Type result, MemberInfo member) {
		// Void passes every test here, so setters and void methods are allowed; Task<T> is caught
		// by the assignability test, while ValueTask<T> needs its own generic check because it is
		// a separate struct.
		if (result.IsByRef || result.IsByRefLike || result.IsPointer || typeof(Delegate).IsAssignableFrom(result) ||
			typeof(System.Threading.Tasks.Task).IsAssignableFrom(result) || result == typeof(System.Threading.Tasks.ValueTask) ||
			result.IsGenericType && result.GetGenericTypeDefinition() == typeof(System.Threading.Tasks.ValueTask<>))
			throw new NotSupportedException($"Сигнатура «{member.DeclaringType}.{member}» за пределами моста .NET. " +
				$"Тип результата «{result}» не поддерживается.");
	}

	/// <summary>Читает обязательное строковое поле.</summary>
	private static string ReadName(JsonElement json, string property) =>
		json.GetProperty(property).GetString() ?? throw new ArgumentException($"Отсутствует поле «{property}».");

	/// <summary>Освобождает владеемые объекты и выгружает контекст проекта.</summary>
	public void Dispose() {
		// The owned set is copied because Release removes from it; each failure is swallowed so
		// one faulty Dispose does not stop the others or the unload.
		foreach (var handle in owned.ToArray()) { try { Release(handle, true); } catch { } }
		// Objects held without ownership are not disposed, only dropped from the tables.
		objects.Clear();
		references.Clear();
		candidates.Clear();
		bindings.Clear();
		boundMethods.Clear();
		// Caches and tables are cleared first, so the dispatcher holds no objects or reflection
		// data from the context when it is unloaded.
		context?.Unload();
		// Resetting the context lets a later open succeed on the same instance.
		context = null;
	}

	/// <summary>Выбранная сигнатура и нормализованные аргументы.</summary>
	private sealed record Match(MethodBase Member, object?[] Arguments, int Cost);

	/// <summary>Контекст вызываемого проекта с детерминированной загрузкой зависимостей.</summary>
	private sealed class ProjectContext(string component) : AssemblyLoadContext(isCollectible: true) {
		/// <summary>Разрешает управляемые зависимости вокруг фиксированной сборки.</summary>
		private readonly AssemblyDependencyResolver resolver = new(component);

		/// <summary>Загружает управляемую зависимость проекта.</summary>
		protected override Assembly? Load(AssemblyName assemblyName) {
			// Dependencies are resolved from the component's own dependency manifest; a null
			// result lets the runtime fall back to the default context, as for framework
			// assemblies.
			var path = resolver.ResolveAssemblyToPath(assemblyName);
			return path is null ? null : LoadFromAssemblyPath(path);
		}

		/// <summary>Загружает собственные библиотеки, опубликованные вместе с проектом.</summary>
		protected override nint LoadUnmanagedDll(string unmanagedDllName) {
			// Native libraries follow the same rule: a zero handle defers to the runtime's default
			// probing.
			var path = resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
			return path is null ? nint.Zero : LoadUnmanagedDllFromPath(path);
		}
	}
}
