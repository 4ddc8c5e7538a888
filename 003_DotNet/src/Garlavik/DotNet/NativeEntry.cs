/*
 * Exposes two cdecl entry points. Dispatch decodes a UTF-8 request, runs it through one shared
 * dispatcher under a lock, and returns a newly allocated NUL-terminated UTF-8 response, which the
 * caller must release with FreeResponse.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
namespace Garlavik.DotNet;

public static unsafe class NativeEntry
{
    private static readonly DotNetDispatcher Session = new();

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    public static byte* Dispatch(byte* request, int length, int* responseLength)
    {
        // The length is zeroed before the other checks, so every null return, including one from a
        // caught exception, leaves it at 0.
        if (responseLength is null) return null;
        *responseLength = 0;
        if (request is null || length <= 0) return null;
        try
        {
            lock (Session)
            {
                string response = Session.Execute(Encoding.UTF8.GetString(new ReadOnlySpan<byte>(request, length)));
                int byteCount = Encoding.UTF8.GetByteCount(response);
                // The extra byte holds the terminating zero written below; the reported length
                // excludes it.
                byte* buffer = (byte*)NativeMemory.Alloc((nuint)byteCount + 1);
                Encoding.UTF8.GetBytes(response.AsSpan(), new(buffer, byteCount));
                buffer[byteCount] = 0;
                *responseLength = byteCount;
                return buffer;
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    public static void FreeResponse(byte* buffer)
    {
        NativeMemory.Free(buffer);
    }
}
