using System.Diagnostics.CodeAnalysis;

namespace Garlavik
{
    /// <summary>
    /// The records that reading sources, macros, build-time directives and unwind tables keep.
    /// </summary>
    internal sealed partial class Assembler
    {
        /// <summary>
        /// A section the program names: its name, its ELF type (SHT_PROGBITS, SHT_NOBITS or
        /// SHT_INIT_ARRAY: 1, 8 or 14) and its flags (ALLOC, EXECINSTR and WRITE).
        /// </summary>
        private sealed partial record NamedSection
        {
        }

        /// <summary>
        /// Collects low-level details about a statement of code.
        /// Origin is the place a macro's line was written, which expansions record.
        /// Where and the Expansion stack are basically all most code has to deal with.
        /// </summary>
        private sealed record Statement(Location Where, string Text, Location Origin, IReadOnlyList<ExpansionFrame> Expansion);

        /// <summary>
        /// Arguments are optional (no pun intended) when they have a default value.
        /// Variadics take first one and then all that may remain after that.
        /// </summary>
        private sealed record MacroParameter(string Name, string? Default, bool Variadic);

        /// <summary>
        /// Macros have names and text bodies which contains any number of parameters.
        /// A parameter is written in the body as {имя} or %%имя.
        /// </summary>
        private sealed record Macro(MacroParameter[] Parameters, List<Statement> Body);

        /// <summary>
        /// Each если_при_сборке and если_цель pushes a new instance of this record;
        /// иначе_при_сборке sets Otherwise, which turns the part that runs around.
        /// </summary>
        private readonly record struct Conditional(bool ParentActive, bool Matches, bool Otherwise, Location Opening)
        {
            /// <summary>
            /// Whether code may still appear in parts of a source file.
            /// </summary>
            public bool ParentActive { get; init; } = ParentActive;

            /// <summary>
            /// Whether the code in this part of a source file should start.
            /// </summary>
            public bool Matches { get; init; } = Matches;

            /// <summary>
            /// Whether the code in this part of a source file should start
            /// once its иначе_при_сборке has been seen.
            /// </summary>
            public bool Otherwise { get; init; } = Otherwise;

            /// <summary>
            /// Where in a source file the code for this context starts.
            /// </summary>
            public Location Opening { get; init; } = Opening;

            /// <summary>
            /// Tells you when we're either ready to accept code, or supposed to ignore it.
            /// </summary>
            public bool Active => ParentActive && Matches == !Otherwise;
        }

        /// <summary>
        /// Keeps track of instructions by the form they take in source.
        /// Additionally holds the exact bit combinations Form corresponds to.
        /// </summary>
        private readonly record struct RiscVOperation(RiscVForm Form, uint Bits)
        {
            /// <summary>
            /// Identifies an instruction in src.
            /// </summary>
            public RiscVForm Form { get; init; } = Form;

            /// <summary>
            /// Marks the constant bits in an assembled word.
            /// Since we store those for each allowed option we may not use them all,
            /// so we just tell the analyzers not to complain when they are unused.
            /// </summary>
            [SuppressMessage("Style", "IDE0052:Remove unread private members")]
            #pragma warning disable IDE0052
            public uint Bits { get; init; } = Bits;
            #pragma warning restore IDE0052
        }

        /// <summary>
        /// Describes the size and positions of fields in structures
        /// defined by структура and поле.
        /// </summary>
        private sealed record FieldLayout(int Offset, int Size);

        /// <summary>
        /// Tells us how much memory a structure occupies with Size.
        /// Every structure makes its Alignment adjust for largest member.
        /// Fields keeps each field's offset and size; конец_структуры defines the offsets as constants.
        /// </summary>
        private sealed record StructureLayout(int Size, int Alignment)
        {
            /// <summary>
            /// Defines the positions of a structure's "properties".
            /// </summary>
            public Dictionary<string, FieldLayout> Fields { get; } = new(StringComparer.Ordinal);
        }

        /// <summary>
        /// The unwind record of one function declared with раскрутка: its code range, its unwind
        /// info and its handler, kept until the exception table is written.
        /// </summary>
        private sealed record UnwindFrame(
            int Start,
            int End,
            byte[] Info,
            string? Handler = null);

        /// <summary>
        /// All the chunks that build up a complete PE/COFF exception table.
        /// </summary>
        private sealed partial record UnwindSections;
    }
}
