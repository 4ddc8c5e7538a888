/*
 * Lowers typed operations into instruction text for the Garlavik compiler: number arithmetic and
 * comparison through a numeric runtime call, optional values and their equality, structure-field
 * and collection path reads and writes, and the result type with its constructor and methods. Most
 * emitters expect the current value in rax, park operands in stack slots through Save, and pass
 * slot locals to `_форт_rt_` runtime functions through CallCollectionRuntime or CallFieldRuntime.
 * Kinds carry wrapper information in their numeric value: results sit from ResultOffset and
 * optionals from OptionalOffset. Parsing helpers advance the shared token cursor, while the
 * lookahead helpers only scan. Lowering also sets flags and counters (fieldCacheCount,
 * usesFieldPath, hostedGroups) that the later data emitters read, so those emitters must run after
 * all expressions are lowered.
 */
using System.Globalization;
using System.Text;

namespace Garlavik;

public static partial class FortCompiler
{
    private sealed partial class Lowering
    {
        /// <summary>
        /// The right operand must already be in rax with type rightType, and the left one in the
        /// stack local left; both are checked as numeric and converted to Number before the call.
        /// </summary>
        private Kind EmitNumberOperation(
            Local left, Kind rightType, Token operation)
        {
            RequireNumeric(left.Type, operation);
            RequireNumeric(rightType, operation);
            Coerce(rightType, Kind.Number, operation);
            // The right value is parked first because loading and converting the left operand
            // reuses the accumulator.
            var right = Save(Kind.Number);
            Load(left, Acc(left.Type));
            Coerce(left.Type, Kind.Number, operation);
            var msvc = platform == Platform.Windows;
            // The second and third runtime arguments go in rdx and r8d on Windows and in rsi and
            // edx elsewhere, following the x64 calling conventions of each platform; the first
            // argument is the accumulator loaded above.
            Load(right, msvc ? "rdx" : "rsi");
            // Codes 31 to 44 are comparisons and 51 to 62 are arithmetic; the return type depends
            // on this split.
            var code = operation.Text switch
            {
                "==" => 31,
                "!=" => 32,
                "<" => 41,
                "<=" => 42,
                ">" => 43,
                ">=" => 44,
                "+" => 51,
                "-" => 52,
                "*" => 61,
                "/" => 62,
                _ => throw new InvalidOperationException(operation.Text),
            };
            Emit($"{(msvc ? "r8d" : "edx")} <- {code}");
            EmitNumberCall("operation", operation);
            // For example, "<=" maps to 42 and yields Bool, while "*" maps to 61 and yields
            // Number.
            return code < 51 ? Kind.Bool : Kind.Number;
        }

        /// <summary>
        /// Any kind at or above OptionalOffset counts as optional, so Optional and OptionalElement
        /// only shift the kind by that offset and do no range checks.
        /// </summary>
        private static bool IsOptional(Kind kind)
        {
            return (int)kind >= OptionalOffset;
        }

        private static Kind Optional(Kind kind)
        {
            return (Kind)((int)kind + OptionalOffset);
        }

        private static Kind OptionalElement(Kind kind)
        {
            return (Kind)((int)kind - OptionalOffset);
        }

        /// <summary>
        /// Recognizes a condition of exactly three tokens, "x != пусто" or "пусто != x", and
        /// returns x only if it names a local that cannot be reassigned and has an optional type;
        /// any other shape returns null.
        /// </summary>
        private Local? PresenceGuard(int start, int end)
        {
            if (end - start != 3 || tokens[start + 1].Text != "!=")
            {
                return null;
            }

            // When neither side is "пусто", candidate stays the default token, whose form is not
            // Identifier, so the match fails.
            Token candidate = tokens[start + 2].Text == "пусто"
                ? tokens[start]
                : tokens[start].Text == "пусто"
                    ? tokens[start + 2]
                    : default;
            return candidate.Form == Form.Identifier
                && TryFind(candidate, out var local)
                && !local.CanAssign
                && IsOptional(local.Type)
                ? local
                : null;
        }

        /// <summary>
        /// A local found in presentLocals is read as its element type, and Unwrap emits the
        /// presence check and decoding; other locals keep their declared type.
        /// </summary>
        private Kind ReadPresentLocal(Local local)
        {
            return IsOptional(local.Type) && presentLocals.Contains(local)
                ? Unwrap(local.Type)
                : local.Type;
        }

        /// <summary>
        /// Expects the optional value in rax, where zero means absent. A non-zero value jumps past
        /// the inline byte sequence and is decoded; zero falls into that sequence.
        /// </summary>
        private Kind Unwrap(Kind kind)
        {
            if (!IsOptional(kind))
            {
                return kind;
            }

            var present = Label();
            Emit("если rax != 0 " + present);
            Emit("байты 0x0f, 0x0b");
            Emit(present + ":");
            DecodeOptional();
            return OptionalElement(kind);
        }

        /// <summary>
        /// Decodes a present optional in rax into its element: when bit 0 is set, the value is
        /// changed in place by the inline byte sequence; when bit 0 is clear, rax is a pointer and
        /// the 64-bit value it points to is loaded.
        /// </summary>
        private void DecodeOptional()
        {
            var scalar = Label();
            var done = Label();
            Emit("r11 <- rax");
            Emit("r11 &= 1");
            Emit("если r11 == 0 " + scalar);
            Emit("байты 0x48, 0xd1, 0xf8");
            Emit("прыжок " + done);
            Emit(scalar + ":");
            Emit("rax <- 64 [rax]");
            Emit(done + ":");
        }

        /// <summary>
        /// Emits "==" or "!=" between the previous left value and the right value in rax, where
        /// either side may be optional or the empty literal. Two absent values compare equal, one
        /// absent and one present compare unequal, and two present values are unwrapped and
        /// compared by element. The result is 0 or 1 in eax.
        /// </summary>
        private Kind OptionalEquality(
            Kind left, Kind right, Token operation, Local previous)
        {
            var presentFailed = Label();
            var equal = Label();
            var done = Label();
            var leftOptional = IsOptional(left);
            var rightOptional = IsOptional(right);
            var leftPresence = leftOptional || left == Kind.Empty;
            var rightPresence = rightOptional || right == Kind.Empty;
            // truth is the eax value for equal operands, so every path writes either truth or 1 -
            // truth.
            var truth = operation.Text == "==" ? 1 : 0;
            Load(previous, Scratch(left));
            // Comparing with the empty literal: if both sides can hold absence, the raw values are
            // compared directly; otherwise one side is never absent, so the answer is constant,
            // for example 0 for "x == пусто" with a non-optional x.
            if (left == Kind.Empty || right == Kind.Empty)
            {
                if (leftPresence && rightPresence)
                {
                    SetBool(Scratch(left), operation.Text, Acc(right));
                    return Kind.Bool;
                }

                Emit($"eax <- {1 - truth}");
                return Kind.Bool;
            }

            // Here r10 holds the left value and rax the right one. If left is absent, the operands
            // are equal only when right is also absent; if left is present, control reaches the
            // per-side checks below.
            if (leftOptional && rightOptional)
            {
                var rightPresent = Label();
                Emit("если r10 != 0 " + rightPresent);
                Emit("если rax == 0 " + equal);
                Emit("прыжок " + presentFailed);
                Emit(rightPresent + ":");
            }

            // From here on, an absent value on an optional side means the operands are unequal,
            // since the case where both are absent has already jumped to equal.
            if (leftOptional)
            {
                Emit("если r10 == 0 " + presentFailed);
            }

            if (rightOptional)
            {
                Emit("если rax == 0 " + presentFailed);
            }

            // Load clobbers rax, so the right value is saved before the left is reloaded and
            // unwrapped; the right is then reloaded from its slot and unwrapped the same way.
            var rightSlot = Save(right);
            Load(previous, Acc(left));
            left = Unwrap(left);
            var unwrappedRight = IsOptional(right) ? OptionalElement(right) : right;
            // A dynamically typed structure field takes the static type of the other side. Two
            // untyped fields are rejected, because neither side supplies a type.
            if (left == Kind.StructureField)
            {
                if (unwrappedRight == Kind.StructureField)
                {
                    Fail(operation, "Перед сравнением укажите тип хотя бы одного поля структуры");
                }

                Coerce(left, unwrappedRight, operation);
                left = unwrappedRight;
            }

            var leftSlot = Save(left);
            Load(rightSlot, Acc(right));
            right = Unwrap(right);
            if (right == Kind.StructureField)
            {
                Coerce(right, left, operation);
                right = left;
            }

            // When either side is Number, the comparison goes through the numeric runtime with the
            // operator forced to "==", so "!=" is decided by the truth value chosen at the end.
            if (left == Kind.Number || right == Kind.Number)
            {
                var numericComparison = operation with { Text = "==" };
                EmitNumberOperation(leftSlot, right, numericComparison);
                Emit("если eax != 0 " + equal);
                Emit("прыжок " + presentFailed);
            }
            else
            {
                Load(leftSlot, Scratch(left));
                // Mixed integer widths are compared as Int64, and integers against Decimal are
                // widened and scaled to Decimal, so equal values match at the same width.
                if (left == Kind.Int32 && right == Kind.Int64)
                {
                    Widen(true);
                    left = Kind.Int64;
                }
                else
                {
                    if (right == Kind.Decimal && left is Kind.Int32 or Kind.Int64)
                    {
                        if (left == Kind.Int32)
                        {
                            Widen(true);
                        }

                        ScaleDecimal(true);
                        left = Kind.Decimal;
                    }
                    else
                    {
                        Coerce(right, left, operation);
                    }
                }

                // Strings are compared by content through TextEquals; other kinds compare the two
                // registers directly.
                if (left == Kind.String)
                {
                    TextEquals(equal, Label());
                    Emit("прыжок " + presentFailed);
                }
                else
                {
                    Emit($"если {Scratch(left)} == {Acc(left)} {equal}");
                    Emit("прыжок " + presentFailed);
                }
            }

            Emit(equal + ":");
            Emit($"eax <- {truth}");
            Emit("прыжок " + done);
            Emit(presentFailed + ":");
            Emit($"eax <- {1 - truth}");
            Emit(done + ":");
            return Kind.Bool;
        }

        /// <summary>
        /// Matches exactly eight tokens of the form `s.Вставить("name", literal)` where s resolves
        /// to the local fresh, and returns that structure with the unquoted field name. Any other
        /// shape, or a null fresh, gives null.
        /// </summary>
        private (Local Structure, string Name)? FirstFieldGuard(
            int start, int end, Local? fresh)
        {
            return fresh is {} structure
                && end - start == 8
                && tokens[start].Form == Form.Identifier
                && tokens[start + 1].Text == "."
                && tokens[start + 2].Text == "Вставить"
                && tokens[start + 3].Text == "("
                && tokens[start + 4].Form == Form.String
                && tokens[start + 5].Text == ","
                && tokens[start + 6].Form is (Form.String or Form.Number or Form.Date or Form.Temporal or Form.Binary)
                && tokens[start + 7].Text == ")"
                && Find(tokens[start]) == structure
                    ? (structure, ReadString(tokens[start + 4]))
                    : null;
        }

        /// <summary>
        /// Reserves one 8-byte, 8-aligned data slot per field cache handed out by FieldSite. It has
        /// to run after lowering, because each emitted `_форт_кеш_поля_N` reference needs its
        /// label.
        /// </summary>
        private void EmitFieldCaches(StringBuilder program)
        {
            if (fieldCacheCount == 0)
            {
                return;
            }

            program.AppendLine("данные\nровно 8");
            for (var i = 0; i < fieldCacheCount; i++)
            {
                program.AppendLine($"_форт_кеш_поля_{i}:\nрезерв 8");
            }
        }

        /// <summary>
        /// A field name that is only known at run time gets no site. A direct site is the constant
        /// 1 held in a stack slot, and any other site is the address of a new cache slot;
        /// fieldCacheCount numbers these from zero.
        /// </summary>
        private Local? FieldSite(bool constantName, bool direct = false)
        {
            if (!constantName)
            {
                return null;
            }

            if (direct)
            {
                Emit("rax <- 1");
                return Save(Kind.Int64);
            }

            Emit($"rax <- &_форт_кеш_поля_{fieldCacheCount++}");
            return Save(Kind.Address);
        }

        /// <summary>
        /// With a site, the call goes to the "_site" variant of the runtime function, with the site
        /// appended as the last argument; without one, the plain function is called.
        /// </summary>
        private void CallFieldRuntime(
            string operation, Local? site, IReadOnlyList<Local> arguments)
        {
            if (site is {} cached)
            {
                CallCollectionRuntime(
                    operation + "_site", [..arguments, cached], "_форт_rt_");
                return;
            }

            CallCollectionRuntime(operation, arguments, "_форт_rt_");
        }

        /// <summary>
        /// Lowers one bracket or dot step on the value in rax. A structure field goes to
        /// DynamicFieldIndex, a structure goes through the shape runtime, and a list or map goes
        /// through the collection runtime. A read returns an optional of the element type; a write
        /// with "=", "+=" or "-=" returns Bool.
        /// </summary>
        private Kind CollectionIndex(
            Kind kind,
            Token location,
            bool assignment,
            bool field,
            bool strictWrite,
            string? directField)
        {
            if (kind == Kind.StructureField)
            {
                return DynamicFieldIndex(location, assignment, field, strictWrite);
            }
            if (kind == Kind.Structure)
            {
                RequireValueTableTarget(location);
                var structure = Save(kind);
                // The name is constant for dot access, or for a string literal followed directly
                // by "]", as in s["a"]; only then can a cache site be used.
                var constantName = field || Current.Form == Form.String && tokens[cursor + 1].Text == "]";
                var direct = directField != null
                    && constantName
                    && directField == (field ? Current.Text : ReadString(Current));
                var name = ReadIndexKey(Kind.String, field);
                var site = FieldSite(constantName, direct);
                var structurePath = TakePathOperator(assignment);
                if (structurePath is not {} structureOperation)
                {
                    CallFieldRuntime("shape_read", site, [structure, name]);
                    return Optional(Kind.StructureField);
                }
                Local fieldValue;
                // A compound operator reads the current field, checks that it exists, and combines
                // it as a number, so s.n += 1 stores a Number whatever the field held before.
                if (structureOperation.Text == "=")
                {
                    fieldValue = Save(Expression());
                }
                else
                {
                    CallFieldRuntime("shape_read", site, [structure, name]);
                    EmitCompoundPathValue(Kind.StructureField, location, structureOperation);
                    fieldValue = Save(Kind.Number);
                }
                WriteStructureField(structure, name, fieldValue, site);
                CheckPathWrite(strictWrite, location);
                return Kind.Bool;
            }
            // Collection kinds occupy the range from FirstCollectionType up to ResultOffset and
            // index collectionTypes by their offset from that start.
            if (kind < (Kind)FirstCollectionType || kind >= (Kind)ResultOffset)
            {
                Fail(location, "Квадратные скобки требуют массив или соответствие");
            }
            RequireGenericTarget(location);
            var collection = collectionTypes[(int)kind - FirstCollectionType];
            var map = collection.Shape == CollectionShape.Map;
            var container = Save(kind);
            if (field && (!map || collection.KeyOrElement != Kind.String))
            {
                Fail(location, "Доступ к ключу через точку требует соответствие со строковыми ключами");
            }
            var key = ReadIndexKey(map ? collection.KeyOrElement : Kind.Int64, field);
            // Runtime names are built from shape and key type: a map with String keys uses
            // text_map_optional and text_map_write, another map uses map_, and a list uses
            // list_optional and list_set.
            var prefix = map
                ? collection.KeyOrElement == Kind.String ? "text_map_" : "map_"
                : "list_";
            var suffix = map ? "write" : "set";
            var operation = TakePathOperator(assignment);
            if (operation is not {} path)
            {
                CallCollectionRuntime(prefix + "optional", [container, key], "_форт_rt_");
                return Optional(collection.Value);
            }
            Local value;
            if (path.Text == "=")
            {
                value = ReadCollectionArgument(collection.Value);
            }
            else
            {
                CallCollectionRuntime(prefix + "optional", [container, key], "_форт_rt_");
                EmitCompoundPathValue(collection.Value, location, path);
                value = Save(collection.Value);
            }
            CallCollectionRuntime(prefix + suffix, [container, key, value], "_форт_rt_");
            CheckPathWrite(strictWrite, location);
            return Kind.Bool;
        }

        /// <summary>
        /// For dot access the following identifier becomes a string constant, and no "]" is
        /// expected; otherwise the key expression is read as the given type and must be followed by
        /// "]".
        /// </summary>
        private Local ReadIndexKey(Kind key, bool field)
        {
            if (field)
            {
                EmitStringConstant(Identifier().Text);
                return Save(Kind.String);
            }
            var value = ReadCollectionArgument(key);
            Expect("]");
            return value;
        }

        /// <summary>
        /// Every access on an untyped structure field goes through field_path. A read passes a null
        /// value address, an assignment passes the address of a tagged value record, and a compound
        /// assignment calls field_path once to read and again to write. The type catalog is passed
        /// each time so the runtime can check kinds.
        /// </summary>
        private Kind DynamicFieldIndex(Token location, bool assignment, bool field, bool strictWrite)
        {
            RequireValueTableTarget(location);
            var structure = Save(Kind.StructureField);
            // As in CollectionIndex, the name counts as constant for dot access or for a string
            // literal followed directly by "]".
            var direct = field || Current.Form == Form.String && tokens[cursor + 1].Text == "]";
            Kind keyType;
            if (field)
            {
                EmitStringConstant(Identifier().Text);
                keyType = Kind.String;
            }
            else
            {
                keyType = Unwrap(Expression());
                Expect("]");
            }
            var key = SaveFieldArgument(keyType);
            var site = FieldSite(direct);
            var path = TakePathOperator(assignment);
            var catalog = FieldTypeCatalog();
            Local value;
            if (path is not {} operation)
            {
                value = ZeroFieldArgument();
            }
            else if (operation.Text == "=")
            {
                value = SaveFieldArgument(Unwrap(Expression()));
            }
            else
            {
                CallFieldRuntime("field_path", site,
                    [structure, key, ZeroFieldArgument(), catalog]);
                CheckPathType(strictWrite, location);
                EmitCompoundPathValue(Kind.StructureField, location, operation);
                value = SaveFieldArgument(Kind.Number);
            }
            CallFieldRuntime("field_path", site, [structure, key, value, catalog]);
            CheckPathType(strictWrite, location);
            if (path is not null)
            {
                CheckPathWrite(strictWrite, location);
            }
            // With no path operator the read yields an optional field value; any write yields Bool
            // from the runtime's status in rax.
            return path is not null ? Kind.Bool : Optional(Kind.StructureField);
        }

        /// <summary>
        /// The runtime returns -1 in rax when the value's kind does not fit the path step. Strict
        /// mode hands this to RequirePathGuard with code 702; otherwise a message with the source
        /// position is printed and rax becomes 0, so lowering continues as if no value was found.
        /// </summary>
        private void CheckPathType(bool strict, Token location)
        {
            if (strict)
            {
                RequirePathGuard("rax != -1", location,
                    "Тип значения несовместим со звеном пути коллекции", 702);
                return;
            }
            var ok = Label();
            Emit("если rax != -1 " + ok);
            EmitStringConstant(
                $"Тип значения несовместим со звеном пути ({location.Source}:{location.Line}:{location.Column})");
            EmitPrintCall(location);
            Emit("rax <- 0");
            Emit(ok + ":");
        }

        /// <summary>
        /// Only strict writes are checked: a zero in rax after the write means the collection
        /// refused it, reported with code 704; non-strict writes ignore that status.
        /// </summary>
        private void CheckPathWrite(bool strict, Token location)
        {
            if (strict)
            {
                RequirePathGuard("rax != 0", location,
                    "Коллекция отклонила запись", 704);
            }
        }

        /// <summary>
        /// The operator token is consumed only when the caller allows assignment; in read contexts
        /// an "=" stays for the enclosing parser.
        /// </summary>
        private Token? TakePathOperator(bool assignment)
        {
            if (!assignment || Current.Text is not ("=" or "+=" or "-="))
            {
                return null;
            }
            return tokens[cursor++];
        }

        /// <summary>
        /// Used after the current value has been read into rax: absence (zero) fails with code 703,
        /// and a present value is decoded before it is converted to a number and combined with the
        /// right-hand side.
        /// </summary>
        private void EmitCompoundPathValue(Kind type, Token location, Token operation)
        {
            RequirePathGuard("rax != 0", location,
                "Отсутствует конечное значение пути коллекции", 703);
            DecodeOptional();
            EmitCompoundValue(PathNumericOperand(type, location), operation, true);
        }

        /// <summary>
        /// An untyped field is converted through field_coerce from its own kind tag to the Number
        /// tag, and r11d is zero when that conversion fails. Typed operands pass through unchanged.
        /// </summary>
        private Kind PathNumericOperand(Kind type, Token location)
        {
            if (IsOptional(type))
            {
                RequirePathGuard("rax != 0", location,
                    "Отсутствует значение для вычисления", 703);
                DecodeOptional();
                type = OptionalElement(type);
            }
            if (type != Kind.StructureField)
            {
                return type;
            }
            var value = Save(type);
            var target = SaveTag((int)type + 1);
            var number = SaveTag((int)Kind.Number + 1);
            CallCollectionRuntime("field_coerce", [value, target, number, FieldTypeCatalog()], "_форт_rt_");
            RequirePathGuard("r11d != 0", location, "В пути коллекции ожидалось число", 702);
            return Kind.Number;
        }

        /// <summary>
        /// Builds a two-slot record on the stack, the 64-bit value followed by its kind tag (kind +
        /// 1), and returns its address, computed as the stack base register plus the first slot's
        /// offset. Int32 values are widened first so the value slot always holds 64 bits.
        /// </summary>
        private Local SaveFieldArgument(Kind kind)
        {
            if (kind == Kind.Int32)
            {
                Widen(false);
            }

            var location = Save(Kind.Int64);
            // The tag slot is saved right after the value slot, so the runtime finds it next to
            // the value at the returned address.
            Emit($"rax <- {(int)kind + 1}");
            Save(Kind.Int64);
            Emit("rax <- " + Stack);
            Emit($"rax += {location.Slot}");
            return Save(Kind.Address);
        }

        /// <summary>
        /// A null address stands for "no value" in field_path and field_coerce calls.
        /// </summary>
        private Local ZeroFieldArgument()
        {
            Emit("rax <- 0");
            return Save(Kind.Address);
        }

        /// <summary>
        /// Using the catalog sets flags that make the field-path runtime, the number-value runtime
        /// and `_форт_типы_полей` part of the output.
        /// </summary>
        private Local FieldTypeCatalog()
        {
            usesFieldPath = true;
            hostedGroups.Add(HostedGroup.NumberValues);
            Emit("rax <- &_форт_типы_полей");
            return Save(Kind.Address);
        }

        /// <summary>
        /// Values that are structure fields, plain or optional, are stored with field_assign after
        /// a plain one is packed into an optional. Other values go to shape_write with their kind
        /// tag.
        /// </summary>
        private void WriteStructureField(
            Local structure, Local name, Local value, Local? site = null)
        {
            if (value.Type == Kind.StructureField || value.Type == Optional(Kind.StructureField))
            {
                usesFieldPath = true;
                hostedGroups.Add(HostedGroup.NumberValues);
                if (value.Type == Kind.StructureField)
                {
                    CallCollectionRuntime("optional_pack", [value], "_форт_rt_");
                    value = Save(Optional(Kind.StructureField));
                }
                CallFieldRuntime("field_assign", site,
                    [structure, name, value]);
                return;
            }
            CallFieldRuntime("shape_write", site,
                [structure, name, SaveTag((int)value.Type + 1), value]);
        }

        /// <summary>
        /// Writes the table that field_path and field_coerce read. The first row describes
        /// structures and the tags of the scalar kinds; each collection type adds a row of its tag,
        /// form (1 list, 2 map, 3 map with String keys), key tag (Int64 for lists) and value tag. A
        /// lone 0 ends the table, and all tags are kind + 1.
        /// </summary>
        private void EmitFieldTypeCatalog(StringBuilder program)
        {
            program.AppendLine("данные\nровно 8\n_форт_типы_полей:");
            program.AppendLine($"двойные {(int)Kind.Structure + 1}, {(int)CollectionForms.Structure}, {(int)Kind.Int32 + 1}, {(int)Kind.Int64 + 1}, {(int)Kind.DateTime + 1}, {(int)Kind.Number + 1}, {(int)Kind.StructureField + 1}, 1");
            for (var i = 0; i < collectionTypes.Count; i++)
            {
                var type = collectionTypes[i];
                var form = CollectionForm(type);
                var key = type.Shape == CollectionShape.Map
                    ? type.KeyOrElement
                    : Kind.Int64;
                program.AppendLine($"двойные {FirstCollectionType + i + 1}, {form}, {(int)key + 1}, {(int)type.Value + 1}");
            }
            program.AppendLine("двойные 0");
        }

        private static int CollectionForm(CollectionType type)
        {
            return type.Shape == CollectionShape.Map
                ? type.KeyOrElement == Kind.String ? 3 : 2
                : 1;
        }

        /// <summary>
        /// Converts the untyped field in rax to expected at run time, and prints a message naming
        /// the expected type when r11d reports failure. Resetting nextSlot afterwards releases the
        /// temporary slots used for the call.
        /// </summary>
        private void CoerceStructureField(Kind expected, Token location)
        {
            var nodeBase = nextSlot;
            var value = Save(Kind.StructureField);
            var source = SaveTag((int)Kind.StructureField + 1);
            var target = SaveTag((int)expected + 1);
            var catalog = FieldTypeCatalog();
            CallCollectionRuntime("field_coerce",
                [value, source, target, catalog], "_форт_rt_");
            var ok = Label();
            Emit("если r11d != 0 " + ok);
            EmitStringConstant("Поле структуры не имеет типа «" + TypeName(expected) + "»");
            EmitPrintCall(location);
            Emit("байты 0x0f, 0x0b");
            Emit(ok + ":");
            nextSlot = nodeBase;
        }

        /// <summary>
        /// Scans ahead without moving the cursor to find whether the statement at the cursor
        /// assigns through a path, returning "=", "+=" or "-=" if so. For example, `a[1] += 2`
        /// skips the balanced "[1]" and returns "+=", while a plain `a = 1` or `f(x) = 1` gives
        /// null because no index or field step comes before the operator.
        /// </summary>
        private string PathAssignmentOperator()
        {
            if (Current.Form != Form.Identifier)
            {
                return null;
            }
            var structure = false;
            var known = TryFind(Current, out _);
            var i = cursor + 1;
            while (i < tokens.Length - 1)
            {
                if (tokens[i].Text == "." && tokens[i + 1].Form == Form.Identifier)
                {
                    // A dot step makes the path writable only when the root name is known and the
                    // step is not a method call such as `a.b(`.
                    structure = known && tokens[i + 2].Text != "(";
                    i += 2;
                    continue;
                }
                var opener = tokens[i].Text;
                var isIndex = opener is "[" or "(";
                if (!isIndex && !structure)
                {
                    return null;
                }
                if (!isIndex && opener is "=" or "+=" or "-=")
                {
                    return opener;
                }
                if (!isIndex)
                {
                    return null;
                }
                // Only the opener's own bracket kind changes depth, and reaching ";", "{" or "}"
                // inside the brackets ends the scan with no match.
                var closer = opener == "[" ? "]" : ")";
                var depth = 1;
                while (++i < tokens.Length - 1 && depth > 0)
                {
                    if (tokens[i].Text == opener)
                    {
                        depth++;
                    }
                    else if (tokens[i].Text == closer)
                    {
                        depth--;
                    }
                    else if (tokens[i].Text is ";" or "}" or "{")
                    {
                        return null;
                    }
                    if (depth == 0)
                    {
                        break;
                    }
                }
                if (depth != 0)
                {
                    return null;
                }
                // After a bracket the root counts as known, but only a "[" step keeps the path
                // assignable; a call result cannot be assigned to.
                known = true;
                structure = opener == "[";
                i++;
            }
            return null;
        }

        /// <summary>
        /// Result kinds fill the band from ResultOffset up to OptionalOffset, encoded as
        /// ResultOffset plus the element kind.
        /// </summary>
        private static bool IsResult(Kind kind)
        {
            var value = (int)kind;
            return value >= ResultOffset && value < OptionalOffset;
        }

        private static Kind ResultElement(Kind kind)
        {
            return (Kind)((int)kind - ResultOffset);
        }

        /// <summary>
        /// Reads `&lt;T&gt;` after the result type name, with nesting capped at 32 levels. The
        /// element may not itself be a result or optional kind, Empty or Any.
        /// </summary>
        private Kind ReadResultType(Token name, int depth)
        {
            if (depth >= 32)
            {
                Fail(name, "Тип вложен более чем на 32 уровня");
            }
            Expect("<");
            var value = ReadType(depth + 1);
            Expect(">");
            if ((int)value >= ResultOffset || value is Kind.Empty or Kind.Any)
            {
                Fail(name, "Укажите тип значения результата");
            }
            return (Kind)(ResultOffset + (int)value);
        }

        /// <summary>
        /// A lookahead that only matches `результат&lt;...&gt;(`: it balances angle brackets from
        /// the cursor and answers whether "(" follows the matching "&gt;". Hitting ";", "{" or "}"
        /// first means no.
        /// </summary>
        private bool TryResultConstructor(Token name)
        {
            if (name.Text != "результат" || Current.Text != "<")
            {
                return false;
            }
            var depth = 0;
            for (var i = cursor; i + 1 < tokens.Length; i++)
            {
                var symbol = tokens[i].Text;
                if (symbol is ";" or "{" or "}")
                {
                    return false;
                }
                if (symbol == "<")
                {
                    depth++;
                }
                if (symbol == ">")
                {
                    depth--;
                    if (depth == 0)
                    {
                        return tokens[i + 1].Text == "(";
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a result in rax. `причина: n` builds a failure whose reason must be a positive
        /// Int32, tagged by setting bit 0 after the inline byte sequence. Any other argument is
        /// converted to the element type, widened if Int32, and packed by the numeric runtime with
        /// a zero second argument.
        /// </summary>
        private Kind EmitResultConstructor(Token name)
        {
            var result = ReadResultType(name, 0);
            Expect("(");
            if (Current.Text == "причина" && tokens[cursor + 1].Text == ":")
            {
                cursor += 2;
                Coerce(Expression(), Kind.Int32, name);
                var present = Label();
                // A reason that is zero or negative falls into the inline byte sequence instead of
                // jumping to present.
                Emit("если eax > 0 " + present);
                Emit("байты 0x0f, 0x0b");
                Emit(present + ":");
                Emit("байты 0x48, 0xc1, 0xe0, 0x02");
                Emit("rax |= 1");
            }
            else
            {
                var element = ResultElement(result);
                Coerce(Expression(), element, name);
                if (element == Kind.Int32)
                {
                    Widen(false);
                }
                Emit((platform == Platform.Windows ? "edx" : "esi") + " <- 0");
                EmitNumberCall("pack", name);
            }
            Expect(")");
            return result;
        }

        /// <summary>
        /// Handles the result methods, all called with empty parentheses. The low two bits of rax
        /// equal 1 exactly for values built from a reason, so Успех is true for any other pattern,
        /// and Причина yields that reason or 0 for a success.
        /// </summary>
        private Kind CallResultMethod(Kind receiver)
        {
            var method = Identifier();
            Expect("(");
            Expect(")");
            switch (method.Text)
            {
                case "Успех":
                    Emit("rax &= 3");
                    SetBool("rax", "!=", "1");
                    return Kind.Bool;
                case "Причина":
                    var hasReason = Label();
                    var unpacked = Label();
                    Emit("r10 <- rax");
                    Emit("r10 &= 3");
                    Emit("если r10 == 1 " + hasReason);
                    Emit("eax <- 0");
                    Emit("прыжок " + unpacked);
                    Emit(hasReason + ":");
                    Emit("байты 0x48, 0xc1, 0xe8, 0x02");
                    Emit(unpacked + ":");
                    return Kind.Int32;
                // Получить returns an optional of the element type through `_форт_result_get`,
                // taking the result as its first address argument.
                case "Получить":
                    RequireGenericTarget(method);
                    hostedGroups.Add(HostedGroup.NumberValues);
                    usesResultValue = true;
                    MoveFirstAddressArgument();
                    Emit("вызов _форт_result_get");
                    return Optional(ResultElement(receiver));
                default:
                    Fail(method, $"У типа '{TypeName(receiver)}' нет метода '{method.Text}'");
                    return Kind.Empty;
            }
        }

        /// <summary>
        /// Generates `_форт_rt_number_literal`, which maps an integer argument to the symbol of a
        /// string literal whose text is exactly that number, returning 0 when none matches, and
        /// then emits `_форт_rt_empty_text`.
        /// </summary>
        private void EmitNumberTextRuntime(StringBuilder program)
        {
            if (!usesNumberText)
            {
                // split.бз starts its pieces from the empty text too.
                if (usesSplit) EmitEmptyText(program);
                return;
            }

            AppendRuntime(program, "number-text");
            program.AppendLine("функция _форт_rt_number_literal");
            var input = platform == Platform.Windows ? "rcx" : "rdi";
            var literal = 0;
            foreach (var (literalText, symbol) in strings)
            {
                // Only texts that print back unchanged qualify: "42" and "-7" do, but "042" and
                // "+5" do not, because formatting gives "42" and "5".
                if (!long.TryParse(literalText, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) ||
                    value.ToString(CultureInfo.InvariantCulture) != literalText)
                {
                    continue;
                }

                var next = $".число_{++literal}";
                program.AppendLine($"r10 <- {value.ToString(CultureInfo.InvariantCulture)}");
                program.AppendLine($"если {input} != r10 {next}");
                program.AppendLine($"rax <- &{symbol}");
                program.AppendLine("возврат");
                program.AppendLine(next + ":");
            }
            program.AppendLine("rax <- 0");
            program.AppendLine("возврат");
            program.AppendLine("конец_функции");
            EmitEmptyText(program);
        }

        /// <summary>
        /// Returns the address of the empty string's data symbol in rax.
        /// </summary>
        private void EmitEmptyText(StringBuilder program)
        {
            program.AppendLine("функция _форт_rt_empty_text");
            program.AppendLine($"rax <- &{GetStringSymbol(string.Empty)}");
            program.AppendLine("возврат");
            program.AppendLine("конец_функции");
        }

        /// <summary>
        /// Lays out each string literal as an 8-aligned header followed by its UTF-8 text ending in
        /// "\n", then the 2-aligned UTF-16 text ending in "\r\n", then optional NUL-terminated
        /// UTF-16 and UTF-8 copies. The header holds the UTF-8 byte count, the UTF-16 unit count,
        /// the offset of the UTF-16 text, the rune count of the value, and the offsets of the two
        /// copies, or 0 for a copy that is absent.
        /// </summary>
        private void EmitStrings(StringBuilder program)
        {
            if (strings.Count == 0)
            {
                return;
            }

            program.AppendLine("данные");
            foreach (var (value, symbol) in strings)
            {
                var bytes = Encoding.UTF8.GetBytes(value + "\n");
                var utf16 = Encoding.Unicode.GetBytes(value + "\r\n");
                var terminatorOffset = Assembler.Align(StringHeaderSize + bytes.Length, 2);
                var pointerBase = terminatorOffset + utf16.Length;
                // For "ab", utf16 is 8 bytes, and the NUL-terminated UTF-16 copy is 6 bytes, which
                // equals utf16.Length - 2, so the UTF-8 copy starts 6 bytes after pointerBase when
                // the UTF-16 copy is present.
                var utf8PointerOffset = pointerBase + (needsUtf16Pointers ? utf16.Length - 2 : 0);
                program.AppendLine("ровно 8");
                program.AppendLine(symbol + ":");
                program.AppendLine($"слова {bytes.Length}, {utf16.Length / 2}, {terminatorOffset}, {value.EnumerateRunes().Count()}, {(needsUtf8Pointers ? utf8PointerOffset : 0)}, {(needsUtf16Pointers ? pointerBase : 0)}");
                AppendBytes(program, bytes);
                program.AppendLine("ровно 2");
                AppendBytes(program, utf16);
                if (needsUtf16Pointers)
                {
                    AppendBytes(program, Encoding.Unicode.GetBytes(value + '\0'));
                }
                if (needsUtf8Pointers)
                {
                    AppendBytes(program, Encoding.UTF8.GetBytes(value + '\0'));
                }
            }
        }

        /// <summary>
        /// Writes the bytes as decimal values, at most 32 per "байты" line.
        /// </summary>
        private static void AppendBytes(StringBuilder program, byte[] data)
        {
            foreach (var chunk in data.Chunk(32))
            {
                program.AppendLine("байты " + string.Join(", ", chunk));
            }
        }

    }
}
