using Iced.Intel;

namespace Garlavik;

// Windows x64 unwind information: every function with «раскрутка» gets an UNWIND_INFO built from
// the pushes, the stack allocation and the frame register of its prologue.
internal sealed partial class Assembler
{
    private const int UnwindPushNonvolatile = 0, UnwindAllocateLarge = 1, UnwindAllocateSmall = 2, UnwindSetFrame = 3;

    /// <summary>One unwind code slot: the prologue offset past the instruction, the operation and its info.</summary>
    private static ushort UnwindCode(int offset, int operation, int info) => (ushort)(offset | (operation | info << 4) << 8);

    /// <summary>The slots for «sub rsp, size»: one for 8 to 128 bytes, two up to 512 KiB − 8, three beyond.</summary>
    private ushort[] UnwindAllocation(int offset, long size)
    {
        if (size <= 0 || size % 8 != 0 || size > uint.MaxValue) Reject("Выделение стека в прологе должно быть положительным и кратным 8");
        if (size <= 128) return [UnwindCode(offset, UnwindAllocateSmall, (int)(size - 8) / 8)];
        if (size <= 512 * 1024 - 8) return [UnwindCode(offset, UnwindAllocateLarge, 0), (ushort)(size / 8)];
        return [UnwindCode(offset, UnwindAllocateLarge, 1), (ushort)size, (ushort)(size >> 16)];
    }

    /// <summary>
    /// UNWIND_INFO version 1. The codes come in prologue order and are written last first, padded
    /// to an even count, and followed by the 4-byte handler slot that BuildUnwind fills.
    /// </summary>
    private byte[] EncodeUnwind(int prologueSize, IReadOnlyList<ushort[]> codes, bool handler = false, int frameRegister = 0, int frameOffset = 0)
    {
        var slots = codes.Reverse().SelectMany(code => code).ToList();
        if (prologueSize > 255 || slots.Count > 255) Reject("Пролог Windows x64 слишком длинный для таблицы раскрутки");
        int count = slots.Count;
        if (slots.Count % 2 != 0) slots.Add(0);
        var info = new byte[4 + slots.Count * 2 + 4];
        info[0] = (byte)(1 | (handler ? 1 : 0) << 3);
        info[1] = (byte)prologueSize;
        info[2] = (byte)count;
        info[3] = (byte)(frameRegister | frameOffset << 4);
        for (int index = 0; index < slots.Count; index++) Put16(info, 4 + index * 2, slots[index]);
        return info;
    }

    /// <summary>Decodes each «раскрутка» prologue: push of a preserved register, sub rsp and the frame register set-up.</summary>
    private List<UnwindFrame> WindowsFrames()
    {
        var frames = new List<UnwindFrame>();
        foreach (var item in functions.Where(item => item.UnwindPrologueEnd is not null))
        {
            where = item.Opening;
            int end = item.UnwindPrologueEnd!.Value;
            var reader = new ByteArrayCodeReader(sections[0].GetRange(item.Start, end - item.Start).ToArray());
            var decoder = Iced.Intel.Decoder.Create(64, reader, 0);
            var codes = new List<ushort[]>();
            int frameRegister = 0, frameOffset = 0;
            while (reader.CanReadByte)
            {
                var instruction = decoder.Decode();
                int after = (int)instruction.NextIP;
                var frame = item.UnwindFrameRegister;
                if (instruction.Code == Code.Push_r64 && Preserved(CallingConvention.Windows).Contains(instruction.Op0Register))
                    codes.Add([UnwindCode(after, UnwindPushNonvolatile, instruction.Op0Register - Iced.Intel.Register.RAX)]);
                else if (instruction.Code is Code.Sub_rm64_imm8 or Code.Sub_rm64_imm32 && instruction.Op0Register == Iced.Intel.Register.RSP)
                    codes.Add(UnwindAllocation(after, (long)instruction.GetImmediate(1)));
                else if (frame != Iced.Intel.Register.None && frameRegister == 0 && instruction.Op0Register == frame
                    && (instruction.Code is Code.Mov_r64_rm64 or Code.Mov_rm64_r64 && instruction.Op1Register == Iced.Intel.Register.RSP
                        || instruction.Code == Code.Lea_r64_m && instruction.MemoryBase == Iced.Intel.Register.RSP
                           && instruction.MemoryIndex == Iced.Intel.Register.None && instruction.MemoryDisplacement64 % 16 == 0
                           && instruction.MemoryDisplacement64 <= 240))
                {
                    frameRegister = frame - Iced.Intel.Register.RAX;
                    frameOffset = instruction.Code == Code.Lea_r64_m ? (int)instruction.MemoryDisplacement64 / 16 : 0;
                    codes.Add([UnwindCode(after, UnwindSetFrame, 0)]);
                }
                else Reject($"Пролог функции «{item.Name}» допускает только push сохраняемых регистров, sub rsp и установку кадра");
            }
            if (item.UnwindFrameRegister != Iced.Intel.Register.None && frameRegister == 0) Reject($"Пролог функции «{item.Name}» не устанавливает регистр кадра");
            frames.Add(new(item.Start, item.End, EncodeUnwind(end - item.Start, codes, item.UnwindHandler is not null, frameRegister, frameOffset), item.UnwindHandler));
        }
        where = default;
        return frames;
    }
}
