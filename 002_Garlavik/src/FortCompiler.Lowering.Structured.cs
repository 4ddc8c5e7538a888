/*
 * Lowers table operations into emitted instruction text. Sorting calls the runtime and prints an
 * error when no column matches. Cell arguments are checked against a numeric type tag before being
 * saved to a local. The record structs bundle the locals for filter terms and for exception
 * handler slots.
 */
using System.Text;

namespace Garlavik;

public static partial class FortCompiler
{
	private sealed partial class Lowering
	{
		/// <summary>
		/// Reads the column-name argument and passes it with the table to the runtime sort. A
		/// negative integer result prints the message and the name, then sets the boolean result to
		/// 0. Any other result jumps straight past that error code.
		/// </summary>
		private Kind SortValueTable(Token name, Local table)
		{
			var by = ReadCollectionArgument(Kind.String);
			Expect(")");
			CallCollectionRuntime("table_sort", [table, by], "_форт_rt_");
			var label = Label();
			Emit("если_знак " + Acc(Kind.Int32) + " >= 0 " + label);
			EmitStringConstant("Столбец не найден");
			EmitPrintCall(name);
			Load(by, Acc(Kind.String));
			EmitPrintCall(name);
			Emit(Acc(Kind.Bool) + " <- 0");
			Emit(label + ":");
			return Kind.Bool;
		}

		private Local ReadTableCellArgument()
		{
			var token = Current;
			var kind = Expression();
			// Tag 0 marks every kind not listed in TableCellTag, so these are rejected here.
			if(TableCellTag(kind) == 0)
				Fail(token, "Неподдерживаемый тип столбца «" + TypeName(kind) + "»");
			return Save(kind);
		}

		private static int TableCellTag(Kind kind) => kind switch
		{
			Kind.Int32 => 1,
			Kind.Int64 => 2,
			Kind.String => 3,
			Kind.Bool => 4,
			Kind.Symbol => 5,
			Kind.Decimal => 8,
			Kind.Number => 9,
			_ => 0,
		};

		private Local SaveTag(int tag)
		{
			Emit(Acc(Kind.Int32) + " <- " + tag);
			return Save(Kind.Int32);
		}

		private void RequireValueTableTarget(Token token)
		{
			RequireGenericTarget(token);
			hostedGroups.Add(HostedGroup.ValueTables);
		}

		/// <summary>
		/// Two of the stores scale the offset by 2. For example, offset 4 writes at
		/// StringHeaderSize+4, 56, 104 and 148.
		/// </summary>
		private void EmitHeaderWords(int offset)
		{
			Emit("[r11+" + (StringHeaderSize + offset) + "] <- 8 edx");
			Emit("[r11+" + (48 + offset * 2) + "] <- 16 edx");
			Emit("[r11+" + (96 + offset * 2) + "] <- 16 edx");
			Emit("[r11+" + (144 + offset) + "] <- 8 edx");
		}

		private void AppendProgramLine(string line, StringBuilder program)
		{
			program.AppendLine(line);
			programLines++;
		}

		private readonly record struct FilterTerm(Local Column, bool UseKey,
			Local LeftTag, Local Right, int Mode, bool AndNext);

		private readonly record struct ExceptionSlots(Local Code, Local Message,
			Local Origin, Local CleanupFailures);

		private readonly record struct ExceptionTarget(string Label,
			int ResourceDepth, ExceptionSlots Slots);
	}
}
