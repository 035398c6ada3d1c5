/*
 * Polls on a background task to keep at most one connection to the client. Once the connected
 * process has exited, the connection is dropped. The watcher then attaches either to the given
 * process id or to the first process with the client's name, as long as it passes the optional
 * birth-time and folder filters. Other threads read Current, which is why the field is volatile.
 * Polling starts only after Start is called, and DisposeAsync stops the loop before it closes the
 * connection.
 */
using System.Diagnostics;

namespace NeoSteamBot.Core;

public sealed class ProcessWatcher : IAsyncDisposable
{
    readonly TimeSpan _interval;
    readonly int? _processId;
    readonly long? _birthFileTime;
    readonly string? _baseDirectory;
    readonly CancellationTokenSource _stop = new();
    Task _polling = Task.CompletedTask;
    volatile ProcessConnection? _current;

    public ProcessWatcher(TimeSpan interval, int? processId, long? birthFileTime,
        string? baseDirectory)
    {
        _interval = interval;
        _processId = processId;
        _birthFileTime = birthFileTime;
        _baseDirectory = baseDirectory;
    }

    public ProcessConnection? Current => _current;

    /// <summary>
    /// Only the executable's file name without its extension is compared, ignoring case, so any
    /// folder qualifies.
    /// </summary>
    public static bool IsSupported(ProcessIdentity identity) => string.Equals(
        Path.GetFileNameWithoutExtension(identity.ExecutablePath), StartupPolicy.ProcessName,
        StringComparison.OrdinalIgnoreCase);

    public void Start() => _polling = Task.Run(PollAsync);

    async Task PollAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            Poll();
            // A cancellation during the delay ends the loop quietly; a Poll that is already
            // running finishes first.
            try { await Task.Delay(_interval, _stop.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    void Poll()
    {
        if (_current is { } current)
        {
            // A live connection is kept as it is, so no new search happens until its process
            // exits.
            if (!current.HasExited) return;
            // Current reports null before the handle is closed.
            _current = null;
            current.Dispose();
        }
        if (_processId is int processId)
        {
            _current = TryAttach(processId);
            return;
        }
        foreach (Process process in Process.GetProcessesByName(StartupPolicy.ProcessName))
        {
            // The ??= operator stops attaching after the first match, but every Process object is
            // still disposed.
            using (process) _current ??= TryAttach(process.Id);
        }
    }

    ProcessConnection? TryAttach(int processId)
    {
        ProcessConnection connection;
        // Any failure to open or identify the process, such as access being denied or the process
        // vanishing, counts as no match.
        try { connection = new ProcessConnection(processId); }
        catch (Exception) { return null; }
        ProcessIdentity identity = connection.Identity;
        // The birth time is compared as a FILETIME, so a new process that reuses the id is
        // rejected; the folder check compares the whole directory and ignores case.
        if ((_birthFileTime is null ||
             identity.ProcessStartUtc.UtcDateTime.ToFileTimeUtc() == _birthFileTime) &&
            (_baseDirectory is null || string.Equals(Path.GetDirectoryName(identity.ExecutablePath),
                _baseDirectory, StringComparison.OrdinalIgnoreCase)))
            return connection;
        connection.Dispose();
        return null;
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        // Waiting for the loop to finish means Poll cannot set a new connection after the one
        // below is closed.
        await _polling.ConfigureAwait(false);
        _current?.Dispose();
        _current = null;
    }
}
