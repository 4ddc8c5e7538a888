/*
 * Declares the immutable records the compiler uses to describe procedures with their parameters
 * and locals, and how call arguments are placed by register and offset.
 */
namespace Garlavik;

public static partial class FortCompiler {
	sealed partial record Unit;

	sealed record Parameter(Token Name, Kind Type);

	/// <summary>
	/// Only name, symbol, parameters, result, unit and the int Open are required; the flags default
	/// to false, the optional references to null, and Access to Project.
	/// </summary>
	sealed record Procedure(Token Name, string Symbol, Parameter[] Parameters, Kind Result, Unit Unit, int Open, bool Script = false, bool Export = false, bool External = false, string? Library = null, LibraryPrimitive? Intrinsic = null, HostedFunction? Hosted = null, GenericRoutine? Generic = null, Access Access = Access.Project, NativeAdapter? Adapter = null) { }

	/// <summary>
	/// Everything after CanAssign is optional, defaulting to null or false.
	/// </summary>
	record struct Local(int Slot, Kind Type, bool CanAssign, string? Global = null, string? DefaultString = null, bool DefaultIsDigit = false, bool WideNumber = false);
	readonly record struct Argument(string Register, int Offset);
	/// <summary>
	/// Holds each argument's register and offset, with StackBytes kept as a separate value.
	/// </summary>
	sealed record CallLayout(Argument[] Arguments, int StackBytes);
	sealed partial record GenericRoutine(bool Map, CollectionOperation Operation);
}
