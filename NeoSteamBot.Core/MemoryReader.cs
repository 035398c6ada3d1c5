/*
 * Copies bytes out of the connected process's address space and decodes four of them as a
 * little-endian Int32.
 */
using System.Buffers.Binary;

namespace NeoSteamBot.Core;

public sealed class MemoryReader
{
    private readonly ProcessConnection _connection;

    public MemoryReader(ProcessConnection connection)
    {
        _connection = connection;
    }

    // True only when all count bytes were read.
    public bool TryReadBytes(nuint address, int count, out byte[] bytes)
    {
        bytes = new byte[count];
        // A partial copy returns false even when the call succeeds, because read must equal count.
        return NativeMethods.ReadProcessMemory(_connection.Handle, address, bytes, count,
                   out nint read) && read == count;
    }

    /// <summary>
    /// The uint address widens to nuint, so only the low 4 GB can be reached this way; value is 0
    /// when the read fails.
    /// </summary>
    public bool TryReadInt32(uint address, out int value)
    {
        bool read = TryReadBytes(address, sizeof(int), out byte[] bytes);
        value = read ? BinaryPrimitives.ReadInt32LittleEndian(bytes) : 0;
        return read;
    }
}
