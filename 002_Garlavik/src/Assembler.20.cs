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
