/*
 * Holds the state of registers and stack slots along one path. Copying, equivalence checks and
 * widening are used when paths meet. CallArguments.Read captures the computed facts of the
 * argument registers and incoming stack slots; Apply writes them into a callee state. Because
 * CallArguments, including its StackArguments, compares structurally, it can be used in the key of
 * the return memo.
 */
namespace Garlavik;

using System.Linq;

internal sealed partial class Assembler
{
    private sealed partial class State
    {
        public Dictionary<Iced.Intel.Register, Cell> Registers { get; } = [];
        public Dictionary<long, StackCell> Slots { get; } = [];
        public Dictionary<Iced.Intel.Register, Change> Changes { get; } = [];
        public Dictionary<ulong, Change> Losses { get; } = [];

        /// <summary>
        /// Copies the dictionaries entry by entry, so adding or removing keys in the copy does not
        /// change this state.
        /// </summary>
        public State Copy()
        {
            var result = new State
            {
                Active = Active,
                RedZone = RedZone,
                Compare = Compare
            };
            foreach (var item in Registers) result.Registers.Add(item.Key, item.Value);
            foreach (var item in Slots) result.Slots.Add(item.Key, item.Value);
            foreach (var item in Changes) result.Changes.Add(item.Key, item.Value);
            foreach (var item in Losses) result.Losses.Add(item.Key, item.Value);
            return result;
        }

        public bool Equivalent(State other, bool computed = true)
        {
            // With computed false, Compare and each cell's number, code offset and targets are
            // ignored. Changes and Losses never take part.
            if (Active != other.Active || computed && Compare != other.Compare) return false;
            // Equal counts plus every key of this state found in the other mean both hold the same
            // key sets.
            if (Registers.Count != other.Registers.Count || Slots.Count != other.Slots.Count) return false;
            return Registers.All(item => other.Registers.TryGetValue(item.Key, out var value)
                                         && SameCell(item.Value, value, computed))
                   && Slots.All(item => other.Slots.TryGetValue(item.Key, out var value)
                                        && item.Value.Width == value.Width
                                        && item.Value.Pushed == value.Pushed
                                        && SameCell(item.Value.Value, value.Value, computed));
        }

        /// <summary>
        /// Clears every result of previous computation: the number, the code
        /// offset and the code targets of a value.
        /// </summary>
        private static Cell ForgetComputed(Cell value)
        {
            var result = value;
            result.Number = default;
            result.CodeOffset = null;
            result.Targets = null;
            return result;
        }

        /// <summary>
        /// Retains exactly the facts common to two joining states, widening
        /// each value by discarding what differs between them.
        /// Iced.Intel.Register identity and stack slot selection are preserved; differing
        /// numbers, code values, and flag facts are not.
        /// </summary>
        public State WidenValues(State earlier)
        {
            var result = Copy();
            // Indexes earlier by this state's keys, so earlier must hold every register and slot
            // key of this state, or KeyNotFoundException is thrown.
            foreach (var register in Registers.Keys) result.Registers[register] = WidenCell(Registers[register], earlier.Registers[register]);
            foreach (var slot in Slots.Keys) result.Slots[slot] = Slots[slot] with { Value = WidenCell(Slots[slot].Value, earlier.Slots[slot].Value) };
            if (Compare != earlier.Compare) result.Compare = null;
            return result;
        }

        /// <summary>
        /// Each computed fact stays only if both cells hold the same one; a differing number
        /// becomes default, with every bit unknown.
        /// </summary>
        private static Cell WidenCell(Cell value, Cell earlier) => value with
        {
            Number = value.Number == earlier.Number ? value.Number : default,
            CodeOffset = value.CodeOffset == earlier.CodeOffset ? value.CodeOffset : null,
            Targets = Equals(value.Targets, earlier.Targets) ? value.Targets : null
        };

        private static bool SameCell(Cell left, Cell right, bool computed)
            => computed ? left == right : ForgetComputed(left) == ForgetComputed(right);
    }

    /// <summary>
    /// The computed facts of a cell; Apply writes them onto another cell and keeps that cell's
    /// other fields.
    /// </summary>
    private readonly record struct CallValue(Number Number, long? CodeOffset, CodeTargets? Targets) : IEquatable<CallValue>
    {
        public static CallValue Read(Cell value) => new(value.Number, value.CodeOffset, value.Targets);
        public Cell Apply(Cell value) => value with { Number = Number, CodeOffset = CodeOffset, Targets = Targets };
    }

    /// <summary>An incoming stack argument: its offset, the width of its
    /// slot and its value.</summary>
    private readonly record struct IncomingStackValue(long Offset, int Width, CallValue Value);

    /// <summary>Incoming stack-argument values, ordered by offset.  Equality
    /// is structural.</summary>
    private sealed class StackArguments(IncomingStackValue[] entries) : IEquatable<StackArguments>
    {
        public IEnumerable<IncomingStackValue> Entries => entries;

        public bool Equals(StackArguments? other)
            => other is not null && entries.SequenceEqual(other.Entries);
        public override bool Equals(object? obj) => Equals(obj as StackArguments);
        /// <summary>
        /// Hashes entries in order, matching the order-sensitive SequenceEqual in Equals.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = new HashCode();
            foreach (var entry in entries) hash.Add(entry);
            return hash.ToHashCode();
        }
    }

    /// <summary>The caller context of a function instance: the incoming
    /// value of each register argument and of the stack arguments.</summary>
    private readonly record struct CallArguments(
        CallValue Rcx, CallValue Rdx, CallValue R8, CallValue R9,
        CallValue Rdi, CallValue Rsi, StackArguments? Stack)
    {
        public static CallArguments Read(State state, CallingConvention abi)
        {
            var stack = ReadStackArguments(state, abi);

            return new(
                CallValue.Read(state.Get(Iced.Intel.Register.RCX)),
                CallValue.Read(state.Get(Iced.Intel.Register.RDX)),
                CallValue.Read(state.Get(Iced.Intel.Register.R8)),
                CallValue.Read(state.Get(Iced.Intel.Register.R9)),
                abi == CallingConvention.SystemV ? CallValue.Read(state.Get(Iced.Intel.Register.RDI)) : default,
                abi == CallingConvention.SystemV ? CallValue.Read(state.Get(Iced.Intel.Register.RSI)) : default,
                stack);
        }

        private static StackArguments? ReadStackArguments(State state, CallingConvention abi)
        {
            if (state.Stack is not { } stack) return null;
            // Offsets are re-based to stack - 8, the stack position once an 8-byte return address
            // is pushed.
            var calleeRsp = stack - 8;
            // Windows skips 32 bytes above the stack position. With stack 1000, a Windows argument
            // slot at 1032 gets offset 40, and a SystemV slot at 1000 gets offset 8.
            var firstArgument = stack + (abi == CallingConvention.Windows ? 32 : 0);

            var entries = state.Slots
                .Where(slot => slot.Key >= firstArgument).OrderBy(slot => slot.Key)
                .Where(slot => (Int128)slot.Key - calleeRsp <= long.MaxValue - 256)
                .Select(slot => new IncomingStackValue(slot.Key - calleeRsp, slot.Value.Width, CallValue.Read(slot.Value.Value)))
                .Where(slot => slot.Value != default)
                .ToArray();
            return entries.Length == 0 ? null : new(entries);
        }

        public void Apply(State state)
        {
            void Set(Iced.Intel.Register register, CallValue value)
            {
                // Default values carry no facts and leave the register untouched, which also skips
                // RDI and RSI for Windows contexts.
                if (value != default)
                    state.Registers[register] = value.Apply(state.Get(register));
            }

            Set(Iced.Intel.Register.RCX, Rcx);
            Set(Iced.Intel.Register.RDX, Rdx);
            Set(Iced.Intel.Register.R8, R8);
            Set(Iced.Intel.Register.R9, R9);
            Set(Iced.Intel.Register.RDI, Rdi);
            Set(Iced.Intel.Register.RSI, Rsi);
            if (Stack is not null)
                foreach (var slot in Stack.Entries)
                    state.Slots.Add(slot.Offset, new(slot.Width, slot.Value.Apply(default), false));
        }
    }
}
