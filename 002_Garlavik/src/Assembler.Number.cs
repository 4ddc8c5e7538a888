/*
 * Tracks a value as known bits plus a mask of which bits are known, optionally narrowed by
 * unsigned bounds. Slicing, bounding, restricting and merging keep these facts consistent. A small
 * holder keeps call references, a depth and a memo of return values for each function and argument
 * context.
 */
namespace Garlavik;

using System.Linq;

internal sealed partial class Assembler
{
    private sealed class CallAnalysis(ILookup<int, Fixup> references, Function root)
    {
        public ILookup<int, Fixup> References { get; } = references;
        /// <summary>
        /// Memo of return values keyed by function and incoming argument context; it starts with
        /// the root function under default arguments mapped to UnknownReturns.
        /// </summary>
        public Dictionary<(Function Function, CallArguments Arguments), CallValue[]> Returns { get; } = new()
        {
            [(root, default)] = UnknownReturns
        };

        public int Depth { get; set; }
    }

    /// <summary>A state value's known facts: the bits proven constant,
    /// optionally bounded.</summary>
    private partial record struct Number(ulong Value, ulong Mask, Bounds? Range = default) : IEquatable<Number>
    {
        /// <summary>
        /// The value is cut to WidthMask(bytes), so it has no set bits outside its mask.
        /// </summary>
        public static Number Known(ulong value, int bytes) => new(value & WidthMask(bytes), WidthMask(bytes));
        public ulong Value { get; set; } = Value;
        public ulong Mask { get; set; } = Mask;
        public Bounds? Range { get; init; } = Range;

        public Number Slice(int bytes, int shift = 0)
        {
            var selected = WidthMask(bytes);
            Bounds? subrange = null;
            // The range survives only when Min and Max agree above the slice. With selected 0xFF
            // and no shift, 0x1234..0x12FF keeps 0x34..0xFF, but 0x12F0..0x1310 drops the range.
            if (Range is { } slice && (slice.Min >> shift & ~selected) == (slice.Max >> shift & ~selected))
            {
                subrange = new((slice.Min >> shift) & selected, (slice.Max >> shift) & selected);
            }

            return new((Value >> shift) & selected, (Mask >> shift) & selected, subrange);
        }

        public Bounds Bounds()
        {
            // Unknown bits are zero in Value, so Value is the smallest possible pattern and Value
            // | ~Mask the largest; Range can only tighten these.
            var minimum = Range is { } range ? Math.Max(Value, range.Min) : Value;
            var maximum = Range is { } upper ? Math.Min(Value | ~Mask, upper.Max) : Value | ~Mask;
            return new(minimum, maximum);
        }

        public Number? Restrict(Bounds range)
        {
            var bounds = Bounds();
            var intersection = new Bounds(Math.Max(bounds.Min, range.Min), Math.Min(bounds.Max, range.Max));
            if (intersection.Min > intersection.Max) return null;

            var differences = intersection.Min ^ intersection.Max;
            // Bits above the highest differing bit form the prefix shared by every value in the
            // intersection. The shift is split in two because C# reduces a shift count of 64 to 0;
            // if bit 63 differs, the split shift gives 0.
            var shared = differences == 0 ? ulong.MaxValue : ulong.MaxValue << System.Numerics.BitOperations.Log2(differences) << 1;
            // Null when a known bit contradicts the shared prefix, so no value fits.
            if (((Value ^ intersection.Min) & Mask & shared) != 0) return null;
            var fixedValue = Value | (intersection.Min & shared);
            var fixedMask = Mask | shared;
            // The range is dropped when the bits alone describe it. Unknown bits with range
            // 0x10..0x1F give shared ...FFF0 and fixed value 0x10, and 0x10 | 0xF is 0x1F.
            var refined = intersection.Min == fixedValue && intersection.Max == (fixedValue | ~fixedMask)
                ? null
                : (Bounds?)intersection;
            return new(fixedValue, fixedMask, refined);
        }

        /// <summary>Generalizes two known values into a consistent per-bit mask.</summary>
        public Number Common(Number other)
        {
            var shared = Mask & other.Mask & ~(Value ^ other.Value);
            var leftRange = Bounds();
            var rightRange = other.Bounds();

            // Keeps bits known and equal in both, bounded by the hull of both ranges; a null from
            // Restrict becomes default, with every bit unknown.
            return new Number(Value & shared, shared)
                .Restrict(new(Math.Min(leftRange.Min, rightRange.Min), Math.Max(leftRange.Max, rightRange.Max))).GetValueOrDefault();
        }
    }
}
