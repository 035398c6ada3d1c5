/*
 * Records who a process is: its id, its creation time, the path of its executable and a hex
 * SHA-256 of that file, all read through a handle that is already open.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace NeoSteamBot.Core;

public sealed record ProcessIdentity(int ProcessId, DateTimeOffset ProcessStartUtc,
    string ExecutablePath, string Sha256)
{
    internal static ProcessIdentity Read(nint handle, int processId)
    {
        // The creation time comes from the handle, so it is the same value that
        // ProcessConnection.HasExited compares against later.
        if (!NativeMethods.GetProcessTimes(handle, out long creation, out _, out _, out _))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        using Process process = Process.GetProcessById(processId);
        // MainModule can be null, and that case throws instead of hashing nothing.
        string path = process.MainModule?.FileName
            ?? throw new InvalidOperationException("The process has no executable.");
        using SHA256 sha = SHA256.Create();
        using FileStream file = File.OpenRead(path);
        // The x2 format writes each hash byte as two lowercase hex digits, which gives 64
        // characters.
        return new(processId, new DateTimeOffset(DateTime.FromFileTimeUtc(creation)), path,
            string.Concat(sha.ComputeHash(file).Select(x => x.ToString("x2"))));
    }
}
