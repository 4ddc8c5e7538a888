using Iced.Intel;

namespace Garlavik;

// The state that the COFF writer, the Mach-O writer and the ABI verifier's function walk hand by
// reference to their helpers.
internal sealed partial class Assembler
{
    private static class ElfSectionType
    {
        public const int Null = 0, ProgBits = 1, NoBits = 8, InitArray = 14;
    }

    private struct CoffBuildState
    {
        public Assembler Owner;
        public Dictionary<string, int> named;
        public List<byte> symbolTable;
        public List<byte> stringTable;
        public byte[] result;
        public bool overflow;
    }

    private struct ImageLayout
    {
        public int textStart;
        public int relocationStart;
        public byte[] image;
        public List<(Fixup, MachSymbol, int)> relocations;
    }

    private struct FunctionAnalysis
    {
        public Function item;
        public Assembler Owner;
        public CallingConvention CallingAbi;
        public CallAnalysis calls;
        public CallArguments? arguments;
        public Iced.Intel.Register[] preserved;
        public int[] widths;
        public Dictionary<int, ListingSpan> data;
        public Dictionary<int, Decoded> machine;
        public ILookup<int, (LifetimeEvent Value, int Index)> events;
        public Queue<(int Offset, int Attempt, State State, bool Widen)> work;
        public InstructionInfoFactory factory;
        public List<CallValue> returned;
    }
}

internal sealed partial class Assembler
{
    /// <summary>One call instruction under analysis: its step, the ABI a target without its own
    /// takes, and the index register of a call through a table.</summary>
    private sealed class CallSite
    {
        public Decoded step = null!;
        public CallingConvention fallback;
        public Iced.Intel.Register indexRegister;

        public (Function?, CallingConvention) ResolveTarget(Function? function) => (function, function?.Abi ?? fallback);

        /// <summary>Narrows the index register to the values that lead to one target.</summary>
        public void SetIndexNumber(State state, Number number) =>
            state.Registers[Canonical(indexRegister)] = state.Get(indexRegister) with { Number = number };
    }

    /// <summary>The state after a call returns under Abi, with the stack pointer of the call.</summary>
    private sealed class ReturnState
    {
        public CallingConvention Abi;
        public long stack;

        public bool IsAboveStack(long slot) => slot >= stack;
    }
}
