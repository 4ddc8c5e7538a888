using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Iced.Intel;

namespace Garlavik
{
    /// <summary>
    /// Everything you need to assemble directly from .NET, without going through a command line.
    /// </summary>
    internal sealed partial class Assembler
    {
        /// <summary>
        /// We keep a few details about each of the program's sections.
        /// Name is the section title M68K needs to determine where it must not reuse registers.
        /// (NOTE Inline and Interrupt reserve registers a-d and t respectively.)
        /// Type is either ELF's SHT_PROGBITS or SHT_NOBITS (respectively 1 or 8).
        /// Flags are just the basic ALLOC, EXECINSTR, and WRITE.
        /// Most newer assemblers also allow COMPRESSED to be used with all sections.
        /// Garlavik lets you 'compress' just one specific section and use the rest uncompressed.
        /// </summary>
        private sealed partial record NamedSection
        {
        }

        /// <summary>
        /// Collects low-level details about a statement of code.
        /// Origin explains .include, .macro, and .push/.pop and isn't interesting elsewhere.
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
        /// Parameters are expanded with modern assembler's \ operator (not Z80).
        /// </summary>
        private sealed record Macro(MacroParameter[] Parameters, List<Statement> Body);

        /// <summary>
        /// Each .if, .ifdef, and .ifndef pushes a new instance of this record.
        /// Otherwise can flip start whether it matches (else) or opposes (elif).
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
            /// the moment we see a matching .otherwise (that is front .else) 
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
        /// defined via .stt and .ltt or .utt.
        /// </summary>
        private sealed record FieldLayout(int Offset, int Size);

        /// <summary>
        /// Tells us how much memory a structure occupies with Size.
        /// Every structure makes its Alignment adjust for largest member.
        /// We keep Fields around just so .ltt can .include them and .utt can .share.
        /// </summary>
        private sealed record StructureLayout(int Size, int Alignment)
        {
            /// <summary>
            /// Defines the positions of a structure's "properties".
            /// </summary>
            public Dictionary<string, FieldLayout> Fields { get; } = new(StringComparer.Ordinal);
        }

        /// <summary>
        /// Sometimes we need to remember where a .try/.except block's assigned words go.
        /// These we'll hold on to until we know what we need to write out for one function.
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
