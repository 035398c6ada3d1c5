using System.ComponentModel;
using System.Runtime.InteropServices;

namespace NeoSteamBot.Core;

public sealed class ProcessConnection : IDisposable
{
    const uint ProcessQueryInformation = 0x0400, ProcessVmRead = 0x0010;
    int _disposed;

    public ProcessConnection(int processId)
    {
        Handle = NativeMethods.OpenProcess(ProcessQueryInformation | ProcessVmRead, false,
            processId);
        if (Handle == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        try { Identity = ProcessIdentity.Read(Handle, processId); }
        catch { NativeMethods.CloseHandle(Handle); throw; }
    }

    public nint Handle { get; }
    public ProcessIdentity Identity { get; }

    // The process has exited when its times can no longer be read, it reports an exit time, or
    // the id now belongs to a process with another start time.
    internal bool HasExited =>
        !NativeMethods.GetProcessTimes(Handle, out long creation, out long exit, out _, out _) ||
        exit != 0 || creation != Identity.ProcessStartUtc.UtcDateTime.ToFileTimeUtc();

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0) NativeMethods.CloseHandle(Handle);
    }
}
