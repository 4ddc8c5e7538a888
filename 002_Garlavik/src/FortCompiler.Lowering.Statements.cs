/*
 * Lowers statements and expressions into textual pseudo-assembly through Emit, reading tokens at
 * the shared cursor. LowerStatement dispatches on a statement's leading keyword and returns a Flow
 * value saying how control leaves it. Expression, Primary and PrimaryValue form a
 * precedence-climbing parser that leaves each result in the accumulator for its Kind. Temporary
 * slots are reserved with Save or Allocate and released by resetting nextSlot to a recorded
 * watermark. The uninitialized set tracks definite assignment; branches and loops snapshot it and
 * restore it so that it stays conservative. freshStructure is written by one declaration and read
 * only by the statement that immediately follows it.
 */
using System.Text;

namespace Garlavik;

public static partial class FortCompiler
{
    private sealed partial class Lowering
    {
        /// <summary>
        /// Lowers the single statement at the cursor and reports whether control falls through,
        /// returns or leaves a loop, so that callers can merge flows and initialization state.
        /// </summary>
        private Flow LowerStatement()
        {
            var keyword = Current;
            // The recorded structure is used only when its saved position equals the current
            // cursor, meaning this statement directly follows the declaration that recorded it;
            // otherwise announcedValue is null.
            var announcedValue = this.freshStructure is { Item1: var announced }
                && announced == this.cursor
                ? this.freshStructure.Value.Item2
                : (Local?)null;
            // Cleared before anything else so the record can reach at most one statement,
            // whichever branch below handles this one.
            this.freshStructure = null;
            // A try header is recognised by looking ahead one token; only the keyword is consumed
            // before TryStatement takes over.
            if (IsTryHeader(keyword, this.tokens[this.cursor + 1]))
            {
                this.cursor++;
                return TryStatement(keyword);
            }

            // An exception branch reached here stands outside any try block, so it is reported
            // instead of being parsed as a statement.
            if (IsExceptionBranch)
            {
                Fail(keyword, "«исключение» должно находиться в блоке «попытка»");
            }

            // Only a call form counts; the keyword and its "(" are both skipped, so RaiseException
            // starts at the first argument.
            if (keyword.Text == "вызватьИсключение" && this.tokens[this.cursor + 1].Text == "(")
            {
                this.cursor += 2;
                return RaiseException(keyword);
            }

            if (Take("небезопасно"))
            {
                // The depth is raised only while the block is lowered, so code nested inside it
                // sees a positive unsafeDepth and code after it does not.
                this.unsafeDepth++;
                var flow = Block(null, Kind.Int32);
                this.unsafeDepth--;
                return flow;
            }

            if (Take("вернуть"))
            {
                // In a void function, any token on the same line that is not the end of input, a
                // brace, a semicolon or a branch marker is read as a forbidden return value.
                if (this.current.Result == Kind.Void)
                {
                    if (Current.Line == keyword.Line && Current.Form != Form.Done && Current.Text is not "}" and not ";"
                        && !BranchMarker(Current.Text))
                    {
                        Fail(Current, "Здесь «вернуть» пишется без значения");
                    }

                    // Resources are closed first and the zero is written afterwards, so the
                    // cleanup code cannot overwrite the value the return label receives.
                    CloseResources();
                    Emit(Acc(Kind.Int32) + " <- 0");
                }
                else
                {
                    var valueStart = this.cursor;
                    Coerce(Expression(), this.current.Result, keyword);
                    // When resources are open, the result is parked in a slot while they close and
                    // is then reloaded into the accumulator, because the cleanup code may
                    // overwrite it.
                    if (this.resources.Count > 0)
                    {
                        CheckResourceReturn(valueStart, this.cursor, keyword);
                        var result = Save(this.current.Result);
                        CloseResources();
                        Load(result, Acc(this.current.Result));
                    }
                }

                EndStatement();

                // Every return leaves through the shared .форт_возврат label, after any resources
                // have been closed above.
                Emit("прыжок .форт_возврат");
                return Flow.Returns;
            }

            if (Take("использовать"))
            {
                var name = Identifier();
                Expect("=");
                var type = Unwrap(Expression());
                // The resource expression is unwrapped from its optional form, and the block
                // receives the close action for the named resource, to run when the block ends.
                return Block(name, type, ResourceClose(name, type));
            }

            if (Take("прервать") || Take("прервать_все"))
            {
                if (this.loops.Count == 0)
                {
                    Fail(keyword, "«" + keyword.Text + "» допускается только внутри цикла");
                }

                EndStatement();
                // «прервать» targets the innermost loop (last entry) and «прервать_все» the
                // outermost (first entry); only resources opened within the owner of that loop are
                // closed before the jump.
                var (end, owner) = keyword.Text == "прервать" ? this.loops[^1] : this.loops[0];
                CloseResources(owner);
                Emit("прыжок " + end);
                return Flow.ExitsLoop;
            }

            if (Take("переменная") || Take("кон"))
            {
                // «переменная» declares a mutable binding and «кон» a fixed one; that flag is
                // passed to Declare.
                var variable = keyword.Text == "переменная";
                var name = Identifier();
                Kind? declared = Take(":") ? ReadType() : null;
                if (!Take("="))
                {
                    // A declaration without "=" is accepted only for a variable with an explicit
                    // type; its slot is then marked uninitialized until an assignment removes it.
                    if (!variable || declared is null)
                    {
                        Fail(name, "Укажите начальное значение");
                    }

                    EndStatement();
                    this.uninitialized.Add(Declare(name, declared.Value, true).Slot);
                    return Flow.FallsThrough;
                }

                var rhsStart = this.cursor;
                var inferred = Expression();
                // Detects a constant whose initializer is exactly the three tokens «структура (
                // )», counted from rhsStart, so that an immediately following «если» can be told
                // which local holds the new structure.
                bool creation = !variable && inferred == Kind.Structure
                    && this.cursor == rhsStart + 3
                    && this.tokens[rhsStart].Text == "структура"
                    && this.tokens[rhsStart + 1].Text == "("
                    && this.tokens[rhsStart + 2].Text == ")";

                if (inferred == Kind.Void)
                {
                    Fail(name, "Функция не возвращает значение");
                }

                EndStatement();
                // An explicit type wins over the inferred one, and Coerce checks that the inferred
                // value converts to it before it is stored.
                var type = declared ?? inferred;
                Coerce(inferred, type, name);
                var local = Declare(name, type, variable);
                Store(local, Acc(type));
                if (creation && Current.Text == "если")
                {
                    // The cursor stored here points at the «если», which is where LowerStatement
                    // compares it on the next call.
                    this.freshStructure = (this.cursor, local);
                }

                return Flow.FallsThrough;
            }

            if (Take("если"))
            {
                return IfChain(keyword, announcedValue);
            }

            if (Take("выбор"))
            {
                return Selection(keyword);
            }

            if (Take("пока"))
            {
                // Loop shape: the test label, a condition that jumps to the exit when false, the
                // body, an optional counter step, and a jump back to the test.
                var testLabel = Label();
                var exitLabel = Label();
                Emit(testLabel + ":");
                Condition(exitLabel);
                // Captured after the condition and restored at the exit, because the body may run
                // zero times and its assignments cannot count as definite.
                var beforeLoop = InitializationState();

                Local? counter = null;
                // The optional ", name +" suffix names a counter that is increased by one after
                // each pass; it must be an assignable Int32 or Int64 local.
                if (Take(","))
                {
                    var counterToken = Identifier();
                    Expect("+");
                    var candidate = Find(counterToken);
                    if (!candidate.CanAssign)
                    {
                        Fail(counterToken, "Счётчик «" + counterToken.Text + "» должен быть изменяемой переменной");
                    }

                    if (candidate.Type is not (Kind.Int32 or Kind.Int64))
                    {
                        Fail(counterToken, "Шаг цикла требует целочисленный счётчик");
                    }

                    counter = candidate;
                }

                // When the body never falls through, for example because it always returns,
                // neither the counter step nor the back jump is emitted.
                if (FallsThrough(LoopBody(exitLabel)))
                {
                    if (counter is { } c)
                    {
                        RequireInitialized(c, keyword);
                        var loaded = Acc(c.Type);
                        Load(c, loaded);
                        // An Int32 counter is widened, increased in 64 bits and range-checked, so
                        // a counter at 2147483647 becomes 2147483648 and fails CheckInt32Range
                        // instead of wrapping.
                        if (c.Type == Kind.Int32)
                        {
                            Widen(false);
                        }

                        Emit(Acc(Kind.Int64) + " += 1");
                        if (c.Type == Kind.Int32)
                        {
                            CheckInt32Range();
                        }

                        // The value is written back through the register that was named before
                        // widening, which holds the increased count.
                        Store(c, loaded);
                    }

                    Emit("прыжок " + testLabel);
                }

                Emit(exitLabel + ":");
                RestoreInitialization(beforeLoop);
                return Flow.FallsThrough;
            }

            if (Take("для"))
            {
                var beforeLoop = InitializationState();
                // «для переменная» lowers a counted loop and «для каждого» a foreach loop; both
                // restore initialization afterwards for the same zero-iterations reason.
                if (Take("переменная"))
                {
                    CountedLoop();
                }
                else
                {
                    Expect("каждого");
                    ForEach();
                }

                RestoreInitialization(beforeLoop);
                return Flow.FallsThrough;
            }

            // Temporary slots taken by an expression statement or an assignment are released at
            // its end by resetting nextSlot to this mark.
            var watermark = this.nextSlot;
            if (IsBuiltin(Current.Text))
            {
                this.cursor++;
                Expect("(");
                Call(keyword);
            }
            else if (IsStrictPathHeader(Current, this.tokens[this.cursor + 1]))
            {
                this.cursor++;
                // After «строго», a path write must follow; the Primary call passes strictWrite so
                // that a missing intermediate element is guarded at run time instead of being
                // skipped.
                if (PathAssignmentOperator() is null)
                {
                    Fail(Current, "После «строго» требуется запись по пути коллекции");
                }

                Primary(true, true);
            }
            else if (PathAssignmentOperator() is { } pathOperator)
            {
                // A path assignment with "=" is lowered non-strictly, while compound path
                // operators pass strictWrite and so get the runtime guard for intermediate
                // elements.
                Primary(true, pathOperator != "=");
            }
            else if (StartsMemberCall())
            {
                Expression();
            }
            else
            {
                // A plain name may start a call, a generic constructor or an assignment, tried in
                // that order.
                var name = QualifiedIdentifier();
                if (Take("("))
                {
                    Call(name);
                }
                else if (TryGenericConstructor(name, out var constructor))
                {
                    EmitGenericConstructor(constructor);
                }
                else
                {
                    var position = Current;
                    // The operator token is kept so that CompoundAssignment can report errors at
                    // it; a statement without += or -= must use "=".
                    bool compound = Take("+=") || Take("-=");
                    if (!compound)
                    {
                        Expect("=");
                    }

                    var local = Find(name);
                    if (!local.CanAssign)
                    {
                        Fail(name, "Связь «" + name.Text + "» с её значением не меняется");
                    }

                    if (compound)
                    {
                        CompoundAssignment(local, name, position);
                    }
                    else
                    {
                        Coerce(Expression(), local.Type, name);
                    }

                    Store(local, Acc(local.Type));
                    // Only locals are tracked for definite assignment, so only a local's slot
                    // leaves the uninitialized set here.
                    if (local.Global is null)
                    {
                        this.uninitialized.Remove(local.Slot);
                    }
                }
            }

            EndStatement();
            this.nextSlot = watermark;
            return Flow.FallsThrough;
        }

        /// <summary>
        /// Rejects a return whose value is just an open resource of this scope, since that resource
        /// is closed before the function returns.
        /// </summary>
        private void CheckResourceReturn(int start, int end, Token location)
        {
            // Strips outer parenthesis tokens while the span is longer than two tokens; for
            // example "((r))" spans five tokens and shrinks to the single token r.
            while (end - start > 2 && this.tokens[start].Text == "(" && this.tokens[end - 1].Text == ")")
            {
                start++;
                end--;
            }

            // Any span that is not a single identifier naming a local among the open resources is
            // allowed through.
            if (end - start != 1 || this.tokens[start].Form != Form.Identifier
                || !TryFind(this.tokens[start], out var returned)
                || !this.resources.Any(resource => resource.Item1 == returned))
            {
                return;
            }

            Fail(location, "Ресурс «" + this.tokens[start].Text + "» будет закрыт при выходе из «исп». Верните данные, прочитанные из ресурса.");
        }

        /// <summary>
        /// Evaluates a Bool condition, unwrapping an optional one, and jumps to falseLabel when the
        /// accumulator holds 0; when true, control falls through.
        /// </summary>
        private void Condition(string falseLabel)
        {
            var location = Current;
            Require(Unwrap(Expression()), Kind.Bool, location);
            Emit("если " + Acc(Kind.Bool) + " == 0 " + falseLabel);
        }

        /// <summary>
        /// Lowers «выбор»: the selector is evaluated once into a slot, and each «когда» arm
        /// compares it with one or more literals. The label named nextArm is the arm's body entry,
        /// reached when a literal matches, and bodyLabel sits after the body, where the next arm's
        /// tests begin.
        /// </summary>
        private Flow Selection(Token owner)
        {
            var watermark = this.nextSlot;
            var selectorLocation = Current;
            var selector = Expression();
            if (selector is not Kind.Int32 and not Kind.Int64 and not Kind.Bool and not Kind.String and not Kind.Symbol and not Kind.Number)
            {
                Fail(selectorLocation, "Для «выбор» требуется целое число, булево, строка или символ");
            }

            // Int32 selectors are widened, so every integer literal is compared as 64-bit; the
            // literals are still checked against the declared type.
            var declared = selector;
            if (selector == Kind.Int32)
            {
                Widen(false);
                selector = Kind.Int64;
            }

            var local = Save(selector);
            var exitLabel = Label();
            // Each literal is boxed as a long, bool or string, so duplicates are found by value;
            // for example "1" and "-0, 0" each repeat within the same arm or across arms.
            var seen = new HashSet<object>();
            // The selection can continue along any path one of its arms, or the default, takes.
            Flow guaranteesReturn = 0;
            var beforeSelection = InitializationState();
            // Holds the union of the uninitialized sets of every arm that falls through, so that a
            // slot stays unassigned afterwards if any path to the exit leaves it unassigned.
            HashSet<int>? fallthroughState = null;
            BeginBlock();
            // At least one «когда» must open the selection.
            if (Current.Text != "когда")
            {
                Fail(Current, "Ожидается «когда»");
            }

            while (Take("когда"))
            {
                var nextArm = Label();
                var bodyLabel = Label();
                // Comma-separated literals share one arm, and a match on any of them jumps into
                // its body.
                do
                {
                    var literalLocation = Current;
                    var literal = SelectionLiteral(selector, declared);
                    if (!seen.Add(literal))
                    {
                        Fail(literalLocation, "Значение уже указано в «когда»");
                    }

                    if (selector == Kind.Number)
                    {
                        // Number selectors compare through EmitNumberOperation with a synthetic
                        // "==" token placed at the literal; a nonzero eax means equal.
                        EmitNumberOperation(local, selector, literalLocation with { Text = "==" });
                        Emit("если eax != 0 " + nextArm);
                    }
                    else
                    {
                        Load(local, Scratch(selector));
                        if (selector == Kind.String)
                        {
                            // TextEquals jumps to its first label when the strings match, which
                            // enters this arm's body.
                            TextEquals(nextArm, Label());
                        }
                        else
                        {
                            Emit("если_знак " + Scratch(selector) + " == " + Acc(selector) + " " + nextArm);
                        }
                    }
                } while (Take(","));

                Emit("прыжок " + bodyLabel);
                Emit(nextArm + ":");
                BeginBlock();
                var body = BranchBody(owner, false);
                if (FallsThrough(body))
                {
                    Emit("прыжок " + exitLabel);
                    fallthroughState = fallthroughState is null
                        ? InitializationState()
                        : new HashSet<int>(fallthroughState.Union(this.uninitialized));
                }

                // Every arm and the default start from the state before the selection, so one
                // arm's assignments do not leak into another arm's analysis.
                RestoreInitialization(beforeSelection);
                guaranteesReturn |= body;
                Emit(bodyLabel + ":");
            }

            var defaultFlow = Flow.FallsThrough;
            if (Take("иначе"))
            {
                BeginBlock();
                defaultFlow = BranchBody(owner, false);
            }

            guaranteesReturn |= defaultFlow;
            // When no arm falls through, the state left by the default stands. Otherwise the
            // default's state is merged only if the default can also reach the exit.
            if (fallthroughState is not null)
            {
                if (FallsThrough(defaultFlow))
                {
                    this.uninitialized.UnionWith(fallthroughState);
                }
                else
                {
                    RestoreInitialization(fallthroughState);
                }
            }

            EndBlock(owner);
            Emit(exitLabel + ":");
            this.nextSlot = watermark;
            return guaranteesReturn;
        }

        /// <summary>
        /// Parses one «когда» literal, emits it into the accumulator for comparison, and returns
        /// its boxed value for duplicate detection.
        /// </summary>
        private object SelectionLiteral(Kind type, Kind declared)
        {
            var location = Current;
            var negative = Take("-");
            var literal = Current;
            object value;
            Kind literalType;
            if (literal.Form is Form.Number)
            {
                var (token, magnitude) = IntegerLiteral(literal);
                this.cursor++;
                literalType = Kind.Int64;
                // The sign is applied to the magnitude in unchecked long arithmetic, so "-5"
                // yields -5; for an Int32 selector, a value such as 3000000000 is rejected here
                // even though the comparison itself runs in 64 bits.
                value = negative ? unchecked(-(long)magnitude) : (long)magnitude;
                if (declared == Kind.Int32 && ((long)value < int.MinValue || (long)value > int.MaxValue))
                {
                    Fail(location, "Значение вне диапазона число<32>");
                }

                Emit(Acc(literalType) + " <- " + token);
                if (negative)
                {
                    Negate(literalType);
                }
            }
            else
            {
                if (negative)
                {
                    Fail(literal, "После «-» ожидается числовой литерал");
                }

                if (literal.Form is Form.String or Form.Character)
                {
                    value = ReadString(literal);
                }
                else if (literal.Text is "истина" or "ложь")
                {
                    value = literal.Text == "истина";
                }
                else
                {
                    Fail(literal, "После «вариант» ожидается литерал");
                    return null!;
                }

                // The cursor still points at the string, character or boolean token, so
                // PrimaryValue consumes it, emits it and reports its type.
                literalType = PrimaryValue();
            }

            // Checks that the literal's type fits the selector's type; an Int32 selector was
            // already widened, so its integer literals arrive as Int64.
            Coerce(literalType, type, location);
            return value;
        }

        /// <summary>
        /// Precedence climbing: a primary is read, then operators are consumed while they bind
        /// tighter than the given precedence. The right side is parsed at the operator's own
        /// priority, so "a - b - c" groups as "(a - b) - c".
        /// </summary>
        private Kind Expression(int precedence = 0)
        {
            var watermark = this.nextSlot;
            var left = Primary();
            while (Priority(Current.Text) > precedence)
            {
                var operatorToken = Current;
                if (left == Kind.Void)
                {
                    Fail(operatorToken, "Функция не возвращает значение");
                }

                this.cursor++;

                // Short-circuit evaluation: «и» jumps to done when the left side is 0 and «или»
                // when it is 1; the accumulator already holds the answer in either case.
                if (operatorToken.Text is "и" or "или")
                {
                    Require(Unwrap(left), Kind.Bool, operatorToken);
                    var done = Label();
                    Emit("если " + Acc(Kind.Bool) + " == " + (operatorToken.Text == "и" ? 0 : 1) + " " + done);
                    Require(Unwrap(Expression(Priority(operatorToken.Text))), Kind.Bool, operatorToken);
                    Emit(done + ":");
                    left = Kind.Bool;
                    continue;
                }

                // The left operand is parked in a slot because evaluating the right side
                // overwrites the accumulator; each branch below releases that slot by resetting
                // nextSlot.
                var saved = Save(left);
                var right = Expression(Priority(operatorToken.Text));
                if (operatorToken.Text is "+" or "-" or "*" or "/" && (IsOptional(left) || IsOptional(right)))
                {
                    Fail(operatorToken, "Перед вычислением проверьте значение условием «если имя != пусто»");
                }

                // Equality involving an empty value, a structure field or an optional is handled
                // by OptionalEquality instead of the typed comparison below.
                if (operatorToken.Text is "==" or "!="
                    && (left is Kind.Empty or Kind.StructureField || right is Kind.Empty or Kind.StructureField
                        || IsOptional(left) || IsOptional(right)))
                {
                    left = OptionalEquality(left, right, operatorToken, saved);
                    this.nextSlot = saved.Slot;
                    continue;
                }

                if (left is Kind.Date || right is Kind.Date)
                {
                    left = EmitDateOperation(saved, right, operatorToken);
                    this.nextSlot = saved.Slot;
                    continue;
                }

                if (left is Kind.Number || right is Kind.Number)
                {
                    left = EmitNumberOperation(saved, right, operatorToken);
                    this.nextSlot = saved.Slot;
                    continue;
                }

                // Only ordering comparisons get here with an optional left side. Its unwrapped
                // value moves into scratch, and the right value is reloaded into the accumulator.
                if (IsOptional(left))
                {
                    var rightSaved = Save(right);
                    Load(saved, Acc(left));
                    left = Unwrap(left);
                    Emit(Scratch(left) + " <- " + Acc(left));
                    Load(rightSaved, Acc(right));
                }
                else
                {
                    // From here on, scratch holds the left operand and the accumulator holds the
                    // right one.
                    Load(saved, Scratch(left));
                }

                if (IsOptional(right))
                {
                    var nonEmpty = Allocate(left, false);
                    Store(nonEmpty, Scratch(left));
                    right = Unwrap(right);
                    Load(nonEmpty, Scratch(left));
                }

                // Promotion is directed: an Int32 left meeting an Int64 right is widened, and an
                // integer left meeting a Decimal right is widened and scaled. Every other pair
                // must coerce the right side to the left type.
                if (left == Kind.Int32 && right == Kind.Int64)
                {
                    Widen(true);
                    left = Kind.Int64;
                }
                else if (right == Kind.Decimal && left is Kind.Int32 or Kind.Int64)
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
                    Coerce(right, left, operatorToken);
                }

                if (operatorToken.Text is "+" or "-" or "*" or "/")
                {
                    RequireNumeric(left, operatorToken);
                    // Int32 arithmetic runs on both operands widened to 64 bits and is checked
                    // afterwards, so 2000000000 + 2000000000 produces 4000000000 and fails
                    // CheckInt32Range.
                    if (left == Kind.Int32)
                    {
                        Widen(false);
                        Widen(true);
                    }

                    // Division, and multiplication of decimals, go through Divide. The remaining
                    // operators apply to scratch as "left op= right", keeping operand order, and
                    // the result moves to the accumulator after the decimal range check.
                    if (operatorToken.Text == "/" || left == Kind.Decimal && operatorToken.Text == "*")
                    {
                        Divide(operatorToken.Text, left == Kind.Decimal);
                    }
                    else
                    {
                        Emit(Scratch(Kind.Int64) + " " + operatorToken.Text + "= " + Acc(Kind.Int64));
                        if (left == Kind.Decimal)
                        {
                            CheckDecimalRange();
                        }

                        Emit(Acc(Kind.Int64) + " <- " + Scratch(Kind.Int64));
                    }

                    if (left == Kind.Int32)
                    {
                        CheckInt32Range();
                    }
                }
                else
                {
                    // Ordering operators need numeric operands; "==" and "!=" accept any type that
                    // passed coercion.
                    if (operatorToken.Text is not "==" and not "!=")
                    {
                        RequireNumeric(left, operatorToken);
                    }

                    // String equality is built from TextEquals, which jumps to its first label on
                    // a match. The accumulator ends as 1 when the outcome agrees with the operator
                    // and as 0 otherwise.
                    if (left == Kind.String)
                    {
                        var different = Label();
                        var compared = Label();
                        var done = Label();
                        TextEquals(different, compared);
                        Emit(Acc(Kind.Bool) + " <- " + (operatorToken.Text == "!=" ? 1 : 0));
                        Emit("прыжок " + done);
                        Emit(different + ":");
                        Emit(Acc(Kind.Bool) + " <- " + (operatorToken.Text == "==" ? 1 : 0));
                        Emit(done + ":");
                    }
                    else
                    {
                        SetBool(Scratch(left), operatorToken.Text, Acc(left));
                    }

                    left = Kind.Bool;
                }

                this.nextSlot = saved.Slot;
            }

            this.nextSlot = watermark;
            return left;
        }

        /// <summary>
        /// Reads a primary value followed by a chain of "." and "[" steps. Optional intermediate
        /// values are either guarded strictly, skipped to a shared zero result on reads, or
        /// reported per step for assignments.
        /// </summary>
        private Kind Primary(bool assignment = false, bool strictWrite = false)
        {
        var start = this.cursor;
        var value = PrimaryValue();
        string? fieldAvailable = null;
        // A field proof applies only when the primary was a single identifier token resolving to
        // the proven local with a Structure value, and it is passed only to the first step.
        if (this.provedField is { } proof && value == Kind.Structure
            && this.cursor == start + 1 && this.tokens[start].Form == Form.Identifier
            && Find(this.tokens[start]) == proof.Item1)
        {
            fieldAvailable = proof.Item2;
        }

        string? skipEnd = null;
        var path = new List<(string label, Token location)>();

        while (Current.Text is "." or "[")
        {
            var opening = Current;
            bool memberAccess = Current.Text == ".";
            // When the dot sits exactly at the completion position, compilation stops by throwing
            // the member list of the current value type, unwrapping an optional type first.
            if (memberAccess
                && completion is { } target
                && Current.Source == target.Source
                && Current.Line == target.Line
                && Current.Column == target.Column)
            {
                throw new CompletionFound(MemberCards(IsOptional(value) ? OptionalElement(value) : value));
            }

            this.cursor++;
            // ".name(" is a method call, detected by the token after the member name being "(".
            if (memberAccess && this.tokens[this.cursor + 1].Text == "(")
            {
                value = CallInstanceMethod(Unwrap(value));
                fieldAvailable = null;
                continue;
            }

            if (IsOptional(value))
            {
                if (strictWrite)
                {
                    // In strict mode a missing intermediate element is a runtime failure raised by
                    // the guard, rather than a skip.
                    RequirePathGuard("rax != 0", opening, "Отсутствует промежуточный элемент пути коллекции", 701);
                }
                else
                {
                    string missing;
                    if (assignment)
                    {
                        missing = Label();
                        path.Add((missing, opening));
                    }
                    else
                    {
                        // For reads, every optional step jumps to one shared label, so the whole
                        // path yields 0 at the first missing element.
                        missing = skipEnd ??= Label();
                    }

                    Emit("если rax == 0 " + missing);
                }

                DecodeOptional();
                value = OptionalElement(value);
            }
            value = CollectionIndex(value, opening, assignment, memberAccess, strictWrite, fieldAvailable);
            fieldAvailable = null;
        }

        // Without optional steps, no fallback labels are needed and the value is returned as is.
        if (skipEnd is null && path.Count == 0)
        {
            return value;
        }

        var done = Label();
        Emit("прыжок " + done);
        if (skipEnd is not null)
        {
            Emit(skipEnd + ":");
            // A skipped step yields 0, also when a method call followed it.
            Emit("rax <- 0");
        }

        foreach (var (missing, location) in path)
        {
            // Each assignment step gets its own handler that prints the missing-element message
            // with the step's source position, then yields 0.
            Emit(missing + ":");
            EmitStringConstant($"Отсутствует промежуточный элемент пути коллекции ({location.Source}:{location.Line}:{location.Column})");
            EmitPrintCall(location);
            Emit("rax <- 0");
            Emit("прыжок " + done);
        }

        Emit(done + ":");
        return value;
        }

        /// <summary>
        /// Lowers the value that starts an expression, dispatching on its first token, and returns
        /// the Kind left in the accumulator.
        /// </summary>
        private Kind PrimaryValue()
        {
            var keyword = Current;
            if (Take("дата"))
            {
                return CallDateConstructor(keyword);
            }

            if (Take("__дата_из_кода") || Take("__код_из_даты"))
            {
                return ConvertDateCode(keyword);
            }

            if (Take("?"))
            {
                return ConditionalExpression(keyword);
            }

            if (Take("пусто"))
            {
                Emit(Acc(Kind.Empty) + " <- 0");
                return Kind.Empty;
            }

            if (Take("("))
            {
                // Parenthesised expressions restart at precedence 0 and return the inner type
                // unchanged.
                var value = Expression();
                Expect(")");
                return value;
            }

            if (Take("-"))
            {
                // Unary minus applies to an unwrapped primary. Numbers use a runtime call, and
                // other types negate in 64 bits, so negating Int32 -2147483648 gives 2147483648
                // and fails the Int32 range check.
                var operand = Unwrap(Primary());
                RequireNumeric(operand, keyword);
                if (operand == Kind.Number)
                {
                    EmitNumberCall("negate", keyword);
                    return operand;
                }

                if (operand == Kind.Int32)
                {
                    Widen(false);
                }

                Negate(Kind.Int64);
                if (operand == Kind.Int32)
                {
                    CheckInt32Range();
                }

                if (operand == Kind.Decimal)
                {
                    CheckDecimalRange();
                }

                return operand;
            }

            if (Take("не"))
            {
                Require(Unwrap(Primary()), Kind.Bool, keyword);
                // XOR with 1 flips a 0 or 1 boolean in the accumulator.
                Emit(Scratch(Kind.Bool) + " <- 1");
                Emit(Acc(Kind.Bool) + " ^= " + Scratch(Kind.Bool));
                return Kind.Bool;
            }

            if (Take("истина") || Take("ложь"))
            {
                Emit(Acc(Kind.Bool) + " <- " + (keyword.Text == "истина" ? 1 : 0));
                return Kind.Bool;
            }

            if (keyword.Form is Form.Number)
            {
                this.cursor++;
                var (token, _) = IntegerLiteral(keyword);
                // Integer literals are always typed Int64; narrowing to Int32 happens wherever the
                // value is coerced.
                Emit(Acc(Kind.Int64) + " <- " + token);
                return Kind.Int64;
            }

            if (keyword.Form is Form.Decimal)
            {
                this.cursor++;
                var exact = DecimalLiteral(keyword);
                Emit(Acc(Kind.Decimal) + " <- " + exact.ToString(System.Globalization.CultureInfo.InvariantCulture));
                return Kind.Decimal;
            }

            if (keyword.Form is Form.String)
            {
                this.cursor++;
                EmitStringConstant(ReadString(keyword));
                return Kind.String;
            }

            if (keyword.Form is Form.Character)
            {
                this.cursor++;
                var value = ReadString(keyword);
                // The literal must decode to exactly one Unicode scalar that uses the whole
                // string, so a surrogate pair counts as one character while two characters are
                // rejected.
                if (Rune.DecodeFromUtf16(value.AsSpan(), out var rune, out int used) != System.Buffers.OperationStatus.Done
                    || used != value.Length)
                {
                    Fail(keyword, "Ожидается ровно один символ Unicode");
                }

                EmitStringConstant(value);
                // For digit characters, 1 is OR-ed into the Symbol accumulator after the constant
                // is emitted.
                if (Rune.IsDigit(rune))
                {
                    Emit(Acc(Kind.Symbol) + " |= 1");
                }

                return Kind.Symbol;
            }

            if (keyword.Text == "число" && IsNumericConversion())
            {
                // ReadType starts at the «число» token itself, so the target type includes its
                // parameters, and the converted operand must be numeric.
                var result = ReadType();
                Expect("(");
                var operand = Expression();
                Expect(")");
                RequireNumeric(operand, keyword);
                Coerce(operand, result, keyword);
                return result;
            }

            if (keyword.Text == "дробное" && this.tokens[this.cursor + 1].Text == "(")
            {
                var result = ReadType();
                Expect("(");
                // «дробное(...)» also reads its type from the keyword, but only needs its argument
                // to coerce to that type.
                Coerce(Expression(), result, keyword);
                Expect(")");
                return result;
            }

            if (Take("действие"))
            {
                Expect("(");
                var procedureName = QualifiedIdentifier();
                Expect(")");
                var referenced = ResolveProcedure(procedureName);
                // An action may refer only to a user function with one parameter and an Int32
                // result; the parameter type selects which worker pointer kind the address gets.
                if (referenced.External || referenced.Unit.Standard
                    || referenced.Parameters.Length != 1 || referenced.Result != Kind.Int32)
                {
                    Fail(procedureName, "Для действия требуется функция «Форта» с одним параметром и результатом число<32>");
                }

                Kind pointer = referenced.Parameters[0].Type switch
                {
                    Kind.Int32 => Kind.Worker,
                    var type when type == Int32ListKind => Kind.ListWorker,
                    var type when type == Int32MapKind => Kind.MapWorker,
                    Kind.Stream => Kind.StreamWorker,
                    Kind.Socket => Kind.SocketWorker,
                    _ => throw new CompilationException("Параметр действия должен иметь тип число<32>, массив<число<32>>, соответствие<число<32>, число<32>>, поток или сокет", procedureName.Source, procedureName.Line, procedureName.Column),
                };
                Emit(Acc(pointer) + " <- &" + referenced.Symbol);
                return pointer;
            }

            if (Take("фиксМассив"))
            {
                return CreateFixedArray(keyword);
            }

            if (Take("таблица_значений"))
            {
                return CreateValueTable(keyword);
            }

            if (Take("соответствие"))
            {
                return CreateMap(keyword);
            }

            if (Take("структура"))
            {
                return CreateStructure(keyword);
            }

            if (IsBuiltin(keyword.Text))
            {
                this.cursor++;
                Expect("(");
                return Call(keyword);
            }

            if (StartsMemberCall())
            {
                // Consumes the receiver name; the method call itself is left for Primary's step
                // loop. A caught exception local resolves through ExceptionMember.
                this.cursor++;
                var parameter = Find(keyword);
                if (this.caughtExceptions.TryGetValue(parameter.Slot, out var card)
                    && parameter.Global is null)
                {
                    return ExceptionMember(keyword, card);
                }

                RequireInitialized(parameter, keyword);
                Load(parameter, Acc(parameter.Type));
                return ReadPresentLocal(parameter);
            }

            // A qualified name may be a call, a result constructor, a generic constructor or a
            // variable, tried in that order.
            var name = QualifiedIdentifier();
            if (Take("("))
            {
                return Call(name);
            }

            if (TryResultConstructor(name))
            {
                return EmitResultConstructor(name);
            }

            if (TryGenericConstructor(name, out var variableConstructor))
            {
                return EmitGenericConstructor(variableConstructor);
            }

            var local = Find(name);
            // Caught exception locals cannot be read as plain values; only their methods are
            // reachable.
            if (this.caughtExceptions.ContainsKey(local.Slot) && local.Global is null)
            {
                Fail(name, "Обращайтесь к данным исключения через его методы");
            }

            // Reading a local that may still be unassigned fails here, before any load is emitted.
            RequireInitialized(local, name);

            Load(local, Acc(local.Type));
            return ReadPresentLocal(local);
        }
    }
}
