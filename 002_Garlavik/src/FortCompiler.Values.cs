/*
 * Lowers parsed tokens into text instructions for a separate assembler. It covers literals,
 * fixed-point decimal arithmetic, division, string equality, procedure calls with positional and
 * named arguments, stack-slot locals, type reading and naming, type coercion, and the token
 * cursor. Each instruction goes through Emit, which appends a line to output and records the
 * current source position in procedurePositions, so the two grow in step. The shared cursor into
 * tokens is moved only forward, by Take, Expect, Identifier, ReadType and the named-argument check
 * in Call. Expressions leave their value in the accumulator register (Acc), use the scratch
 * register (Scratch) as the second operand, and are spilled to fresh 8-byte slots through Save.
 */
using System.Globalization;
using System.Text;

namespace Garlavik;

public static partial class FortCompiler
{
    private sealed partial class Lowering
    {
        /// <summary>
        /// Removes underscores, then picks the base from a lowercase prefix: "0x" gives 16, "0b"
        /// gives 2, anything else gives 10. Only the prefixed bases skip two characters before
        /// parsing. For example "0x1_F" becomes "0x1F" and yields magnitude 31, and "1_000" yields
        /// 1000. The returned digit string keeps its prefix, and a value too large for ulong is
        /// reported through Fail.
        /// </summary>
        private static (string Digits, ulong Magnitude) IntegerLiteral(Token token)
        {
            string digits = token.Text.Replace("_", "", StringComparison.Ordinal);
            int @base = digits.StartsWith("0x", StringComparison.Ordinal) ? 16
                      : digits.StartsWith("0b", StringComparison.Ordinal) ? 2 : 10;
            if (!Assembler.TryUnsigned(digits.AsSpan(@base == 10 ? 0 : 2), @base, out ulong magnitude))
            {
                Fail(token, "Литерал превышает размер число");
            }
            return (digits, magnitude);
        }

        /// <summary>
        /// Guards every use of the decimal type. It is reached from DecimalLiteral and from both
        /// spellings in ReadType, and it fails whenever ArmTarget is set.
        /// </summary>
        private void RequireDecimalTarget(Token token)
        {
            if (ArmTarget)
            {
                Fail(token, "Тип «дробное» доступен для x86-64");
            }
        }

        /// <summary>
        /// Turns a decimal literal into an integer scaled by 10^4 by joining the integer and
        /// fraction digits. For example "12.5" becomes fraction "5", padded to "5000", then
        /// "125000" is parsed to 125000. The method relies on the token text containing a dot.
        /// </summary>
        private long DecimalLiteral(Token token)
        {
            RequireDecimalTarget(token);
            string text = token.Text.Replace("_", "", StringComparison.Ordinal);
            int dot = text.IndexOf('.');
            string fraction = text[(dot + 1)..];
            // More than four fractional digits cannot be represented at this scale, so such
            // literals are rejected rather than rounded.
            if (fraction.Length > 4)
            {
                Fail(token, "В дробном литерале допускается до четырёх цифр после точки");
            }

            // NumberStyles.None accepts only digits, with no sign and no whitespace. An integer
            // part large enough to overflow long after the four padded digits are added fails
            // here.
            if (!long.TryParse(text[..dot] + fraction.PadRight(4, '0'),
                               NumberStyles.None, CultureInfo.InvariantCulture, out long value))
            {
                Fail(token, "Дробный литерал вне диапазона");
            }
            return value;
        }

        /// <summary>
        /// Emitted directly after a multiply, so the overflow flag it tests comes from that
        /// multiply.
        /// </summary>
        private void CheckDecimalRange()
        {
            // jno +2 ; ud2 — ловушка при переполнении.
            Emit("байты 0x71, 0x02, 0x0f, 0x0b");
        }

        /// <summary>
        /// Multiplies the chosen register by the decimal scale and traps on overflow. Coerce uses
        /// it with scratch=false after an integer has been widened to 64 bits. For example, the
        /// Int32 value 5 becomes 50000.
        /// </summary>
        private void ScaleDecimal(bool scratch)
        {
            Emit(scratch
                ? "байты 0x4d, 0x69, 0xd2, 0x10, 0x27, 0x00, 0x00"   // imul r10, r10, 10000
                : "байты 0x48, 0x69, 0xc0, 0x10, 0x27, 0x00, 0x00"); // imul rax, rax, 10000
            CheckDecimalRange();
        }

        /// <summary>
        /// On x86-64 the right operand (divisor) is expected in the accumulator and the left
        /// operand (dividend) in r10. The divisor moves to r11 and the dividend to rax, and the
        /// final idiv r11 leaves the quotient in rax. The ARM path returns early and ignores both
        /// operation and scaled.
        /// </summary>
        private void Divide(string operation, bool scaled)
        {
            if (ArmTarget)
            {
                Emit("слова 0xb5000040, 0xd4200000, 0xb100041f, 0x54000081"); // деление на ноль
                Emit("слова 0xeb0903e0, 0x54000067, 0xd4200000, 0x9ac00d20"); // INT64_MIN/-1
                return;
            }

            Emit("r11 <- rax");
            Emit("rax <- r10");
            // Unscaled division only sign-extends rax into rdx before idiv. For example, 7 / 2
            // leaves 3 in rax.
            if (!scaled)
            {
                Emit("байты 0x48, 0x99"); // cqo
            }
            else if (operation == "*")
            {
                Emit("байты 0x49, 0xf7, 0xeb"); // imul r11
                Emit($"r11d <- {DecimalScale}");
            }
            else
            {
                Emit($"r10d <- {DecimalScale}");
                Emit("байты 0x49, 0xf7, 0xea"); // imul r10
            }
            Emit("байты 0x49, 0xf7, 0xfb"); // idiv r11
        }

        /// <summary>
        /// Computes 0 − x through the scratch register and leaves the result in the accumulator.
        /// This clobbers the scratch register. Negative literals depend on it, because
        /// DecimalLiteral and IntegerLiteral parse no sign.
        /// </summary>
        private void Negate(Kind type)
        {
            Emit(Scratch(type) + " <- 0");
            Emit(Scratch(type) + " -= " + Acc(type));
            Emit(Acc(type) + " <- " + Scratch(type));
        }

        /// <summary>
        /// Compares two strings, left in scratch and right in the accumulator. Each is read as a
        /// pointer to a header whose first 32 bits hold a length, followed by the characters. Equal
        /// pointers jump straight to success, and unequal lengths jump to failure. Otherwise bytes
        /// are compared until the length reaches zero. For example, "ab" vs "ac" have equal
        /// lengths, match on 'a', and fail on the second byte. Both pointers are advanced in place.
        /// </summary>
        private void TextEquals(string success, string failure)
        {
            string left = Scratch(Kind.String), right = Acc(Kind.String);
            string leftCharacter = ArmTarget ? "w10" : "r8d";
            string rightCharacter = ArmTarget ? "w11" : "r9d";
            string length = ArmTarget ? "w12" : "r11d";
            string loop = Label();
            Emit($"если {left} == {right} {success}");
            Emit(length + " <- 32 [" + left + "]");
            Emit(rightCharacter + " <- 32 [" + right + "]");
            Emit($"если {length} != {rightCharacter} {failure}");
            Emit($"{left} += {StringHeaderSize}");
            Emit($"{right} += {StringHeaderSize}");
            Emit(loop + ":");
            Emit("если " + length + " == 0 " + success);
            Emit(leftCharacter + " <- 8 [" + left + "]");
            Emit(rightCharacter + " <- 8 [" + right + "]");
            Emit($"если {leftCharacter} != {rightCharacter} {failure}");
            Emit(left + " += 1");
            Emit(right + " += 1");
            Emit(length + " -= 1");
            Emit("прыжок " + loop);
            // Only the failure label is placed here, so control falls through into the failure
            // path. The caller must define the success label itself.
            Emit(failure + ":");
        }

        private void EmitStringConstant(string value)
        {
            Emit(Acc(Kind.String) + " <- &" + GetStringSymbol(value));
        }

        /// <summary>
        /// Interns string constants: the same text always reuses one symbol. New symbols are
        /// numbered by the dictionary's count, for example _форт_строка_0 and then _форт_строка_1.
        /// Entries are never removed, so the names stay unique.
        /// </summary>
        private string GetStringSymbol(string value)
        {
            if (!strings.TryGetValue(value, out string? symbol))
            {
                symbol = $"_форт_строка_{strings.Count}";
                strings.Add(value, symbol);
            }
            return symbol;
        }

        /// <summary>
        /// Turns a signed comparison into 0 or 1 in the boolean accumulator using a branch and two
        /// fresh labels.
        /// </summary>
        private void SetBool(string left, string op, string right)
        {
            string trueLabel = Label(), end = Label();
            Emit($"если_знак {left} {op} {right} {trueLabel}");
            Emit(Acc(Kind.Bool) + " <- 0");
            Emit("прыжок " + end);
            Emit(trueLabel + ":");
            Emit(Acc(Kind.Bool) + " <- 1");
            Emit(end + ":");
        }

        /// <summary>
        /// Compiles a call whose opening parenthesis has already been consumed; this method
        /// consumes the closing one. Built-ins are handled first. "сообщить" is compiled inline,
        /// converting a numeric argument to a string and returning Int32, while the other built-ins
        /// parse their own arguments in MemoryIntrinsic. User and library procedures are then
        /// matched argument by argument and dispatched by kind.
        /// </summary>
        private Kind Call(Token name)
        {
            if (IsBuiltin(name.Text))
            {
                if (name.Text != "сообщить")
                {
                    return MemoryIntrinsic(name);
                }
                Kind builtinArgument = Unwrap(Expression());
                if (IsNumber(builtinArgument))
                {
                    builtinArgument = ScalarToString(builtinArgument, name);
                }
                Require(builtinArgument, Kind.String, name);
                Expect(")");
                EmitPrintCall(name);
                return Kind.Int32;
            }

            Procedure procedure = ResolveProcedure(name);
            symbolCollector?.Call(procedure, name);

            // This standard-library procedure has its own lowering and skips the generic argument
            // matching below.
            if (procedure.Unit.Standard && procedure.Unit.Space == "Базовая.Числа" && procedure.Name.Text == "ПопробоватьЧисло32")
            {
                return CallTryInt32(name, procedure);
            }

            if (procedure.Generic != null)
            {
                return CallGeneric(name, procedure.Generic);
            }

            if (procedure.External)
            {
                RequireUnsafe(name);
            }

            // values is indexed by parameter position rather than by source order, so named
            // arguments land in their parameter's slot. specified marks which slots are filled so
            // that duplicates can be rejected.
            Local[] values = new Local[procedure.Parameters.Length];
            bool[] specified = new bool[values.Length];
            int count = 0;
            bool named = false;
            if (Current.Text != ")")
            {
                do
                {
                    Token start = Current;
                    // Checked before each argument, so an extra argument fails as soon as it
                    // starts.
                    if (count == values.Length)
                    {
                        Fail(start, $"Функция «{name.Text}» ожидает {procedure.Parameters.Length} аргументов");
                    }

                    int index = count;
                    // A named argument is an identifier followed by ":". The two tokens are
                    // skipped and the index becomes the parameter whose name matches. For example,
                    // with parameters a, b and c, the call f(1, c: 3, b: 2) fills indexes 0, 2 and
                    // 1.
                    if (Current.Form == Form.Identifier && tokens[cursor + 1].Text == ":")
                    {
                        named = true;
                        cursor += 2;
                        index = Array.FindIndex(procedure.Parameters, parameter => parameter.Name.Text == start.Text);
                        if (index < 0)
                        {
                            Fail(start, $"У функции «{name.Text}» нет параметра «{start.Text}»");
                        }
                        if (specified[index])
                        {
                            Fail(start, "Параметр «" + start.Text + "» указан дважды");
                        }
                    }
                    else if (named)
                    {
                        Fail(start, "Позиционные аргументы должны идти перед именованными");
                    }

                    // Each argument is evaluated into the accumulator, coerced to the parameter
                    // type and saved to its own slot right away. Evaluation therefore follows
                    // source order, and the next argument cannot overwrite an earlier one.
                    Kind actual = Expression(), expected = procedure.Parameters[index].Type;
                    if (procedure.Unit.Standard && procedure.Unit.Space == "Базовая.Консоль"
                        && procedure.Name.Text == "сообщить" && index == 0)
                    {
                        actual = Unwrap(actual);
                        if (IsNumber(actual))
                        {
                            actual = ScalarToString(actual, name);
                        }
                    }
                    // For the fort_db_bind_date adapter, a date passed as the third parameter is
                    // saved as a 64-bit value and passed through FormatDate before coercion.
                    if (index == 2 && actual == Kind.Date
                        && procedure.Adapter?.Function == "fort_db_bind_date")
                    {
                        actual = FormatDate(name, Save(Kind.Int64), 1);
                    }
                    Coerce(actual, expected, start);
                    values[index] = Save(expected);
                    specified[index] = true;
                    count++;
                }
                while (Take(","));
            }
            Expect(")");

            // Duplicates are rejected and the count is capped, so reaching the full count means
            // every parameter received exactly one argument.
            if (count != values.Length)
            {
                Fail(name, $"Функция «{name.Text}» ожидает {procedure.Parameters.Length} аргументов");
            }

            // Dispatch order is hosted, then native adapter, then standard intrinsic, then an
            // ordinary call. The first kind the procedure has decides the path.
            if (procedure.Hosted is { } hosted)
            {
                EmitHostedCall(name, procedure, hosted, values.ToList());
                return procedure.Result;
            }

            if (procedure.Adapter is { } adapter)
            {
                EmitNativeAdapterCall(name, procedure, adapter, values.ToList());
                return procedure.Result;
            }

            if (procedure.Intrinsic is { } primitive)
            {
                EmitStandardIntrinsic(primitive, name, values.ToList());
                return procedure.Result;
            }

            CallOrdinary(procedure, values.ToList());
            return procedure.Result;
        }

        private void CallOrdinary(Procedure procedure, List<Local> values)
        {
            // usedLibrary.Add returns true only the first time, so each standard-library procedure
            // is queued for emission once, however many calls it has.
            if (procedure.Unit.Standard && usedLibrary.Add(procedure.Symbol))
            {
                pendingLibrary.Enqueue(procedure);
            }
            LoadArguments(procedure, values);
            Emit((procedure.Library is null ? "вызов" : "вызов_импорта") + " " + procedure.Symbol);
            // When exceptionAbi is set, a pending-exception check follows only calls to procedures
            // that are neither external nor standard.
            if (exceptionAbi && !procedure.External && !procedure.Unit.Standard)
            {
                CheckException();
            }
        }

        private void LoadArguments(Procedure procedure, List<Local> values) =>
            LoadArguments(procedure.Parameters, values);

        /// <summary>
        /// Layout assigns each parameter either a register or a stack offset. values must have at
        /// least as many entries as there are arguments. A register argument is loaded directly. A
        /// stack argument is loaded into scratch, the local's slot is set to the argument offset,
        /// and then the value is stored there.
        /// </summary>
        private void LoadArguments(Parameter[] parameters, IReadOnlyList<Local> values)
        {
            Argument[] arguments = Layout(parameters).Arguments;
            for (int index = 0; index < arguments.Length; index++)
            {
                Local value = values[index];
                Argument argument = arguments[index];
                if (argument.Register is { } register)
                {
                    Load(value, register);
                }
                else
                {
                    string scratch = Scratch(value.Type);
                    Load(value, scratch);
                    value.Slot = argument.Offset;
                    Store(value, scratch);
                }
            }
        }

        /// <summary>
        /// Adds the name only to the scope returned by Peek. A duplicate within the same block
        /// fails, but an outer block's name of the same spelling is not checked. A slot is
        /// allocated even when the declaration fails.
        /// </summary>
        private Local Declare(Token name, Kind type, bool canAssign = false)
        {
            var local = Allocate(type, canAssign);
            if (!scopes.Peek().TryAdd(name.Text, local))
            {
                Fail(name, "Имя «" + name.Text + "» уже объявлено в текущем блоке");
            }
            return local;
        }

        private Local Find(Token name)
        {
            if (TryFind(name, out Local local))
            {
                return local;
            }
            Fail(name, "Переменная не объявлена в текущей области: «" + name.Text + "»");
            // Only reached if Fail returns; it gives the method a return path.
            return default;
        }

        /// <summary>
        /// Searches scopes in enumeration order and takes the first match. Only if no scope holds
        /// the name does it fall back to module globals visible from here, returning the global's
        /// storage.
        /// </summary>
        private bool TryFind(Token name, out Local local)
        {
            foreach (var scope in scopes)
            {
                if (scope.TryGetValue(name.Text, out local))
                {
                    return true;
                }
            }
            var global = FindModuleMember(name, globals, variable => (variable.Unit, variable.Access),
                null);
            if (global is not null)
            {
                local = global.Storage;
                return true;
            }
            local = default;
            return false;
        }

        /// <summary>
        /// Looks one token ahead: an identifier followed by "." or "[" starts a member call only
        /// when the identifier resolves to a known variable.
        /// </summary>
        private bool StartsMemberCall() =>
            Current.Form is Form.Identifier && tokens[cursor + 1].Text is "." or "["
            && TryFind(Current, out _);

        /// <summary>
        /// Every local takes 8 bytes whatever its type. nextSlot only grows here, and peakSlot
        /// keeps the maximum so that the frame size can cover all slots.
        /// </summary>
        private Local Allocate(Kind type, bool canAssign = false)
        {
            var local = new Local(nextSlot, type, canAssign, null, null, false, false);
            nextSlot += 8;
            peakSlot = Math.Max(peakSlot, nextSlot);
            return local;
        }

        /// <summary>
        /// Stack locals are loaded from Stack plus their slot at the width Bits gives for the type.
        /// Globals are addressed through x12 or r11, which this clobbers.
        /// </summary>
        private void Load(Local local, string register)
        {
            if (local.Global is null)
            {
                Emit($"{register} <- {Bits(local.Type)} [{Stack}+{local.Slot}]");
                return;
            }
            string address = ArmTarget ? "x12" : "r11";
            Emit(address + " <- &" + local.Global);
            Emit($"{register} <- {Bits(local.Type)} [{address}]");
            // For a WideNumber global, a loaded value of 3 is replaced by the global's address
            // plus 8, with 2 OR-ed in.
            if (local.WideNumber)
            {
                string pack = Label();
                Emit("если " + register + " != 3 " + pack);
                Emit(register + " <- " + address);
                Emit(register + " += 8");
                Emit(register + " |= 2");
                Emit(pack + ":");
            }
            // A global with a default string treats a loaded 0 as unset and substitutes the
            // default string's address.
            if (local.DefaultString is null)
            {
                return;
            }
            string defaulted = Label();
            Emit("если " + register + " != 0 " + defaulted);
            Emit(register + " <- &" + local.DefaultString);
            // The digit flag is OR-ed in using whichever of the accumulator or scratch registers
            // is not the target, so that other register is clobbered.
            if (local.DefaultIsDigit)
            {
                string digit = register == Scratch(local.Type) ? Acc(local.Type) : Scratch(local.Type);
                Emit(digit + " <- 1");
                Emit(register + " |= " + digit);
            }
            Emit(defaulted + ":");
        }

        /// <summary>
        /// Mirrors Load without the wide-number or default handling. Globals again go through x12
        /// or r11.
        /// </summary>
        private void Store(Local local, string register)
        {
            if (local.Global is null)
            {
                Emit($"[{Stack}+{local.Slot}] <- {Bits(local.Type)} {register}");
                return;
            }
            string address = ArmTarget ? "x12" : "r11";
            Emit(address + " <- &" + local.Global);
            Emit($"[{address}] <- {Bits(local.Type)} {register}");
        }

        /// <summary>
        /// Spills the accumulator into a freshly allocated slot and returns that slot for a later
        /// Load.
        /// </summary>
        private Local Save(Kind type)
        {
            Local local = Allocate(type, false);
            Store(local, Acc(type));
            return local;
        }

        /// <summary>
        /// A higher number binds tighter. For example, in a + b * c the * (6) is applied before the
        /// + (5). Non-operators return 0, which ends an operator loop.
        /// </summary>
        private static int Priority(string op) => op switch
        {
            "или" => 1,
            "и" => 2,
            "==" or "!=" => 3,
            "<=" or ">=" or "<" or ">" => 4,
            "+" or "-" => 5,
            "*" or "/" => 6,
            _ => 0
        };

        /// <summary>
        /// Consumes the type's first token before inspecting it. A bare "число" is the general
        /// Number, while "&lt;д&gt;", "&lt;64&gt;" and "&lt;32&gt;" pick the fixed kinds. Both
        /// decimal spellings check the target.
        /// </summary>
        private Kind ReadType(int depth = 0)
        {
            Token token = Current; cursor++;
            if (token.Text == "число")
            {
                if (!Take("<"))
                {
                    return Kind.Number;
                }
                if (Take("д"))
                {
                    Expect(">");
                    RequireDecimalTarget(token);
                    return Kind.Decimal;
                }
                if (Take("64"))
                {
                    Expect(">");
                    return Kind.Int64;
                }

                if (!Take("32"))
                {
                    Fail(Current, "Ожидается число<32>, число<64> или число<д>");
                }
                Expect(">");
                return Kind.Int32;
            }
            if (token.Text == "дробное")
            {
                RequireDecimalTarget(token);
                return Kind.Decimal;
            }
            if (token.Text == "пусто")
            {
                return Kind.Empty;
            }
            if (token.Text == "дата")
            {
                return RequireDateTarget(token);
            }
            if (token.Text == "результат")
            {
                return ReadResultType(token, depth);
            }

            if (token.Text is "массив" or "соответствие" or "фиксМассив")
            {
                // Collection types recurse through ReadCollectionType, and this cap of 32 levels
                // bounds that recursion.
                if (depth >= 32)
                {
                    Fail(token, "Тип коллекции вложен более чем на 32 уровня");
                }

                CollectionShape shape = token.Text switch
                {
                    "фиксМассив" => CollectionShape.FixedArray,
                    "соответствие" => CollectionShape.Map,
                    _ => CollectionShape.List
                };
                return ReadCollectionType(token, shape, depth);
            }

            // Any name that is not built in is resolved as a module type.
            return token.Text switch
            {
                "булево" => Kind.Bool,
                "строка" => Kind.String,
                "адрес" => Kind.Address,
                "поток" => Kind.Stream,
                "сокет" => Kind.Socket,
                "задача" => Kind.Task,
                "сокет_udp" => Kind.UdpSocket,
                "датаграмма" => Kind.Datagram,
                "сеанс_tls" => Kind.Tls,
                "таблица_значений" => Kind.ValueTable,
                "строка_таблицы" => Kind.ValueRow,
                "символ" => Kind.Symbol,
                "структура" => Kind.Structure,
                "тензор" => Kind.Tensor,
                "модель" => Kind.Model,
                "соединение_бд" => Kind.Database,
                "запрос_бд" => Kind.Query,
                "буфер_байтов" => Kind.ByteBuffer,
                "объект_python" => Kind.PythonObject,
                "процесс" => Kind.NativeProcess,
                "канал" => Kind.ProcessChannel,
                "последовательный_порт" => Kind.SerialPort,
                "список_портов" => Kind.SerialPortList,
                "usb_устройство" => Kind.UsbDevice,
                "список_usb" => Kind.UsbList,
                "действие" => Kind.Worker,
                "действие_списка" => Kind.ListWorker,
                "действие_словаря" => Kind.MapWorker,
                "действие_потока" => Kind.StreamWorker,
                "действие_сокета" => Kind.SocketWorker,
                _ => ReadModuleTypeReference(token)
            };
        }

        /// <summary>
        /// Looks ahead without consuming tokens. It matches a type word followed directly by "(",
        /// or by "&lt;", a number or "д", "&gt;" and then "(". Only the longer pattern checks that
        /// the array bound holds.
        /// </summary>
        private bool IsNumericConversion() =>
            tokens[cursor + 1].Text == "(" ||
            (tokens[cursor + 1].Text == "<" && cursor + 4 < tokens.Length
             && (tokens[cursor + 2].Form == Form.Number || tokens[cursor + 2].Text == "д")
             && tokens[cursor + 3].Text == ">" && tokens[cursor + 4].Text == "(");

        /// <summary>
        /// The reverse of ReadType, used in messages. Result and optional types are named
        /// recursively from their element type, and anything left over is treated as a collection.
        /// </summary>
        private string TypeName(Kind type) => type switch
        {
            Kind.Int32 => "число<32>",
            Kind.Int64 => "число<64>",
            Kind.Decimal => "число<д>",
            Kind.Number => "число",
            Kind.Empty => "пусто",
            Kind.Bool => "булево",
            Kind.String => "строка",
            Kind.Address => "адрес",
            Kind.Date => "дата",
            Kind.Stream => "поток",
            Kind.Socket => "сокет",
            Kind.Task => "задача",
            Kind.UdpSocket => "сокет_udp",
            Kind.Datagram => "датаграмма",
            Kind.Tls => "сеанс_tls",
            Kind.ValueTable => "таблица_значений",
            Kind.ValueRow => "строка_таблицы",
            Kind.Symbol => "символ",
            Kind.Structure => "структура",
            Kind.Void => "без результата",
            Kind.StructureField => "значение поля структуры",
            Kind.Tensor => "тензор",
            Kind.Model => "модель",
            Kind.Database => "соединение_бд",
            Kind.Query => "запрос_бд",
            Kind.ByteBuffer => "буфер_байтов",
            Kind.PythonObject => "объект_python",
            Kind.NativeProcess => "процесс",
            Kind.ProcessChannel => "канал",
            Kind.SerialPort => "последовательный_порт",
            Kind.SerialPortList => "список_портов",
            Kind.UsbDevice => "usb_устройство",
            Kind.UsbList => "список_usb",
            Kind.Worker => "действие",
            Kind.ListWorker => "действие_списка",
            Kind.MapWorker => "действие_словаря",
            Kind.StreamWorker => "действие_потока",
            Kind.SocketWorker => "действие_сокета",
            _ when IsResult(type) => "результат<" + TypeName(ResultElement(type)) + ">",
            _ when IsOptional(type) => TypeName(OptionalElement(type)) + " или пусто",
            _ => CollectionTypeName(type)
        };

        /// <summary>
        /// Throws directly instead of calling Fail so that it can attach code FT0001, both type
        /// names, and a span from the token's column to at least one character past it.
        /// </summary>
        private void Require(Kind actual, Kind expected, Token location)
        {
            if (actual != expected)
            {
                string expectedName = TypeName(expected), actualName = TypeName(actual);
                throw new CompilationException(
                    $"Ожидается тип «{expectedName}», получен «{actualName}»",
                    location.Source, location.Line, location.Column)
                {
                    Code = "FT0001",
                    EndLine = location.Line,
                    EndColumn = location.Column + Math.Max(1, location.Text.Length),
                    ExpectedType = expectedName,
                    ActualType = actualName
                };
            }
        }

        /// <summary>
        /// Converts the value in the accumulator from actual to expected, emitting code only when
        /// needed. An exact match, or Empty passed where an optional is expected, emits nothing.
        /// The branch order matters: structure fields are handled first, then the general Number in
        /// each direction, then Int32/Int64, then integer to decimal. Every other pair goes to
        /// Require and fails.
        /// </summary>
        private void Coerce(Kind actual, Kind expected, Token location)
        {
            if (actual == expected || actual == Kind.Empty && IsOptional(expected))
            {
                return;
            }

            actual = Unwrap(actual);
            if (actual == Kind.StructureField)
            {
                CoerceStructureField(expected, location);
                return;
            }
            if (expected == Kind.Number && IsNumber(actual))
            {
                PackNumber(actual, location);
            }
            else if (actual == Kind.Number && IsNumber(expected))
            {
                // Narrowing from the general Number calls the runtime. Int32 also needs a range
                // check, because the exact conversion produces a 64-bit integer.
                EmitNumberCall(expected == Kind.Decimal ? "decimal" : "integer_exact", location);
                if (expected == Kind.Int32)
                {
                    CheckInt32Range();
                }
            }
            else if (actual == Kind.Int32 && expected == Kind.Int64)
            {
                Widen();
            }
            else if (actual == Kind.Int64 && expected == Kind.Int32)
            {
                CheckInt32Range();
            }
            else if (expected == Kind.Decimal && actual is Kind.Int32 or Kind.Int64)
            {
                if (actual == Kind.Int32)
                {
                    Widen();
                }
                ScaleDecimal(false);
            }
            else
            {
                Require(actual, expected, location);
            }
        }

        /// <summary>
        /// Emits a fixed target-specific sequence wherever a 64-bit value must fit in Int32: after
        /// Int64 to Int32 and after the exact Number conversion.
        /// </summary>
        private void CheckInt32Range()
        {
            if (ArmTarget)
            {
                Emit("слова 0x93407c10, 0xeb10001f, 0x54000040, 0xd4200000");
            }
            else
            {
                Emit("байты 0x48, 0x63, 0xd0, 0x48, 0x39, 0xc2, 0x74, 0x02, 0x0f, 0x0b");
            }
        }

        /// <summary>
        /// Emits fixed target-specific encodings. Coerce calls it for Int32 to Int64 and before
        /// scaling to a decimal. As in ScaleDecimal, the scratch flag chooses between two
        /// encodings.
        /// </summary>
        private void Widen(bool scratch = false)
        {
            if (ArmTarget)
            {
                Emit(scratch ? "слова 0x93407d29" : "слова 0x93407c00");
            }
            else
            {
                Emit(scratch ? "байты 0x4d, 0x63, 0xd2" : "байты 0x48, 0x63, 0xc0");
            }
        }

        private static void RequireNumeric(Kind actual, Token location)
        {
            if (!IsNumber(actual))
            {
                Fail(location, "Оператор «" + location.Text + "» требует число");
            }
        }

        /// <summary>
        /// Built-ins are compiled by Call itself, and Identifier rejects these names as
        /// declarations.
        /// </summary>
        private static bool IsBuiltin(string name) =>
            name is "сообщить" or "смещение" or "читать32" or "читать64" or "писать32" or "писать64" or "адрес" or "адрес_utf8" or "адрес_utf16" or "адрес_функции";

        /// <summary>
        /// Uses the invariant culture so that emitted numbers do not depend on the machine's
        /// locale.
        /// </summary>
        private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Pre-increments, so labels start at .форт_1 and are never reused within one lowering.
        /// </summary>
        private string Label() => $".форт_{++labels}";

        /// <summary>
        /// Adds exactly one position entry per emitted line, so procedurePositions indexes match
        /// the emitted instruction lines.
        /// </summary>
        private void Emit(string instruction)
        {
            output.AppendLine(instruction);
            procedurePositions.Add(new SourcePosition(
                sourceLocation.Source, sourceLocation.Line, sourceLocation.Column));
        }

        private Token Current => tokens[cursor];

        private bool StartsModuleVariable() =>
            IsAccessibility(Current.Text) && tokens[cursor + 1].Text is "переменная" or "кон";

        private static bool IsNativeModifier(string text) =>
            text is "открытая" or "открытый" or "внешняя" or "внешний";

        /// <summary>
        /// Advances past the current token only when its text matches, which makes optional syntax
        /// cheap to test.
        /// </summary>
        private bool Take(string text)
        {
            if (Current.Text != text)
            {
                return false;
            }
            cursor++;
            return true;
        }

        private void Expect(string text)
        {
            if (!Take(text))
            {
                Fail(Current, "Ожидается «" + text + "»");
            }
        }

        /// <summary>
        /// Comparing the current token's line with the previous one lets a newline end a statement.
        /// Two statements on one line still need ";".
        /// </summary>
        private void EndStatement()
        {
            // Команду завершает «;», конец текста или блока, метка ветви либо перевод строки
            if (Take(";") || Current.Form == Form.End || Current.Text == "}" || BranchMarker(Current.Text)
                || Current.Line > tokens[cursor - 1].Line)
            {
                return;
            }
            Fail(Current, "Разделите команды переводом строки или «;»");
        }

        /// <summary>
        /// Accepts only identifiers that are not built-ins, accessibility words, keywords or type
        /// names, so declarations cannot shadow syntax.
        /// </summary>
        private Token Identifier()
        {
            var token = Current;
            if (token.Form != Form.Identifier || IsBuiltin(token.Text) || IsAccessibility(token.Text) || token.Text is
                "функция" or "внешняя" or "каждого" or "вернуть" or "вариант" or "процесс" or "тип" or "кон" or "для" or "пространство" or "прервать_все" or
                "использовать" or "буфер_байтов" or "соответствие" or "открытая" or "прервать" or "действие" or "из" or "не" or "по" or "небезопасно" or
                "булево" or "строка" or "символ" or "истина" or "тензор" or "модель" or "задача" or "переменная" or "подключить" or "список_usb" or "фиксМассив" or
                "если" or "пока" or "ложь" or "иначе" or "выбор" or "когда" or "пусто" or "канал" or "поток" or "сокет" or "иначеЕсли" or "запрос_бд" or
                "структура" or "соединение_бд" or "объект_python" or "список_портов" or "последовательный_порт" or "usb_устройство" or
                "строка_таблицы" or "таблица_значений" or "действие_словаря" or "действие_списка" or "действие_потока" or "действие_сокета")
            {
                Fail(token, "Ожидается имя");
            }
            cursor++;
            return token;
        }

        /// <summary>
        /// Drops the first and last characters as the quotes and expands the six supported escapes.
        /// Any other character after a backslash throws, reporting a column offset by its index
        /// within the body.
        /// </summary>
        private static string ReadString(Token token)
        {
            var builder = new StringBuilder();
            var body = token.Text.AsSpan(1, token.Text.Length - 2);
            for (int index = 0; index < body.Length; index++)
            {
                char current = body[index];
                if (current == '\\')
                {
                    current = body[++index] switch
                    {
                        'n' => '\n', 'r' => '\r', 't' => '\t',
                        '"' => '"', '\\' => '\\', '\'' => '\'',
                        var invalid => throw new CompilationException(
                            $"Неизвестная последовательность «\\{invalid}»",
                            token.Source, token.Line, token.Column + index)
                    };
                }
                builder.Append(current);
            }
            return builder.ToString();
        }
    }
}
