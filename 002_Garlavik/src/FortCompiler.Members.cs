/*
 * Part of the lowering stage. It answers symbol lookups at a source point and counts unclosed
 * blocks in a source. It also emits instruction text for built-in members of strings, symbols,
 * booleans, numbers, value tables, rows and structures, and it emits the platform print routines.
 * The member emitters read their arguments from the token stream with Expect and Expression while
 * they emit code, so they run with the cursor just after the member's opening parenthesis. The
 * receiver is in the accumulator (Acc) at that point. Values are spilled to Locals with Save
 * before runtime calls that take several operands.
 */
using System.Text;

namespace Garlavik;

public static partial class FortCompiler {
  private sealed partial class Lowering {
    private static FortSourcePoint Point(Token token) =>
      new(token.Source, token.Line, token.Column);

    /// <summary>
    /// The column test is half-open. A token at column 5 with a three-character text covers columns
    /// 5, 6 and 7, and column 8 misses. File names compare case-insensitively only when running on
    /// Windows.
    /// </summary>
    private static bool At(Token token, FortSourcePoint point) =>
      string.Equals(token.Source, point.File,
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
      && token.Line == point.Line
      && point.Column >= token.Column && point.Column < token.Column + token.Text.Length;

    /// <summary>
    /// Walks the procedures and returns the first one whose name token or a call site contains the
    /// point. The order of procedures.Values decides the winner if several match. Returns null when
    /// nothing matches.
    /// </summary>
    public FortSymbolInfo? DescribeSymbol(FortSourcePoint point, SymbolCollector collector) {
      foreach (Procedure owner in procedures.Values) {
        // Script procedures and procedures of standard units are never described.
        if (owner.Script || owner.Unit.Standard) continue;
        // The calls are materialised once because they serve both the hit test and the reference
        // list.
        Token[] calls = collector.Calls(owner).ToArray();
        if (!At(owner.Name, point) && !calls.Any(call => At(call, point))) continue;
        string name = Qualify(owner.Unit.Space, owner.Name.Text);
        FortParameterInfo[] parameters = owner.Parameters
          .Select(parameter => new FortParameterInfo(parameter.Name.Text, TypeName(parameter.Type)))
          .ToArray();
        string result = TypeName(owner.Result);
        // A procedure with parameters a and b yields "метод N(a: T1, b: T2)", where T1 and T2 come
        // from TypeName. For a non-void result R, the next line appends ": R".
        string signature = $"метод {name}({string.Join(", ", parameters.Select(p => p.Name + ": " + p.Type))})";
        if (owner.Result != Kind.Void) signature += ": " + result;
        // References are sorted by file (ordinal), then line, then column, so the result does not
        // depend on the collector's order.
        return new FortSymbolInfo(name, signature, result, parameters, Point(owner.Name),
          calls.Select(Point).OrderBy(call => call.File, StringComparer.Ordinal)
            .ThenBy(call => call.Line).ThenBy(call => call.Column).ToArray());
      }

      return null;
    }

    /// <summary>
    /// Scans the tokens and adds one for each block opener found where a statement header may
    /// begin, and subtracts one for each "}". The result is negative when closes outnumber opens.
    /// </summary>
    public static int CountOpenBlocks(Source source) {
      int depth = 0;
      int line = 0;
      // survey is true where a header may start: at a line start, or after an accessibility word,
      // a native modifier or ";". native records that this line declared an external function,
      // whose "функция" opens no body.
      bool survey = true;
      bool native = false;
      Token[] tokens = Scan(source).ToArray();
      for (int index = 0; index < tokens.Length; index++) {
        Token token = tokens[index];
        // A new line resets both flags, so a modifier never carries over to the next line.
        if (line != token.Line) {
          survey = true;
          native = false;
        }

        if (survey && token.Text is "внешняя" or "внешний") native = true;
        // A «попытка» block opens as the skipping of blocks sees it: the word alone at the end of its line.
        if (survey && (OpensBlock(token.Text) || index + 1 < tokens.Length && IsTryHeader(token, tokens[index + 1])
            || (!native && token.Text == "функция"))) depth++;
        if (token.Text == "}") depth--;
        // Computes survey for the next token, so a header word still counts after a leading
        // modifier such as an accessibility word.
        survey = IsAccessibility(token.Text) || IsNativeModifier(token.Text) || token.Text == ";";
        line = token.Line;
      }

      return depth;
    }

    /// <summary>
    /// Maps the type to a MemberOwner flag and keeps every method whose owner mask overlaps it,
    /// sorted by name (ordinal). Types with no mapping get 0, which yields an empty array.
    /// Collection kinds occupy the range from FirstCollectionType up to ResultOffset and index
    /// collectionTypes by their offset.
    /// </summary>
    private FortSyntaxCard[] MemberCards(Kind type) {
      MemberOwner owner = type switch {
        Kind.String => MemberOwner.String,
        Kind.Symbol => MemberOwner.Symbol,
        Kind.Bool => MemberOwner.Boolean,
        Kind.Int32 or Kind.Int64 or Kind.Decimal or Kind.Number => MemberOwner.Number,
        Kind.Date => MemberOwner.Date,
        Kind.ValueTable => MemberOwner.Table,
        Kind.ValueRow => MemberOwner.Row,
        Kind.Structure => MemberOwner.Structure,
        _ when IsResult(type) => MemberOwner.Result,
        _ when (int)type is >= FirstCollectionType and < ResultOffset =>
          collectionTypes[(int)type - FirstCollectionType].Shape switch {
            CollectionShape.List => MemberOwner.List,
            CollectionShape.FixedArray => MemberOwner.Array,
            CollectionShape.Map => MemberOwner.Map,
            _ => 0
          },
        _ => 0
      };
      return methods.Where(method => (method.Owner & owner) != 0).Select(method => method.Card)
        .OrderBy(card => card.Name, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Only the win64 and linux64 targets are accepted. Int32 is widened first. Decimal goes to the
    /// decimal formatter, and Int64 and widened Int32 go to the number formatter. Number is
    /// unpacked and then dispatched at run time.
    /// </summary>
    private Kind ScalarToString(Kind type, Token name) {
      if (target != "win64" && target != "linux64")
        Fail(name, "Преобразование числа в строку доступно для Windows x64 и Linux x64");
      hostedGroups.Add(HostedGroup.Collections);
      usesNumberText = true;
      GetStringSymbol("");
      if (type == Kind.Int32) Widen(false);
      if (type == Kind.Number) {
        EmitNumberCall("unpack", name);
        MoveFirstAddressArgument();
        string integerNumberText = Label();
        string finish = Label();
        // After the unpack call, r10d equal to zero selects the integer formatter and any other
        // value selects the decimal one.
        Emit("если r10d == 0 " + integerNumberText);
        Emit("вызов _форт_rt_decimal_text");
        Emit("прыжок " + finish);
        Emit(integerNumberText + ":");
        Emit("вызов _форт_rt_number_text");
        Emit(finish + ":");
        return Kind.String;
      }
      MoveFirstAddressArgument();
      Emit(type == Kind.Decimal ? "вызов _форт_rt_decimal_text" : "вызов _форт_rt_number_text");
      return Kind.String;
    }

    /// <summary>
    /// Handles members on a scalar receiver held in the accumulator. Each branch consumes its own
    /// arguments and the closing ")". Any unmatched type and member pair falls through to the error
    /// at the end.
    /// </summary>
    private Kind CallScalarMember(Token name, Kind type) {
      string member = name.Text;
      switch (type) {
        case Kind.String:
          if (member == "Длина") {
            Expect(")");
            // A string's length is the 32-bit value at offset 12 of the string's header.
            Emit(Acc(Kind.Int32) + " <- 32 [" + Acc(Kind.String) + "+12]");
            return Kind.Int32;
          }
          // Lowered to a call of the library's byte-index search with receiver and needle. A
          // result of 0 or more means the needle was found.
          if (member == "Содержит") {
            Local receiver = Save(Kind.String);
            Local needle = ReadCollectionArgument(Kind.String);
            Expect(")");
            // Reuses the member token's position with the library procedure's qualified name, so
            // resolution is reported at the call site.
            Token procedurePosition = name;
            procedurePosition.Text = "Базовая.Текст.ИндексБайта";
            Procedure procedure = ResolveProcedure(procedurePosition);
            CallOrdinary(procedure, [receiver, needle]);
            SetBool(Acc(Kind.Int32), ">=", "0");
            return Kind.Bool;
          }
          // Splits text into a list of strings. With an empty argument list the separator is " ".
          // Otherwise the argument must coerce to a symbol.
          if (member == "Разобрать") {
            RequireGenericTarget(name);
            usesSplit = true;
            Local text = Save(Kind.String);
            Token separatorPosition = Current;
            if (separatorPosition.Text == ")") {
              EmitStringConstant(" ");
            } else {
              Coerce(Expression(0), Kind.Symbol, name);
            }
            // Symbol values carry a flag in bit 0: ЭтоЦифра reads it, and ВСтроку clears it to get
            // a string. Clearing it here gives the plain separator value.
            Emit("rax &= -2");
            Local separator = Save(Kind.Symbol);
            Expect(")");
            CallCollectionRuntime("split", text, separator);
            return GetCollectionKind(new CollectionType(CollectionShape.List, Kind.String, Kind.String));
          }
          break;
        case Kind.Symbol when member == "ЭтоЦифра":
          Expect(")");
          Emit(Acc(Kind.Symbol) + " &= 1");
          return Kind.Bool;
        case Kind.Symbol when member == "ВСтроку":
          Expect(")");
          Emit(Acc(Kind.Symbol) + " &= -2");
          return Kind.String;
        case Kind.Bool when member == "ВСтроку":
          Expect(")");
          string falseLabel = Label(), endLabel = Label();
          Emit("если " + Acc(Kind.Bool) + " == 0 " + falseLabel);
          EmitStringConstant("истина");
          Emit("прыжок " + endLabel);
          Emit(falseLabel + ":");
          EmitStringConstant("ложь");
          Emit(endLabel + ":");
          return Kind.String;
        case Kind.Int32 or Kind.Int64 or Kind.Decimal or Kind.Number when member == "ВСтроку":
          Expect(")");
          return ScalarToString(type, name);
        // Always yields Int64. Number uses the runtime "integer" call, Int32 is widened, and
        // Decimal is divided by DecimalScale through the scratch register. Int64 passes unchanged.
        case Kind.Int32 or Kind.Int64 or Kind.Decimal or Kind.Number when member == "ЦелаяЧасть":
          Expect(")");
          if (type == Kind.Number) EmitNumberCall("integer", name);
          if (type == Kind.Int32) Widen(false);
          if (type == Kind.Decimal) {
            Emit(Scratch(Kind.Int64) + " <- " + Acc(Kind.Int64));
            Emit(Acc(Kind.Int64) + " <- " + DecimalScale);
            Divide("/", false);
          }
          return Kind.Int64;
      }
      Fail(name, $"У типа «{TypeName(type)}» нет метода «{member}»");
      return Kind.Int32;
    }

    /// <summary>
    /// Lowers Отобрать, Преобразовать, Отсортировать and Сгруппировать into a loop over the source.
    /// The argument is either a lambda "x =&gt; expr", whose body is compiled inline once and runs
    /// per element, or a named Fort function with one parameter of the element type. The result is
    /// a 0 address if the source is invalid or an allocation or add fails.
    /// </summary>
    private Kind ProjectSequence(Token name, Kind sourceType, Kind element) {
      RequireGenericTarget(name);
      Local source = Save(sourceType);
      bool filter = name.Text == "Отобрать";
      bool sort = name.Text == "Отсортировать";
      bool group = name.Text == "Сгруппировать";
      Token argument = Current;
      // A lambda is recognised by an identifier immediately followed by "=>".
      bool lambda = argument.Form == Form.Identifier && tokens[cursor + 1].Text == "=>";
      Procedure? function = null;
      if (lambda) {
        Identifier();
        Expect("=>");
      } else {
        function = ResolveProcedure(QualifiedIdentifier());
        // Only plain Fort functions qualify. External, intrinsic, hosted, generic and
        // multi-parameter procedures are rejected.
        if (function.External || function.Intrinsic is not null || function.Hosted is not null
          || function.Generic is not null || function.Parameters.Length != 1)
          Fail(argument, "Требуется функция «Форта» с одним параметром");
        Require(element, function.Parameters[0].Type, argument);
      }

      Local target = Allocate(Kind.Address);
      // keep is the loop head and skip bypasses the add for filtered-out items. noKeys is the
      // failure cleanup, done is the normal end, and noSource is the common exit.
      string keep = Label();
      string skip = Label();
      string noKeys = Label();
      string done = Label();
      string noSource = Label();
      CallCollectionRuntime("valid", source);
      Emit("если " + Acc(Kind.Bool) + " == 0 " + noSource);
      CallCollectionRuntime(group ? "map_new" : "list_new");
      Store(target, Acc(Kind.Address));
      Emit("если " + Acc(Kind.Address) + " == 0 " + noSource);
      Local keys = default;
      // Sorting collects one key per kept element in a parallel list.
      if (sort) {
        CallCollectionRuntime("list_new");
        keys = Save(Kind.Address);
        Emit("если " + Acc(Kind.Address) + " == 0 " + noKeys);
      }

      // The lambda parameter lives in its own scope, which is popped after the closing ")".
      scopes.Push(new Dictionary<string, Local>(StringComparer.Ordinal));
      Local item = lambda ? Declare(argument, element) : Allocate(element);
      var (iterator, items) = PrepareIteration(item, sourceType == Kind.ValueTable ? 1 : 0);
      Emit(keep + ":");
      CallCollectionRuntime("list_next", source, iterator, items);
      Emit("если " + Acc(Kind.Bool) + " == 0 " + done);
      Kind produced;
      if (function is null) {
        produced = Expression(0);
      } else {
        CallOrdinary(function, [item]);
        produced = function.Result;
      }
      Expect(")");
      scopes.Pop();
      // A filter's condition must be Bool. A false result skips to the next element, and the
      // element itself is what gets added.
      if (filter) {
        Require(produced, Kind.Bool, argument);
        Emit("если " + Acc(Kind.Bool) + " == 0 " + skip);
        produced = element;
      }

      // keyTag is computed on every path but used only by sorting, where a tag of 0 means the key
      // type is unsupported.
      int keyTag = TableCellTag(produced);
      if (sort) {
        if (keyTag == 0)
          Fail(argument, "Ключ сортировки должен быть целым числом, строкой, символом или логическим значением");
        // Keys are appended in step with the items, so list_sort can reorder the target by them.
        CallCollectionRuntime("list_add", keys, Save(produced));
        Emit("если " + Acc(Kind.Bool) + " == 0 " + noKeys);
        produced = element;
      }

      if (group) {
        if (!IsMapKey(produced)) Fail(argument, "Неподдерживаемый тип ключа группировки");
        CallCollectionRuntime(produced == Kind.String ? "text_group_add" : "group_add", target, Save(produced), item);
      } else
        CallCollectionRuntime("list_add", target, filter || sort ? item : Save(produced));
      // Any failed add lands at noKeys, which closes the key list (when sorting) and the target
      // and yields a 0 address.
      Emit("если " + Acc(Kind.Bool) + " == 0 " + noKeys);
      Emit(skip + ":");
      AdvanceIteration(iterator);
      Emit("прыжок " + keep);

      Emit(noKeys + ":");
      if (sort) CallCollectionRuntime("list_close", keys);
      CallCollectionRuntime(group ? "map_close" : "list_close", target);
      Emit(Acc(Kind.Address) + " <- 0");
      Emit("прыжок " + noSource);

      // On normal completion the sort runs first, and then the target becomes the result.
      Emit(done + ":");
      if (sort) {
        CallCollectionRuntime("list_sort", target, keys, SaveTag(keyTag));
        Emit("если " + Acc(Kind.Bool) + " == 0 " + noKeys);
        CallCollectionRuntime("list_close", keys);
      }
      Load(target, Acc(Kind.Address));
      Emit(noSource + ":");
      // Grouping gives a map from key to a list of elements. The other forms give a list of the
      // produced type, which is the element type for filter and sort.
      return group
        ? GetCollectionKind(new CollectionType(CollectionShape.Map, produced,
          GetCollectionKind(new CollectionType(CollectionShape.List, element, element))))
        : GetCollectionKind(new CollectionType(CollectionShape.List, produced, produced));
    }

    /// <summary>
    /// Takes only empty parentheses and returns a new table from the runtime.
    /// </summary>
    private Kind CreateValueTable(Token location) {
      RequireValueTableTarget(location);
      Expect("(");
      Expect(")");
      CallCollectionRuntime("table_new");
      return Kind.ValueTable;
    }

    private Kind CreateStructure(Token location) {
      RequireValueTableTarget(location);
      Expect("(");
      Expect(")");
      CallCollectionRuntime("shape_new");
      return Kind.Structure;
    }

    /// <summary>
    /// The structure is saved before any argument is read. For Получить, the second argument
    /// supplies both the result type and the tag, which is the type's number plus one. Вставить
    /// writes through WriteStructureField and returns Bool.
    /// </summary>
    private Kind CallStructureMember(Token name) {
      RequireValueTableTarget(name);
      Local shape = Save(Kind.Structure);
      switch (name.Text) {
        case "СодержитПоле": {
          Local field = ReadCollectionArgument(Kind.String);
          Expect(")");
          CallCollectionRuntime("shape_has", shape, field);
          return Kind.Bool;
        }
        case "Получить":
        case "Вставить": {
          Local field = ReadCollectionArgument(Kind.String);
          Expect(",");
          Local value = Save(Expression(0));
          Expect(")");
          bool fetch = name.Text == "Получить";
          if (fetch)
            CallCollectionRuntime("shape_get", shape, field, SaveTag((int)value.Type + 1), value);
          else
            WriteStructureField(shape, field, value);
          if (!fetch) return Kind.Bool;
          return value.Type;
        }
        case "Установить":
          Fail(name, "Для записи поля структуры используйте «Вставить»");
          return Kind.Int32;
        case "Закрыть":
        case "Действителен":
          Expect(")");
          CallCollectionRuntime(name.Text == "Закрыть" ? "shape_close" : "valid", shape);
          return Kind.Bool;
      }
      Fail(name, $"У типа «структура» нет метода «{name.Text}»");
      return Kind.Int32;
    }

    /// <summary>
    /// Order matters here. Filter-form arguments take precedence for the listed table methods, and
    /// projections come next. So Отобрать goes to FilterCollection only when HasFilterArgument is
    /// true. Those paths save the receiver themselves, which is why the Save comes afterwards.
    /// </summary>
    private Kind CallValueTableMember(Token name, Kind receiver) {
      RequireValueTableTarget(name);
      if (receiver == Kind.ValueTable && HasFilterArgument && name.Text is
        "Отобрать" or "Скопировать" or "Найти" or "УдалитьСтроки" or "ПопробоватьУдалитьСтроки" or "Количество")
        return FilterCollection(name, receiver, Kind.ValueRow);
      if (receiver == Kind.ValueTable && name.Text is "Отобрать" or "Преобразовать" or "Отсортировать" or "Сгруппировать")
        return ProjectSequence(name, receiver, Kind.ValueRow);
      Local collection = Save(receiver);
      if (receiver == Kind.ValueRow && name.Text == "Существует") {
        Expect(")");
        CallCollectionRuntime("valid", collection);
        return Kind.Bool;
      }
      // The second argument's type determines the cell tag. Получить returns that type, and
      // Установить returns Bool.
      if (receiver == Kind.ValueRow && name.Text is "Получить" or "Установить") {
        Local column = ReadCollectionArgument(Kind.String);
        Expect(",");
        Local value = ReadTableCellArgument();
        Expect(")");
        int valueTag = TableCellTag(value.Type);
        switch (name.Text) {
          case "Получить":
            CallCollectionRuntime("row_get", collection, column, SaveTag(valueTag), value);
            return value.Type;
          case "Установить":
            CallCollectionRuntime("row_set", collection, column, SaveTag(valueTag), value);
            return Kind.Bool;
        }
      }
      if (receiver == Kind.ValueTable) switch (name.Text) {
        case "Скопировать":
        case "Найти":
        case "УдалитьСтроки":
        case "ПопробоватьУдалитьСтроки":
          // These table methods need the filter form, so reaching this point means it was absent.
          Fail(Current, "Начните условие отбора с !:");
          return Kind.Int32;
        case "ДобавитьСтолбец": {
          Local column = ReadCollectionArgument(Kind.String);
          Expect(",");
          Local value = ReadTableCellArgument();
          Expect(")");
          CallCollectionRuntime("table_column", collection, column, SaveTag(TableCellTag(value.Type)), value);
          return Kind.Bool;
        }
        case "ДобавитьСтроку":
          Expect(")");
          CallCollectionRuntime("table_row", collection);
          return Kind.ValueRow;
        case "Получить": {
          Local row = ReadCollectionArgument(Kind.Int64);
          Expect(")");
          CallCollectionRuntime("table_at", collection, row);
          return Kind.ValueRow;
        }
        // Accepts either a row or an index. Any non-row operand is coerced to Int64 and removed by
        // position.
        case "УдалитьСтроку": {
          Token operand = Current;
          Kind operandType = Expression(0);
          if (operandType != Kind.ValueRow) {
            Coerce(operandType, Kind.Int64, operand);
            operandType = Kind.Int64;
          }
          Local operandValue = Save(operandType);
          Expect(")");
          CallCollectionRuntime(operandType == Kind.ValueRow ? "table_remove_row" : "table_remove_at",
            collection, operandValue);
          return Kind.Bool;
        }
        case "Сортировать":
          return SortValueTable(name, collection);
        case "Действителен":
        case "Количество":
        case "Закрыть":
        case "Удалить":
          Expect(")");
          // Закрыть and Удалить both close the table. Количество returns Int32 and the others
          // return Bool.
          CallCollectionRuntime(name.Text == "Количество" ? "table_count"
            : name.Text is "Закрыть" or "Удалить" ? "table_close"
            : "valid", collection);
          return name.Text == "Количество" ? Kind.Int32 : Kind.Bool;
      }
      Fail(name, $"У типа «{TypeName(receiver)}» нет метода «{name.Text}»");
      return Kind.Int32;
    }

    /// <summary>
    /// Emits the print routine (the error variant writes to the error stream). Windows is
    /// delegated. On ARM, libc write is called once with fd 2 or 1. The 32-bit length at offset 0
    /// is kept on the stack and compared with the returned count, so any partial write returns 1
    /// and only a full write returns 0.
    /// </summary>
    private void EmitPrint(StringBuilder program, bool errors = false) {
      string symbol = errors ? "_форт_печать_ошибки" : "_форт_печать";
      if (platform == Platform.Windows) {
        EmitWindowsPrint(program, symbol, errors);
        return;
      }

      if (ArmTarget) {
        EmitExternal(program, "write", "write");
        program.AppendLine($"""
                    функция {symbol}
                    начать_кадр
                    sp -= 16
                    x1 <- x0
                    w2 <- 32 [x1]
                    [sp] <- 32 w2
                    x1 += {StringHeaderSize}
                    w0 <- {(errors ? 2 : 1)}
                    вызов write
                    w9 <- 32 [sp]
                    если x0 == x9 .успех
                    w0 <- 1
                    прыжок .готово
                    .успех:
                    w0 <- 0
                    .готово:
                    sp += 16
                    закончить_кадр
                    возврат
                    конец_функции
                    """);
        return;
      }

      // Linux x86-64 path: raw `write` syscall (eax 1, encoded as bytes 0F 05) on fd 1, or fd 2
      // for errors. The byte count is the 32-bit value at offset 0 and the data starts after
      // StringHeaderSize. A result of -4 (EINTR) retries and a partial write loops on the rest.
      // Nothing left to write succeeds; a zero or negative result fails. Returns 0 on success, 1
      // on failure.
      program.AppendLine($$"""
                функция {{symbol}}
                rsp -= 8
                edx <- 32 [rdi]
                rsi <- rdi
                rsi += {{StringHeaderSize}}
                edi <- {{(errors ? 2 : 1)}}
                прыжок .остаток
                .запись:
                eax <- 1
                байты 0x0f, 0x05
                если_знак rax == -4 .запись
                если_знак rax <= 0 .сбой
                rsi += rax
                rdx -= rax
                .остаток:
                если rdx != 0 .запись
                eax <- 0
                прыжок .готово
                .сбой:
                eax <- 1
                .готово:
                rsp += 8
                возврат
                конец_функции
                """);
    }

    /// <summary>
    /// Declares the four kernel32 imports. For win64 they are reached through "_форт_api_"-prefixed
    /// symbols with вызов_импорта, and otherwise by direct call. Handle -11 or -12 selects standard
    /// output or error. WriteConsoleW takes its count from the string's offset 4 and data from the
    /// offset at 8. WriteFile sends the byte length at offset 0 after StringHeaderSize. [rsp+56]
    /// receives the count written, and [rsp+60] holds the requested count. The routine succeeds (0)
    /// only when the call returns non-zero and the two counts match.
    /// </summary>
    private void EmitWindowsPrint(StringBuilder program, string symbol, bool errors) {
      string[] imports = ["GetStdHandle", "GetConsoleMode", "WriteConsoleW", "WriteFile"];
      bool generic = target == "win64";
      foreach (string import in imports)
        EmitExternal(program, generic ? "_форт_api_" + import : import, import, generic ? "kernel32.dll" : null);
      string call = generic ? "вызов_импорта" : "вызов";
      string prefix = generic ? "_форт_api_" : "";

      // Text uses WriteConsoleW; redirected streams keep the byte representation of WriteFile.
      program.AppendLine($$"""
                функция {{symbol}}
                rsp -= 72
                раскрутка
                [rsp+40] <- 64 rcx
                ecx <- {{(errors ? -12 : -11)}}
                {{call}} {{prefix}}GetStdHandle
                [rsp+48] <- 64 rax
                rcx <- rax
                rdx <- rsp
                rdx += 56
                {{call}} {{prefix}}GetConsoleMode
                если eax == 0 .файл
                rdx <- 64 [rsp+40]
                r8d <- 32 [rdx+4]
                eax <- 32 [rdx+8]
                rdx += rax
                rcx <- 64 [rsp+48]
                r9 <- rsp
                r9 += 56
                rax <- 0
                [rsp+32] <- 64 rax
                [rsp+60] <- 32 r8d
                {{call}} {{prefix}}WriteConsoleW
                прыжок .проверка
                .файл:
                rdx <- 64 [rsp+40]
                r8d <- 32 [rdx]
                rdx += {{StringHeaderSize}}
                rcx <- 64 [rsp+48]
                r9 <- rsp
                r9 += 56
                rax <- 0
                [rsp+32] <- 64 rax
                [rsp+60] <- 32 r8d
                {{call}} {{prefix}}WriteFile
                .проверка:
                если eax == 0 .сбой
                eax <- 32 [rsp+56]
                r10d <- 32 [rsp+60]
                если eax != r10d .сбой
                eax <- 0
                прыжок .готово
                .сбой:
                eax <- 1
                .готово:
                rsp += 72
                возврат
                конец_функции
                """);
    }
  }
}
