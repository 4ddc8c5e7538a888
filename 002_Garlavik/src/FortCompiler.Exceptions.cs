/*
 * Lowers one source into tokens and then into the compiler's textual assembly, with exception
 * handling built on plain labels and jumps. Scan walks the regex matches in order, tracking line
 * and column, rewriting aliases and turning a lone ";" into "}". Try blocks, raises and path
 * guards all carry an exception in four registers (edx code, r10 message, r11 origin, r8d cleanup
 * failures), which are saved into four local slots. TransferException jumps to the innermost
 * handler on the exceptionTargets stack, or else leaves the routine. The rest registers hosted and
 * generic collection routines and emits TLS, file-call and file-size runtime code.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;

namespace Garlavik;

public static partial class FortCompiler
{
	sealed partial class Lowering
	{
		/// <summary>
		/// Only skip matches move line and lineStart, and column is counted from lineStart; a match
		/// at index 10 with lineStart 7 gets column 4.
		/// </summary>
		static IEnumerable<Token> Scan(Source source)
		{
			var line = 1;
			var lineStart = 0;
			foreach (Match match in Lexeme().Matches(source.Text))
			{
				var column = match.Index - lineStart + 1;
				// Fails at once, and a lone quote gets the unterminated-string message instead of
				// the invalid-character one.
				if (match.Groups["invalid"].Success)
					Fail(new Token(match.Value, source.Name, line, column, Form.Symbol), match.Value == "\""
						? "Строка должна заканчиваться кавычкой на той же строке"
						: "Недопустимый знак «" + match.Value + "»");
				if (match.Groups["skip"].Success)
				{
					// A CR directly followed by LF is skipped so that the LF counts the pair once;
					// a lone CR or LF each start a new line, and lineStart moves to the character
					// after the break.
					for (var offset = 0; offset < match.Length; offset++)
					{
						var character = source.Text[match.Index + offset];
						if (character == '\r' && match.Index + offset + 1 < source.Text.Length
							&& source.Text[match.Index + offset + 1] == '\n') continue;
						if (character is '\n' or '\r')
						{
							line++;
							lineStart = match.Index + offset + 1;
						}
					}
					continue;
				}
				// The groups are tested in this order and the first success wins; anything else is
				// a Symbol.
				var form = match.Groups["id"].Success ? Form.Identifier
					: match.Groups["decimal"].Success ? Form.Decimal
					: match.Groups["number"].Success ? Form.Number
					: match.Groups["string"].Success ? Form.String
					: match.Groups["char"].Success ? Form.Char
					: Form.Symbol;
				// Braces are rejected because blocks follow line layout and close with a ";" on
				// its own line.
				if (form == Form.Symbol && match.Value is "{" or "}")
					Fail(new Token(match.Value, source.Name, line, column, form),
						"Блок начинается со следующей строки и закрывается знаком «;» на отдельной строке");
				// Aliases become their full keywords so later stages see one spelling; the token
				// keeps the form of the original match.
				var text = match.Value switch
				{
					"<>" => "!=",
					"пер" => "переменная",
					"метод" => "функция",
					"исп" => "использовать",
					"мКон" => "в_модуле",
					_ => match.Value
				};
				// A ";" becomes "}" only when IsBlockTerminator finds it alone on its line.
				if (text == ";" && IsBlockTerminator(source.Text, lineStart, match.Index)) text = "}";
				yield return new Token(text, source.Name, line, column, form);
				// "мКон" yields two tokens: "в_модуле" and a synthetic identifier "кон" placed
				// just after the alias's columns.
				if (match.Value == "мКон")
					yield return new Token("кон", source.Name, line, column + match.Length, Form.Identifier);
			}
			// The End token has empty text and sits one column past the last character of the
			// final line.
			yield return new Token("", source.Name, line, source.Text.Length - lineStart + 1, Form.End);
		}
		/// <summary>
		/// The text before the ";" on its line must be blank, and the rest of the line up to the
		/// first CR or LF must be blank or start with "//"; "  ;  // x" passes, "x;" and "; y" do
		/// not.
		/// </summary>
		static bool IsBlockTerminator(string source, int lineStart, int index)
		{
			if (!source.AsSpan(lineStart, index - lineStart).Trim().IsEmpty) return false;
			var rest = source.AsSpan(index + 1);
			var end = rest.IndexOfAny('\r', '\n');
			if (end >= 0) rest = rest[..end];
			rest = rest.TrimStart();
			return rest.IsEmpty || rest.StartsWith("//", StringComparison.Ordinal);
		}
		/// <summary>
		/// The error span is at least one column wide, so the empty End token still marks one
		/// character.
		/// </summary>
		[DoesNotReturn]
		static void Fail(Token token, string message) => throw new CompilationException(message, token.Source, token.Line, token.Column)
		{ EndLine = token.Line, EndColumn = token.Column + Math.Max(1, token.Text.Length) };
		/// <summary>
		/// "попытка" is a try header only when nothing follows it on its line, that is, the next
		/// token is End or on a later line; "строго" counts only with an identifier after it on the
		/// same line.
		/// </summary>
		static bool IsTryHeader(Token token, Token next) =>
			token.Form == Form.Identifier && token.Text == "попытка" && (next.Form == Form.End || next.Line > token.Line);
		static bool IsStrictPathHeader(Token token, Token next) =>
			token.Form == Form.Identifier && token.Text == "строго" && next.Form == Form.Identifier && token.Line == next.Line;
		/// <summary>
		/// Checks each adjacent pair: a try or strict header, a "+=" or "-=" after "]" or two
		/// tokens after ".", or a call "вызватьИсключение(". Any match means the unit uses
		/// exceptions.
		/// </summary>
		static bool UsesExceptions(Token[] unit)
		{
			for (var index = 0; index + 1 < unit.Length; index++)
				if (IsTryHeader(unit[index], unit[index + 1]) || IsStrictPathHeader(unit[index], unit[index + 1])
					|| unit[index].Text is "+=" or "-=" && index > 0
						&& (unit[index - 1].Text == "]" || index > 1 && unit[index - 2].Text == ".")
					|| unit[index].Form == Form.Identifier && unit[index].Text == "вызватьИсключение" && unit[index + 1].Text == "(")
					return true;
			return false;
		}
		/// <summary>
		/// A handler header is "исключение" followed by an identifier on the same line.
		/// </summary>
		bool IsExceptionBranch => Current.Text == "исключение" && tokens[cursor + 1].Form == Form.Identifier
			&& tokens[cursor + 1].Line == Current.Line;
		/// <summary>
		/// Four new slots, typed to hold the code, message, origin and cleanup-failure count.
		/// </summary>
		ExceptionSlots AllocateExceptionSlots() => new(Allocate(Kind.Int32, false), Allocate(Kind.String, false),
			Allocate(Kind.String, false), Allocate(Kind.Int32, false));
		/// <summary>
		/// The slots are released by resetting nextSlot to mark at the end. The handler label is
		/// pushed with the current resource count, so a throw inside the body closes only the
		/// resources opened after this point.
		/// </summary>
		Flow TryStatement(Token owner)
		{
			RequireExceptionTarget(owner);
			var mark = nextSlot;
			var error = AllocateExceptionSlots();
			var handlerLabel = Label();
			var endLabel = Label();
			var before = InitializationState();
			BeginBlock();
			exceptionTargets.Push(new ExceptionTarget(handlerLabel, resources.Count, error));
			var tryFlow = BranchBody(owner, true, null);
			exceptionTargets.Pop();
			var after = InitializationState();
			// A try without a handler is a compile error at the token after the body.
			if (!IsExceptionBranch) Fail(Current, "У блока «попытка» должен быть обработчик «исключение имя»");
			cursor++;
			var binding = Current;
			// The word "внешняя" is consumed by Take and still serves as the bound name, since
			// binding was read before it; any other word must be an identifier.
			if (!Take("внешняя")) binding = Identifier();
			BeginBlock();
			// The jump over the handler is emitted only when the body can fall through; otherwise
			// the handler label follows directly.
			if (FallsThrough(tryFlow)) Emit("прыжок " + endLabel);
			Emit(handlerLabel + ":");
			// A throw can leave the body at any point, so the handler starts from the
			// initialization state before the try.
			RestoreInitialization(before);
			// activeExceptions lets an argumentless raise inside the handler rethrow these slots,
			// and caughtExceptions registers them under the code slot for the handler's duration.
			activeExceptions.Push(error);
			caughtExceptions.Add(error.Code.Slot, error);
			// The handler scope binds the name to the code slot.
			var handlerFlow = BranchBody(owner, false, () => scopes.Peek().Add(binding.Text, error.Code));
			caughtExceptions.Remove(error.Code.Slot);
			activeExceptions.Pop();
			EndBlock(owner);
			// If both paths can fall through, anything uninitialized after the body stays
			// uninitialized; if only the body can, its state is restored; if the body cannot, the
			// handler's state is kept.
			if (FallsThrough(tryFlow))
			{
				if (FallsThrough(handlerFlow)) uninitialized.UnionWith(after);
				else RestoreInitialization(after);
			}
			nextSlot = mark;
			Emit(endLabel + ":");
			// Throws from the body are caught here, so that bit is cleared and the handler's own
			// flow is added.
			return tryFlow & ~Flow.Throws | handlerFlow;
		}
		/// <summary>
		/// "(" is already consumed. An empty argument list rethrows the active handler's exception
		/// by reloading its four registers.
		/// </summary>
		Flow RaiseException(Token name)
		{
			RequireExceptionTarget(name);
			if (Take(")"))
			{
				if (!activeExceptions.TryPeek(out var active))
					Fail(name, "Вызов без аргументов разрешён только в обработчике исключения");
				LoadException(active);
			}
			else
			{
				var mark = nextSlot;
				// The code is saved to a slot because evaluating the message reuses the
				// accumulator; the slot is released again at mark.
				Require(Expression(0), Kind.Int32, name);
				var code = Save(Kind.Int32);
				Expect(",");
				Require(Expression(0), Kind.String, name);
				Expect(")");
				Emit("r10 <- rax");
				Load(code, "edx");
				// The origin is a string constant "source:line:column" built from the raise site.
				Emit("r11 <- &" + GetStringSymbol($"{name.Source}:{name.Line}:{name.Column}"));
				var positive = Label();
				// A code that is not positive is replaced by code 4 with a fixed message; a raise
				// with code 0 therefore surfaces as code 4.
				Emit("если_знак edx > 0 " + positive);
				Emit("edx <- 4");
				Emit("r10 <- &" + GetStringSymbol("Код исключения должен быть положительным"));
				Emit(positive + ":");
				Emit("r8d <- 0");
				nextSlot = mark;
			}
			EndStatement();
			TransferException();
			return Flow.Throws;
		}
		/// <summary>
		/// Needs both the exceptionAbi flag and the target win64 or linux64.
		/// </summary>
		void RequireExceptionTarget(Token name)
		{
			if (!exceptionAbi || target is not ("win64" or "linux64"))
				Fail(name, "Исключения доступны в программах Windows x64 и Linux x64");
		}
		/// <summary>
		/// Emits a jump past a raise when successCondition holds; otherwise it raises with the
		/// given code and message, this location as origin and zero cleanup failures.
		/// </summary>
		void RequirePathGuard(string successCondition, Token location, string message, int code)
		{
			RequireExceptionTarget(location);
			var success = Label();
			Emit("если " + successCondition + " " + success);
			EmitStringConstant(message);
			Emit("r10 <- rax");
			Emit($"edx <- {code}");
			Emit("r11 <- &" + GetStringSymbol($"{location.Source}:{location.Line}:{location.Column}"));
			Emit("r8d <- 0");
			TransferException();
			Emit(success + ":");
		}
		/// <summary>
		/// Parses ".Member()" after an exception name and loads the matching slot into the
		/// accumulator for its type; an unknown member fails at the member token.
		/// </summary>
		Kind ExceptionMember(Token receiver, ExceptionSlots slots)
		{
			Expect(".");
			var member = Identifier();
			Expect("(");
			Expect(")");
			var local = member.Text switch
			{
				"Код" => slots.Code,
				"Сообщение" => slots.Message,
				"Источник" => slots.Origin,
				"СбоевЗакрытия" => slots.CleanupFailures,
				_ => throw new CompilationException("У исключения есть методы Код(), Сообщение(), Источник() и СбоевЗакрытия()",
					receiver.Source, member.Line, member.Column)
			};
			Load(local, Acc(local.Type));
			return local.Type;
		}
		/// <summary>
		/// Emitted after a call: edx zero means no exception, anything else is passed on.
		/// </summary>
		void CheckException()
		{
			var success = Label();
			Emit("если edx == 0 " + success);
			TransferException();
			Emit(success + ":");
		}
		/// <summary>
		/// With a handler in scope, the registers are saved into its slots and resources above its
		/// depth are closed, counting failures into its slot, before the jump.
		/// </summary>
		void TransferException()
		{
			if (exceptionTargets.TryPeek(out var handler))
			{
				SaveException(handler.Slots);
				CloseResources(handler.ResourceDepth, handler.Slots.CleanupFailures);
				Emit("прыжок " + handler.Label);
				return;
			}
			// Without a handler, temporary slots take the exception and every resource is closed.
			var mark = nextSlot;
			var error = AllocateExceptionSlots();
			SaveException(error);
			CloseResources(0, error.CleanupFailures);
			// In the entry routine "начало" the exception is printed (code, message, origin, and
			// the cleanup-failure count only when nonzero), and the routine returns 1.
			if (current.Symbol == "начало")
			{
				usesExceptionPrint = true;
				EmitStringConstant("Неперехваченное исключение. Код:");
				PrintExceptionLine();
				Load(error.Code, "eax");
				ScalarToString(Kind.Int32, sourceLocation);
				PrintExceptionLine();
				Load(error.Message, "rax");
				PrintExceptionLine();
				Load(error.Origin, "rax");
				PrintExceptionLine();
				var noFailures = Label();
				Load(error.CleanupFailures, "eax");
				Emit("если eax == 0 " + noFailures);
				EmitStringConstant("Сбоев закрытия ресурсов:");
				PrintExceptionLine();
				Load(error.CleanupFailures, "eax");
				ScalarToString(Kind.Int32, sourceLocation);
				PrintExceptionLine();
				Emit(noFailures + ":");
				Emit("eax <- 1");
				Emit("прыжок .форт_возврат");
			}
			else
			{
				// Elsewhere the registers are reloaded from the slots after resource closing and
				// the routine returns with eax 0, so the caller's CheckException sees edx.
				LoadException(error);
				Emit("eax <- 0");
				Emit("прыжок .форт_исход");
			}
			nextSlot = mark;
		}
		/// <summary>
		/// Passes the string in the accumulator as the first address argument to the error-print
		/// helper.
		/// </summary>
		void PrintExceptionLine()
		{
			MoveFirstAddressArgument();
			Emit("вызов _форт_печать_ошибки");
		}
		/// <summary>
		/// The same register-to-slot mapping is used by every raise and handler; LoadException
		/// reverses it.
		/// </summary>
		void SaveException(ExceptionSlots error)
		{
			Store(error.Code, "edx");
			Store(error.Message, "r10");
			Store(error.Origin, "r11");
			Store(error.CleanupFailures, "r8d");
		}
		void LoadException(ExceptionSlots error)
		{
			Load(error.Code, "edx");
			Load(error.Message, "r10");
			Load(error.Origin, "r11");
			Load(error.CleanupFailures, "r8d");
		}
		/// <summary>
		/// Each entry gives a group, namespace, name, runtime entry, result kind and parameter
		/// kinds; "valid" serves three different handle kinds.
		/// </summary>
		void RegisterExtendedLibrary()
		{
			RegisterHosted(HostedGroup.NetworkExtended, "Сеть", "СлушатьIPv6", "net_listen6", Kind.Socket, [Kind.Int32]);
			RegisterHosted(HostedGroup.NetworkExtended, "Сеть", "ПодключитьIPv6", "net_connect6", Kind.Socket, [Kind.String, Kind.Int32]);
			RegisterHosted(HostedGroup.NetworkExtended, "Сеть.UDP", "Открыть", "udp_open", Kind.UdpSocket, [Kind.String, Kind.Int32]);
			RegisterHosted(HostedGroup.NetworkExtended, "Сеть.UDP", "ОтправитьТекст", "udp_send", Kind.Bool, [Kind.UdpSocket, Kind.String, Kind.Int32, Kind.String]);
			RegisterHosted(HostedGroup.NetworkExtended, "Сеть.UDP", "Принять", "udp_receive", Kind.Datagram, [Kind.UdpSocket]);
			RegisterHosted(HostedGroup.NetworkExtended, "Сеть.UDP", "ОтветитьТекстом", "udp_reply", Kind.Bool, [Kind.UdpSocket, Kind.Datagram, Kind.String]);
			RegisterHosted(HostedGroup.NetworkExtended, "Сеть.UDP", "Действителен", "valid", Kind.Bool, [Kind.UdpSocket]);
			RegisterHosted(HostedGroup.NetworkExtended, "Сеть.UDP", "Порт", "net_port", Kind.Int32, [Kind.UdpSocket]);
			RegisterHosted(HostedGroup.NetworkExtended, "Сеть.UDP", "Закрыть", "net_close", Kind.Bool, [Kind.UdpSocket]);
			RegisterHosted(HostedGroup.NetworkExtended, "Сеть.UDP", "Получен", "valid", Kind.Bool, [Kind.Datagram]);
			RegisterHosted(HostedGroup.NetworkExtended, "Сеть.UDP", "Длина", "udp_size", Kind.Int32, [Kind.Datagram]);
			RegisterHosted(HostedGroup.NetworkExtended, "Сеть.UDP", "Байт", "udp_byte", Kind.Int32, [Kind.Datagram, Kind.Int32]);
			RegisterHosted(HostedGroup.NetworkExtended, "Сеть.UDP", "ПортОтправителя", "udp_sender_port", Kind.Int32, [Kind.Datagram]);
			RegisterHosted(HostedGroup.NetworkExtended, "Сеть.UDP", "Освободить", "udp_free", Kind.Bool, [Kind.Datagram]);
			RegisterHosted(HostedGroup.AsyncIo, "Потоки", "ПрочитатьБайтАсинхронно", "async_stream_read", Kind.Task, [Kind.Stream]);
			RegisterHosted(HostedGroup.AsyncIo, "Потоки", "ЗаписатьБайтАсинхронно", "async_stream_write", Kind.Task, [Kind.Stream, Kind.Int32]);
			RegisterHosted(HostedGroup.AsyncIo, "Сеть", "ПринятьБайтАсинхронно", "async_net_read", Kind.Task, [Kind.Socket]);
			RegisterHosted(HostedGroup.AsyncIo, "Сеть", "ОтправитьБайтАсинхронно", "async_net_write", Kind.Task, [Kind.Socket, Kind.Int32]);
			RegisterHosted(HostedGroup.AsyncIo, "Многопоточность", "Завершена", "task_ready", Kind.Bool, [Kind.Task]);
			RegisterHosted(HostedGroup.Tls, "Сеть.TLS", "Подключить", "tls_client", Kind.Tls, [Kind.Socket, Kind.String, Kind.String]);
			RegisterHosted(HostedGroup.Tls, "Сеть.TLS", "Принять", "tls_server", Kind.Tls, [Kind.Socket, Kind.String, Kind.String]);
			RegisterHosted(HostedGroup.Tls, "Сеть.TLS", "Действителен", "valid", Kind.Bool, [Kind.Tls]);
			RegisterHosted(HostedGroup.Tls, "Сеть.TLS", "ПринятьБайт", "tls_read", Kind.Int32, [Kind.Tls]);
			RegisterHosted(HostedGroup.Tls, "Сеть.TLS", "ОтправитьТекст", "tls_write", Kind.Bool, [Kind.Tls, Kind.String]);
			RegisterHosted(HostedGroup.Tls, "Сеть.TLS", "Закрыть", "tls_close", Kind.Bool, [Kind.Tls]);
		}
		/// <summary>
		/// Imports OpenSSL 3 functions: on Windows from libssl-3-x64 and libcrypto-3-x64, elsewhere
		/// as ELF imports from libssl.so.3 without SSL_CTX_load_verify_store.
		/// </summary>
		void EmitTlsRuntime(StringBuilder program)
		{
			needsUtf8Pointers = true;
			string[] symbols = ["TLS_client_method", "TLS_server_method", "SSL_CTX_new", "SSL_CTX_free", "SSL_CTX_ctrl",
				"SSL_CTX_set_verify", "SSL_CTX_load_verify_locations", "SSL_CTX_set_default_verify_paths", "SSL_CTX_load_verify_store",
				"SSL_CTX_use_certificate_chain_file", "SSL_CTX_use_PrivateKey_file", "SSL_CTX_check_private_key",
				"SSL_CTX_set_default_passwd_cb", "SSL_new", "SSL_free", "SSL_set_fd", "SSL_set1_host", "SSL_set_hostflags", "SSL_ctrl",
				"SSL_connect", "SSL_accept", "SSL_get_verify_result", "SSL_read", "SSL_write", "SSL_get_error", "SSL_shutdown"];
			if (platform == Platform.Windows)
			{
				ImportRuntime(program, "libssl-3-x64", symbols);
				ImportRuntime(program, "libcrypto-3-x64", ["ERR_clear_error"]);
			}
			else
			{
				ImportElf(program, "libssl.so.3", symbols.Where(symbol => symbol != "SSL_CTX_load_verify_store").ToArray());
				ImportElf(program, "libcrypto.so.3", ["ERR_clear_error"]);
			}
			AppendRuntime(program, "tls");
		}
		/// <summary>
		/// Rejects a path before calling function. The 32-bit count at the string's start minus one
		/// gives the byte count to scan; a count of one (empty path) or any zero byte in those
		/// bytes is invalid. For a count of 4, three bytes are checked.
		/// </summary>
		void EmitFileCall(Local path, Kind result, string function)
		{
			var invalid = Label();
			var scan = Label();
			var valid = Label();
			var end = Label();
			var pointer = Scratch(Kind.String);
			var remaining = ArmTarget ? "w11" : "r11d";
			var character = ArmTarget ? "w10" : "ecx";
			Load(path, Acc(Kind.String));
			Emit(remaining + " <- 32 [" + Acc(Kind.String) + "]");
			Emit(remaining + " -= 1");
			Emit("если " + remaining + " == 0 " + invalid);
			Emit(pointer + " <- " + Acc(Kind.String));
			Emit($"{pointer} += {StringHeaderSize}");
			Emit(scan + ":");
			Emit("если " + remaining + " == 0 " + valid);
			Emit(character + " <- 8 [" + pointer + "]");
			Emit("если " + character + " == 0 " + invalid);
			Emit(pointer + " += 1");
			Emit(remaining + " -= 1");
			Emit("прыжок " + scan);
			Emit(valid + ":");
			// The address is prepared with a flag for whether the target is Windows, then moved to
			// the first argument register.
			StringAddress(platform == Platform.Windows);
			MoveFirstAddressArgument();
			Emit("вызов " + function);
			Emit("прыжок " + end);
			Emit(invalid + ":");
			// An invalid path yields -1 for Int64 results and 0 for any other result kind.
			Emit($"{Acc(result)} <- {(result == Kind.Int64 ? -1 : 0)}");
			Emit(end + ":");
		}
		/// <summary>
		/// On Windows, GetFileAttributesExW fills a WIN32_FILE_ATTRIBUTE_DATA at rsp+32; failure or
		/// the directory bit 16 gives -1, else the size is the high dword at rsp+60 shifted above
		/// the low dword at rsp+64. The win64 target calls it through a kernel32.dll import.
		/// </summary>
		void EmitFileSize(StringBuilder program)
		{
			if (platform == Platform.Windows)
			{
				var imported = target == "win64";
				var symbol = imported ? "_форт_api_GetFileAttributesExW" : "GetFileAttributesExW";
				EmitExternal(program, symbol, "GetFileAttributesExW", imported ? "kernel32.dll" : null);
				program.AppendLine($"функция _форт_размер_файла\nrsp -= 72\nраскрутка\nedx <- 0\nr8 <- rsp\nr8 += 32\n{(imported ? "вызов_импорта" : "вызов")} {symbol}\nесли eax == 0 .ошибка\neax <- 32 [rsp+32]\neax &= 16\nесли eax != 0 .ошибка\neax <- 32 [rsp+60]\nrax <<= 32\nr10d <- 32 [rsp+64]\nrax |= r10\nпрыжок .готово\n.ошибка:\nrax <- -1\n.готово:\nrsp += 72\nвозврат\nконец_функции");
				return;
			}
			// Elsewhere, Linux x86-64 system call 4 (stat) fills a buffer at rsi; the file must be
			// regular (mode & 0xf000 == 0x8000), and the size is read from offset 48.
			program.AppendLine("функция _форт_размер_файла\nrsp -= 152\nrsi <- rsp\neax <- 4\nсистема\nесли eax != 0 .ошибка\neax <- 32 [rsp+24]\neax &= 0xf000\nесли eax != 0x8000 .ошибка\nrax <- 64 [rsp+48]\nпрыжок .готово\n.ошибка:\nrax <- -1\n.готово:\nrsp += 152\nвозврат\nконец_функции");
		}
		Kind Int32ListKind => GetCollectionKind(new CollectionType(CollectionShape.List, Kind.Int32, Kind.Int32));
		Kind Int32MapKind => GetCollectionKind(new CollectionType(CollectionShape.Map, Kind.Int32, Kind.Int32));
		/// <summary>
		/// Both the list and the map namespace get a placeholder procedure per operation, carrying
		/// a GenericRoutine with the shape and operation; "Записать" and "Установить" share the Set
		/// operation.
		/// </summary>
		void RegisterGenericCollections()
		{
			foreach (var map in new[] { false, true })
			{
				var space = Qualify(StandardRoot, map ? "Коллекции.Словарь" : "Коллекции.Список");
				RegisterNamespace(space);
				var unit = new Unit(Array.Empty<Token>(), space, true, "");
				void Register(string name, CollectionOperation operation) =>
					AddProcedure(new Procedure(new Token(name, space + ".ф", 1, 1, Form.Identifier), "", Array.Empty<Parameter>(),
						default, unit, 0, false, false, false, null, null, null, new GenericRoutine(map, operation), Access.Project, null));
				Register("Создать", CollectionOperation.Create);
				Register("Действителен", CollectionOperation.Valid);
				Register("Длина", CollectionOperation.Count);
				Register("Закрыть", CollectionOperation.Close);
				Register("Получить", CollectionOperation.Get);
				Register("Удалить", CollectionOperation.Remove);
				if (map)
				{
					Register("Записать", CollectionOperation.Set);
					Register("Содержит", CollectionOperation.Contains);
				}
				else
				{
					Register("Добавить", CollectionOperation.Add);
					Register("Установить", CollectionOperation.Set);
				}
			}
		}
		/// <summary>
		/// Parses "&lt;T&gt;" or "&lt;K, V&gt;"; for lists and fixed arrays the value type equals
		/// the element type.
		/// </summary>
		Kind ReadCollectionType(Token token, CollectionShape shape, int depth)
		{
			Expect("<");
			var key = ReadType(depth + 1);
			var value = key;
			if (shape == CollectionShape.Map)
			{
				if (!IsMapKey(key))
					Fail(token, "Ключ соответствия должен иметь точный числовой тип, тип булево, строка, символ или адрес");
				Expect(",");
				value = ReadType(depth + 1);
			}
			Expect(">");
			return GetCollectionKind(new CollectionType(shape, key, value));
		}
		/// <summary>
		/// Accepts kinds whose numeric value is at most 4, plus Symbol and Decimal.
		/// </summary>
		static bool IsMapKey(Kind kind) => (uint)kind <= 4 || kind is Kind.Symbol or Kind.Decimal;
		/// <summary>
		/// Interns each distinct collection type; kinds are numbered from FirstCollectionType in
		/// order of first request, so the second new type gets FirstCollectionType + 1, and
		/// CollectionTypeName reverses the mapping.
		/// </summary>
		Kind GetCollectionKind(CollectionType type)
		{
			if (!collectionKinds.TryGetValue(type, out var kind))
			{
				kind = (Kind)(FirstCollectionType + collectionTypes.Count);
				collectionTypes.Add(type);
				collectionKinds.Add(type, kind);
			}
			return kind;
		}
		string CollectionTypeName(Kind kind)
		{
			if ((int)kind < FirstCollectionType) throw new ArgumentOutOfRangeException(nameof(kind));
			var type = collectionTypes[(int)kind - FirstCollectionType];
			var element = TypeName(type.KeyOrElement);
			return type.Shape switch
			{
				CollectionShape.FixedArray => "фиксМассив<" + element + ">",
				CollectionShape.Map => $"соответствие<{element}, {TypeName(type.Value)}>",
				_ => "массив<" + element + ">"
			};
		}
		/// <summary>
		/// Looks ahead without consuming tokens, balancing angle brackets; a ";", "{" or "}" before
		/// the closing "&gt;", or no "(" after it, means this is not a constructor.
		/// </summary>
		bool TryGenericConstructor(Token name, out Constructor constructor)
		{
			constructor = default;
			if (Current.Text != "<") return false;
			var depth = 0;
			var index = cursor;
			for (; index < tokens.Length - 1; index++)
			{
				if (tokens[index].Text == "<") depth++;
				if (tokens[index].Text == ">" && --depth == 0) break;
				if (tokens[index].Text is ";" or "{" or "}") return false;
			}
			if (index >= tokens.Length - 1 || depth != 0 || tokens[index + 1].Text != "(") return false;
			var procedure = FindProcedure(name);
			var routine = procedure?.Generic;
			// "массив" with no user procedure falls back to list creation.
			if (name.Text == "массив" && procedure is null) routine = new GenericRoutine(false, CollectionOperation.Create);
			if (routine is null || routine.Operation != CollectionOperation.Create) return false;
			constructor = new Constructor(name, routine);
			return true;
		}
		Kind EmitGenericConstructor(Constructor constructor)
		{
			var kind = ReadCollectionType(constructor.Name, constructor.Routine.Map ? CollectionShape.Map : CollectionShape.List, 0);
			Expect("(");
			Expect(")");
			RequireGenericTarget(constructor.Name);
			var type = collectionTypes[(int)kind - FirstCollectionType];
			// Maps use map_new; lists with Int32 values on win64 use list32_new, all other lists
			// use list_new.
			var function = type.Shape == CollectionShape.Map ? "map_new"
				: target == "win64" && type.Value == Kind.Int32 ? "list32_new" : "list_new";
			CallCollectionRuntime(function, [], "_форт_rt_");
			return kind;
		}
		/// <summary>
		/// Reads a length and a fill value, checked against Int32 and the element type, and uses
		/// array32_new for Int32 elements.
		/// </summary>
		Kind CreateFixedArray(Token location)
		{
			var kind = ReadCollectionType(location, CollectionShape.FixedArray, 0);
			var element = collectionTypes[(int)kind - FirstCollectionType].Value;
			RequireGenericTarget(location);
			Expect("(");
			var length = ReadCollectionArgument(Kind.Int32);
			Expect(",");
			var fill = ReadCollectionArgument(element);
			Expect(")");
			CallCollectionRuntime(element == Kind.Int32 ? "array32_new" : "array_new", [length, fill], "_форт_rt_");
			return kind;
		}
		/// <summary>
		/// Like EmitGenericConstructor but always a map, with the type read before the empty
		/// argument list.
		/// </summary>
		Kind CreateMap(Token location)
		{
			var kind = ReadCollectionType(location, CollectionShape.Map, 0);
			RequireGenericTarget(location);
			Expect("(");
			Expect(")");
			CallCollectionRuntime("map_new", [], "_форт_rt_");
			return kind;
		}
	}
}
