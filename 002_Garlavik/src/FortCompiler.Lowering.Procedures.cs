/*
 * Lowers a set of source files into one text program of assembly-like lines. Run first reads every
 * unit: ReadUnit follows includes recursively, and ReadProcedure records each function's signature
 * and token position but skips its body. Run then sizes a shared outgoing-argument area from all
 * parameter layouts. EmitProcedure re-seeks the shared tokens and cursor to each recorded
 * position, lowers the body through Block, Statements and Statement into the shared output buffer,
 * and wraps it with a prologue and epilogue. programLines is kept in step with every appended line
 * so that OriginalPositions can map output lines back to source.
 */
namespace Garlavik {
	public static partial class FortCompiler {
		private sealed partial class Lowering {
			/// <summary>
			/// Keys are 1-based line numbers in the text Run returns. Only procedures from
			/// non-standard units add entries.
			/// </summary>
			public System.Collections.Generic.Dictionary<int, SourcePosition> OriginalPositions { get; } = [];

			public string Run() {
				RegisterStandardLibrary();
				var root = ReadUnit(sources[0], true, null);
				foreach (var source in sources.Skip(1))
					_ = ReadUnit(source, false, null);
				ResolveNamespaceImports();
				// Enabled only for win64 and linux64, and only when a non-standard procedure uses
				// exceptions; it adds extra epilogue lines in EmitProcedure.
				exceptionAbi = target is "win64" or "linux64"
					&& procedures.Values.Any(procedure => !procedure.Unit.Standard && UsesExceptions(procedure.Unit.Tokens));
				var entryKey = ModuleKey(root, "начало");
				procedures.TryGetValue(entryKey, out var entry);
				// Unless completion is set, the root needs either «начало» with no parameters
				// returning Int32, or, when there is no «начало», at least one exported procedure.
				if (completion is null && (entry is null
					? !procedures.Values.Any(procedure => procedure.Export)
					: entry.Parameters.Length != 0 || entry.Result != Kind.Int32))
					Fail(entry?.Name ?? root.Tokens[0], "Объявите «функция начало(): число<32>» или напишите команды прямо в главном файле");
				if (entry is not null)
					procedures[entryKey] = entry = entry with { Symbol = "начало" };
				// Outgoing space is the largest stack need of any procedure, and never less than
				// ArgumentArea. On Windows, six Int64 parameters need 32 + 8 + 8 = 48.
				outgoing = ArgumentArea;
				foreach (var procedure in procedures.Values)
					outgoing = System.Math.Max(outgoing, Layout(procedure.Parameters).StackBytes);
				var program = new System.Text.StringBuilder();
				if (entry is not null)
					program.AppendLine("точка начало");
				EmitLinkage(program);
				// Counts lines already written so procedure line mappings start after the header
				// and linkage.
				programLines = program.ToString().Count(ch => ch == '\n');
				// On flat targets, sorting descending on "is entry" puts the entry procedure
				// first.
				var pending = Flat
					? procedures.Values.OrderByDescending(procedure => procedure == entry).AsEnumerable()
					: procedures.Values.AsEnumerable();
				foreach (var procedure in pending)
					if (!procedure.External && !procedure.Unit.Standard)
						EmitProcedure(procedure, program);
				// Drained after user procedures. Anything queued while these emit is picked up by
				// the same loop.
				while (pendingLibrary.TryDequeue(out var procedure))
					EmitProcedure(procedure, program);
				EmitNativeAdapters(program);
				EmitModuleStorage(program);
				EmitStandardRuntime(program);
				EmitHostedRuntime(program);
				if (usesFieldPath)
					AppendRuntime(program, "field-path");
				if (usesPrint)
					EmitPrint(program, false);
				if (usesExceptionPrint)
					EmitPrint(program, true);
				EmitStrings(program);
				EmitFieldCaches(program);
				if (usesFieldPath)
					EmitFieldTypeCatalog(program);
				return program.ToString();
			}

			/// <summary>
			/// imports maps each full path to true while it is being read and to false once it is
			/// done. A finished path returns its cached unit. A path still marked true and reached
			/// through an include is a cycle.
			/// </summary>
			private Unit ReadUnit(Source source, bool root, Token? import) {
				var path = System.IO.Path.GetFullPath(source.Name);
				if (imports.TryGetValue(path, out var reading)) {
					if (reading && import is not null) Fail(import.Value, $"Циклическое подключение «{source.Name}»");
					return units[path];
				}
				imports.Add(path, true);
				var unit = ReadHeader(source, false);
				units.Add(path, unit);
				while (Take("подключить")) {
					var token = Current;
					if (token.Form != Form.String) {
						var name = QualifiedIdentifier();
						// A namespace import is added only once per unit.
						if (unit.Imports.All(previous => previous.Text != name.Text)) {
							unit.Imports.Add(name);
							namespaceImports.Add(name);
						}
						EndStatement();
						continue;
					}
					cursor++;
					var included = ReadString(token);
					// Included files must be relative paths with the extension ".ф", compared
					// case-insensitively.
					if (System.IO.Path.IsPathRooted(included) || !System.IO.Path.GetExtension(included)
						.Equals(".ф", System.StringComparison.OrdinalIgnoreCase))
						Fail(token, "Ожидается относительный путь к файлу .ф");
					EndStatement();
					var caller = cursor;
					// The recursive read rebinds the shared tokens and cursor to the included
					// unit, so both are restored afterwards.
					_ = ReadUnit(ReadDependency(source, included, token), false, token);
					tokens = unit.Tokens;
					cursor = caller;
				}
				// Declarations continue while the token is «функция», «тип», an access modifier,
				// or a native modifier followed by «функция».
				while (Current.Text is "функция" or "тип"
					|| IsNativeModifier(Current.Text) && tokens[cursor + 1].Text is "функция"
					|| IsAccessibility(Current.Text)) {
					if (StartsModuleVariable())
						ReadModuleVariable(unit);
					else if (Current.Text is "тип" || IsAccessibility(Current.Text) && tokens[cursor + 1].Text is "тип")
						ReadModuleType(unit);
					else
						ReadProcedure(unit);
				}
				// Leftover tokens become top-level commands. This is allowed only in the root
				// file, and only if no explicit «начало» exists. They form a script procedure
				// returning Int32 that starts at the current cursor.
				if (Current.Form != Form.End) {
					var first = Current;
					if (!root)
						Fail(first, "В подключённом файле после подключений допускаются только объявления функций");
					if (procedures.ContainsKey(ModuleKey(unit, "начало")))
						Fail(first, "Команды верхнего уровня уже задают точку входа. Перенесите эти команды в «начало»");
					var name = first with { Text = "начало" };
					AddProcedure(new(name, NewSymbol(), [], Kind.Int32, unit, cursor, true, false, false, null, Access: Access.Project));
				}
				imports[path] = false;
				return unit;
			}

			private void ReadProcedure(Unit unit) {
				var access = ReadAccess();
				// Exported and external exclude each other: the external keywords are only tried
				// when no export keyword was taken.
				var exported = Take("открытая") || Take("открытый");
				var external = !exported && (Take("внешняя") || Take("внешний"));
				Expect("функция");
				var name = Identifier();
				// The declaring unit and access apply only while parameter and result types are
				// read.
				declaringTypeIn = unit;
				declaringAccess = access;
				Expect("(");
				var parameters = new System.Collections.Generic.List<Parameter>();
				if (Current.Text != ")")
					do {
						var parameter = Identifier();
						if (parameters.Any(item => item.Name.Text == parameter.Text))
							Fail(parameter, "Повторное имя параметра");
						Expect(":");
						parameters.Add(new(parameter, ReadType()));
					} while (Take(","));
				Expect(")");
				var result = Take(":") ? ReadType() : Kind.Void;
				declaringTypeIn = null;
				// The position after the signature is stored so EmitProcedure can come back and
				// lower the body.
				var at = cursor;
				// Some external declarations are taken over whole by the calendar runtime and are
				// not registered here.
				if (external && TryReadCalendarRuntimeDeclaration(unit, name, parameters, result, access))
					return;
				if (exported || external)
					ValidateNativeSignature(name, parameters, result, exported);
				if (external) {
					var library = ReadNativeLibrary(name);
					EndStatement();
					// External functions without a library link by their plain name. With a
					// library they get a generated symbol.
					AddProcedure(new(name, library is null ? name.Text : NewSymbol(), [.. parameters], result,
						unit, at, false, false, true, library, Access: access));
					return;
				}
				SkipBlock(name);
				var symbol = exported ? name.Text : NewSymbol();
				AddProcedure(new(name, symbol, [.. parameters], result, unit, at, false, exported, false, null, Access: access));
			}

			private void AddProcedure(Procedure procedure) {
				var key = ModuleKey(procedure.Unit, procedure.Name.Text);
				// A name may not clash with a global, a module type or an earlier procedure under
				// the same module key.
				if (globals.ContainsKey(key) || moduleTypes.ContainsKey(key) || !procedures.TryAdd(key, procedure))
					Fail(procedure.Name, $"Функция «{key.Item2}» уже объявлена");
			}
			/// <summary>
			/// Built from the current procedure count. With three registered, this yields
			/// "_форт_ф3".
			/// </summary>
			private string NewSymbol() => $"_форт_ф{procedures.Count}";
			private bool ArmTarget => platform is not (Platform.Windows or Platform.Linux);
			private bool Flat => target is "x64" or "arm64";

			/// <summary>
			/// Windows reserves 32 bytes of shadow space for the four register arguments. Other
			/// platforms reserve none.
			/// </summary>
			private int ArgumentArea => platform switch {
				Platform.Windows => 32,
				Platform.Linux => 0,
				_ => 0
			};

			private string Stack => ArmTarget ? "sp" : "rsp";
			private static int Bits(Kind type) => type is Kind.Int32 or Kind.Bool ? 32 : 64;
			private string Acc(Kind type) => ArmTarget ? Bits(type) == 64 ? "x0" : "w0" : Bits(type) == 64 ? "rax" : "eax";
			private string Scratch(Kind type) => ArmTarget ? Bits(type) == 64 ? "x9" : "w9" : Bits(type) == 64 ? "r10" : "r10d";

			/// <summary>
			/// Leading parameters take registers: 4 on Windows, 6 on Linux, 8 on ARM. 32-bit values
			/// use the narrow name, for example rcx→ecx, r8→r8d, x0→w0. The rest go on the stack
			/// from ArgumentArea, each aligned to its slot size. On Windows a fifth Int64 parameter
			/// sits at 32, and the total is 40.
			/// </summary>
			private CallLayout Layout(Parameter[] parameters) {
				string[] registers = platform is Platform.Windows
					? ["rcx", "rdx", "r8", "r9"]
					: platform is Platform.Linux
						? ["rdi", "rsi", "rdx", "rcx", "r8", "r9"]
						: ["x0", "x1", "x2", "x3", "x4", "x5", "x6", "x7"];
				var arguments = new Argument[parameters.Length];
				var stack = ArgumentArea;
				for (var index = 0; index < parameters.Length; index++) {
					var bits = Bits(parameters[index].Type);
					if (index < registers.Length) {
						var register = registers[index];
						if (bits == 32)
							register = ArmTarget ? 'w' + register[1..] : register.Length == 3 ? 'e' + register[1..] : register + 'd';
						arguments[index] = new(register, 0);
					}
					else {
						// Apple on non-flat targets packs stack arguments at their natural width.
						// Everywhere else each slot takes 8 bytes.
						var size = platform == Platform.Apple && !Flat ? bits / 8 : 8;
						stack = Assembler.Align(stack, size);
						arguments[index] = new(null, stack);
						stack += size;
					}
				}
				return new(arguments, stack);
			}

			private void EmitProcedure(Procedure procedure, System.Text.StringBuilder program) {
				current = procedure;
				sourceLocation = procedure.Name;
				tokens = procedure.Unit.Tokens;
				cursor = procedure.Open;
				_ = output.Clear();
				procedurePositions.Clear();
				// Locals start above the outgoing-argument area, aligned to 8.
				nextSlot = Assembler.Align(outgoing, 8);
				peakSlot = nextSlot;
				labels = 0;
				uninitialized.Clear();
				scopes.Push(new(System.StringComparer.Ordinal));
				var arguments = Layout(procedure.Parameters).Arguments;
				for (int i = 0; i < arguments.Length; i++) {
					var parameter = procedure.Parameters[i];
					var local = Declare(parameter.Name, parameter.Type, true);
					var argument = arguments[i];
					if (argument.Register is { } register)
						Store(local, register);
					else {
						// The frame size is unknown until the body is lowered, so stack arguments
						// are read through a @кадр_N@ placeholder. N adds 8 on x86-64 and 16 on
						// ARM to the caller's offset.
						var offset = argument.Offset + (ArmTarget ? 16 : 8);
						var scratch = Scratch(local.Type);
						Emit($"{scratch} <- {Bits(local.Type)} [{Stack}+@кадр_{offset}@]");
						Store(local, scratch);
					}
				}
				if (procedure.Script) {
					if (FallsThrough(Statements(true)))
						Emit(Acc(Kind.Int32) + " <- 0");
				}
				else {
					var flow = Block();
					if (procedure.Result == Kind.Void) {
						if (FallsThrough(flow))
							Emit(Acc(Kind.Int32) + " <- 0");
					}
					else if ((flow & ~(Flow.Returns | Flow.Throws)) != 0)
						Fail(procedure.Name, $"Каждый путь функции «{procedure.Name.Text}» должен завершаться «вернуть»");
				}
				scopes.Pop();
				// Slots are rounded to 16, and x86-64 adds 8 for the return address. For example,
				// peakSlot 40 gives 48 + 8 = 56.
				var frame = Assembler.Align(peakSlot, 16) + (ArmTarget ? 0 : 8);
				// The frame limit is 4080 on ARM and 4096 otherwise. Linux is not checked.
				if (platform != Platform.Linux && frame > (ArmTarget ? 4080 : 4096))
					Fail(procedure.Name, "Кадр функции превышает поддерживаемый размер");
				AppendProgramLine("функция " + procedure.Symbol);
				if (ArmTarget) AppendProgramLine("начать_кадр");
				if (frame != 0) AppendProgramLine($"{Stack} -= {frame}");
				if (platform == Platform.Windows) AppendProgramLine("раскрутка");
				var lines = output.ToString();
				foreach (var argument in arguments) {
					if (argument.Register is not null) continue;
					var sourceOffset = argument.Offset + (ArmTarget ? 16 : 8);
					// Each placeholder becomes frame + N, because the prologue moves the stack
					// pointer down by frame.
					lines = lines.Replace($"@кадр_{sourceOffset}@", Number(frame + sourceOffset),
						System.StringComparison.Ordinal);
				}
				if (!procedure.Unit.Standard)
					for (var line = 0; line < procedurePositions.Count; line++)
						OriginalPositions.Add(programLines + line + 1, procedurePositions[line]);
				// Advanced for standard units too, so later mappings stay aligned.
				programLines += procedurePositions.Count;
				_ = program.Append(lines);
				AppendProgramLine(".форт_возврат:");
				if (exceptionAbi) AppendProgramLine("edx <- 0");
				// Jumps to this second label skip clearing edx.
				if (exceptionAbi) AppendProgramLine(".форт_исход:");
				if (frame != 0) AppendProgramLine($"{Stack} += {frame}");
				if (ArmTarget) AppendProgramLine("закончить_кадр");
				AppendProgramLine("возврат");
				AppendProgramLine("конец_функции");

				void AppendProgramLine(string text) {
					_ = program.AppendLine(text);
					programLines++;
				}
			}
			private static bool FallsThrough(Flow flow) => (flow & Flow.FallsThrough) is not 0;
			private Flow LoopBody(string end) {
				loops.Add((end, resources.Count));
				var flow = Block();
				loops.RemoveAt(loops.Count - 1);
				return flow;
			}

			/// <summary>
			/// nextSlot is saved so slots used inside the block are reused after it. An optional
			/// resource is stored from the accumulator into a new local. It is closed here only
			/// when the block falls through, and it is always untracked at its index.
			/// </summary>
			private Flow Block(Token? resource = null, Kind resourceType = Kind.Int32, string close = null) {
				var owner = sourceLocation;
				BeginBlock();
				var nextLocal = nextSlot;
				scopes.Push(new(System.StringComparer.Ordinal));
				var tracked = resources.Count;
				if (resource is not null) {
					var local = Declare(resource.Value, resourceType, false);
					Store(local, Acc(resourceType));
					resources.Add((local, close));
				}
				var flow = Statements(false, owner);
				EndBlock(owner);
				if (resource is not null) {
					if (FallsThrough(flow))
						CloseResources(tracked);
					resources.RemoveAt(tracked);
				}
				scopes.Pop();
				// Slots above the saved mark are released, so their uninitialized marks are
				// dropped too.
				_ = uninitialized.RemoveWhere(slot => slot >= nextLocal);
				nextSlot = nextLocal;
				return flow;
			}
			private Flow Statements(bool script, Token owner = default) {
				var result = Flow.FallsThrough;
				// Scripts read to end of input and blocks read to «}». Reaching end of input
				// inside a block goes to EndBlock(owner).
				while (script ? Current.Form is not Form.End : Current.Text != "}") {
					if (Current.Form is Form.End) EndBlock(owner);
					if (!FallsThrough(result))
						Fail(Current, result == Flow.Returns
							? "Эта команда недостижима после возврата из функции"
							: "Эта команда недостижима после выхода из блока");
					// & binds tighter than |. FallsThrough is cleared and the statement's flow is
					// merged in. From FallsThrough, a Returns statement leaves Returns, so the
					// next statement fails as unreachable.
					result = result & ~Flow.FallsThrough | Statement();
				}
				return result;
			}

			/// <summary>
			/// The statement's first token is the source location while it lowers. The outer one is
			/// restored even if lowering fails.
			/// </summary>
			private Flow Statement() {
				var outer = sourceLocation;
				sourceLocation = Current;
				try {
					return LowerStatement();
				}
				finally {
					sourceLocation = outer;
				}
			}
		}
	}
}
