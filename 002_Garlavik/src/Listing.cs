/*
 * Renders assembled listing rows as text. The output starts with a header naming the target, its
 * architecture and its addressing mode. Each row then gets its source location and section offset,
 * any macro expansion frames with their local labels, and an optional note. After that come either
 * the raw bytes or the decoded instructions, along with their register and flag effects.
 */
namespace Garlavik;

public static class Listing
{
    public static string Format(IEnumerable<ListingLine> rows, string target)
    {
        // Only "x16" and the three listed names are matched exactly; rv32i is a prefix test and
        // arm64 a substring test. Anything else, such as "linux64-obj", falls back to x86-64.
        var architecture = target switch
        {
            "x16" => "x86-16",
            "x86" or "win32-obj" or "linux32-obj" => "i386",
            _ when target.StartsWith("rv32i", StringComparison.Ordinal) => "RV32I",
            _ when target.Contains("arm64", StringComparison.Ordinal) => "ARM64",
            _ => "x86-64"
        };
        // Targets ending in -obj get a header saying the linker fills in external addresses.
        var addressing = target.EndsWith("-obj", StringComparison.Ordinal)
            ? "объект до компоновки, внешние адреса подставит компоновщик"
            : "после размещения секций";
        var builder = new System.Text.StringBuilder(
            $"Цель {target} · {architecture} · без оптимизатора · {addressing}\n");
        foreach (var row in rows)
        {
            // The offset is printed as eight uppercase hex digits, so 26 becomes 0000001A.
            builder.AppendLine($"{row.Source}:{row.Line}  {row.Section}+{row.Offset:X8}  {row.Statement}");
            foreach (var frame in row.Expansion)
            {
                builder.AppendLine($"  раскрытие {frame.Macro} #{frame.Instance} в {frame.Source}:{frame.Line} → {frame.BodySource}:{frame.BodyLine}");
                foreach (var pair in frame.LocalLabels)
                    builder.AppendLine($"    {pair.Key} → {pair.Value}");
            }
            if (row.Note is not null) builder.AppendLine($"  {row.Note}");
            // Raw bytes appear only when the row has no decoded instructions, and an ellipsis is
            // added when Length exceeds 16.
            if (row.Instructions.Count == 0 && row.Length != 0)
                builder.AppendLine($"  {row.Length} байт  {row.Bytes}{(row.Length > 16 ? "…" : "")}");
            foreach (var item in row.Instructions)
            {
                // Left-aligning the bytes in 30 characters and right-aligning the length in two
                // keeps the text column lined up.
                builder.AppendLine($"  {item.Offset:X8}  {item.Bytes,-30} {item.Length,2} б  {item.Text}");
                // Each effect line is printed only when its string is non-empty.
                if (item.Reads.Length != 0) builder.AppendLine($"    читает {item.Reads}");
                if (item.Writes.Length != 0) builder.AppendLine($"    изменяет {item.Writes}");
                if (item.FlagsRead.Length != 0) builder.AppendLine($"    читает флаги {item.FlagsRead}");
                if (item.FlagsWritten.Length != 0) builder.AppendLine($"    изменяет флаги {item.FlagsWritten}");
                if (item.CallClobbers.Length != 0) builder.AppendLine($"    вызов может изменить по ABI {item.CallClobbers}");
            }
        }
        return builder.ToString();
    }
}
