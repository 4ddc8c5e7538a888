/*
 * Declares the enums the FORT compiler's lowering uses for value kinds, control-flow outcomes,
 * visibility, library primitives, collection operations, target platforms, member owners and token
 * forms, plus a path comparer chosen by the host OS. Several enums give aliases the same value as
 * an existing member. Kind.Float32 equals Kind.String and Form.Integer equals Form.Number, so
 * comparisons and switches cannot tell an alias from the member it shares a value with.
 */
namespace Garlavik;

// The value kinds, token forms and flags that the lowering reads. Kind doubles as a runtime type
// tag ((int)kind + 1) and matches TableCellTag for the cell kinds.
public static partial class FortCompiler
{
    /// <summary>
    /// Values are implicit and count up from 0, so inserting or reordering a member shifts the
    /// runtime tag of every later kind.
    /// </summary>
    private enum Kind
    {
        Int32, Int64, String, Bool, Symbol, Address, Date, Decimal, Number,
        Empty, Void, Any, Structure, StructureField, ValueTable, ValueRow,
        Stream, Socket, UdpSocket, Datagram, Tls, Task, Tensor, Model, Database, Query, ByteBuffer,
        PythonObject, NativeProcess, ProcessChannel, SerialPort, SerialPortList, UsbDevice, UsbList,
        Worker, ListWorker, MapWorker, StreamWorker, SocketWorker,
        // Names that single callers use for the scalar kinds whose members CallScalarMember reads.
        Float32 = String, Float64 = Bool, DateTime = Date,
    }

    /// <summary>
    /// Members are single bits and combine, for example Returns | Throws is 6.
    /// </summary>
    [Flags]
    private enum Flow { FallsThrough = 1, Returns = 2, Throws = 4, ExitsLoop = 8 }

    private enum Access { Module, Project, Public }

    private enum LibraryPrimitive
    {
        Print, Length, ByteCount, ByteAt, PathExists, FileSize, And, Or, Xor, Complement, AndroidNumber,
        EmptyHandle, CalendarText, UtcClock,
    }

    private enum HostedGroup { Collections, NumberValues, ValueTables, Streams, Network, NetworkExtended, Threads, AsyncIo, Tls }

    private enum CollectionOperation { Create, Valid, Count, Close, Get, Set, Add, Remove, Contains, Replace }

    private enum CollectionShape { List, Map, FixedArray, Array = FixedArray }

    /// <summary>
    /// No member is 0: List is 1, Map 2, TextMap 3 and Structure 4.
    /// </summary>
    private enum CollectionForms { List = 1, Map, TextMap, Structure }

    internal enum Platform { Windows, Linux, Apple, Android, WindowsAmd64 = Windows, Windows64 = Windows }

    [Flags]
    internal enum MemberOwner
    {
        /// <summary>
        /// Each owner is its own bit, so Containers is 4 + 8 + 256 + 1024 = 1292 and Sequences is
        /// 1036, and a member owned by several kinds can test them with &amp;.
        /// </summary>
        Result = 1, String = 2, List = 4, Array = 8, Symbol = 16, Boolean = 32, Number = 64, Date = 128,
        Map = 256, Structure = 512, Table = 1024, Row = 2048,
        Containers = List | Array | Map | Table,
        Sequences = List | Array | Table,
    }

    private enum Form { Identifier, Decimal, Number, String, Char, Symbol, End, Date, Temporal, Binary, Character = Char, Integer = Number, Done = End }
}

/// <summary>
/// Inside FortCompiler the simple name Platform resolves to the nested enum, so this class must be
/// reached there as Garlavik.Platform.
/// </summary>
internal static class Platform
{
    /// <summary>
    /// Path comparisons ignore case only when the host is Windows.
    /// </summary>
    internal static readonly StringComparer PathComparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
}
