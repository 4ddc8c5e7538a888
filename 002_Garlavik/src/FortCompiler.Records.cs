/*
 * Groups small private types used by the compiler: value records for collection shapes,
 * constructors, hosted functions, module variables and types and native adapters, a recorder of
 * call names per procedure, and an exception that carries syntax cards.
 */
namespace Garlavik;

public static partial class FortCompiler
{
    private readonly record struct CollectionType(CollectionShape Shape, Kind KeyOrElement, Kind Value);

    private readonly record struct Constructor(Token Name, GenericRoutine Routine);

    private sealed record HostedFunction(HostedGroup Group, string Symbol, bool Path = false);

    private sealed record ModuleVariable(
        Unit Unit,
        Access Access,
        Local Storage,
        ulong Initial,
        bool Decimal
    );

    private sealed record ModuleType(Unit Unit, Access Access, Kind Kind);

    private sealed record NativeAdapter(string Library, string Function, bool WindowsPath);

    private sealed class SymbolCollector
    {
        /// <summary>
        /// Keys compare by reference, so two procedures that are equal by value keep separate call
        /// sets.
        /// </summary>
        private readonly Dictionary<Procedure, HashSet<Token>> calls = new(
            ReferenceEqualityComparer.Instance
        );

        public void Call(Procedure procedure, Token name)
        {
            if (!calls.TryGetValue(procedure, out HashSet<Token>? known))
            {
                calls.Add(procedure, known = []);
            }

            // Recording the same name twice for one procedure keeps a single entry, since the set
            // drops duplicates.
            known.Add(name);
        }

        public IEnumerable<Token> Calls(Procedure procedure)
        {
            // An unrecorded procedure yields a new empty set instead of null and is not added to
            // the map.
            return calls.TryGetValue(procedure, out HashSet<Token>? known) ? known : new HashSet<Token>();
        }
    }

    private sealed record CompletionCursor(string Source, int Line, int Column);

    private sealed class CompletionFound(IReadOnlyList<FortSyntaxCard> cards) : Exception
    {
        public IReadOnlyList<FortSyntaxCard> Cards { get; } = cards;
    }
}
