/*
 * Declares the kernel32 functions the core uses to open a process, read its times, query its
 * memory regions and copy bytes from them.
 */
using System.Runtime.InteropServices;

namespace NeoSteamBot.Core;

// "kernel32" without ".dll" loads kernel32.dll on Windows and libkernel32.so elsewhere.
internal static class NativeMethods
{
    /// <summary>
    /// Sequential layout keeps the fields in the native order, and the nint and nuint fields take
    /// the pointer size of the running process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MemoryBasicInformation
    {
        public nint BaseAddress;
        public nint AllocationBase;
        public uint AllocationProtect;
        public nuint RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }

    /// <summary>
    /// SetLastError lets callers read the failure code with Marshal.GetLastWin32Error, as
    /// ProcessConnection does.
    /// </summary>
    [DllImport("kernel32", SetLastError = true)]
    internal static extern nint OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32", SetLastError = true)]
    internal static extern bool CloseHandle(nint handle);

    /// <summary>
    /// The creation time is a FILETIME count of 100 ns ticks since 1601 UTC, which ProcessIdentity
    /// converts with DateTime.FromFileTimeUtc.
    /// </summary>
    [DllImport("kernel32", SetLastError = true)]
    internal static extern bool GetProcessTimes(nint process, out long creationTime,
        out long exitTime, out long kernelTime, out long userTime);

    [DllImport("kernel32", SetLastError = true)]
    internal static extern nuint VirtualQueryEx(nint process, nint address,
        out MemoryBasicInformation buffer, nuint length);

    /// <summary>
    /// bytesRead reports how many bytes were actually copied, which can be fewer than size.
    /// </summary>
    [DllImport("kernel32", SetLastError = true)]
    internal static extern bool ReadProcessMemory(nint process, nuint baseAddress,
        byte[] buffer, nint size, out nint bytesRead);
}
