using NeoSteamBot.Core;
using System.Diagnostics;

namespace NeoSteamBot.Tests;

// The stand-in client stubs/bin/NeoSteam, started with the given field values.
sealed class Client : IDisposable
{
    public static readonly string Folder = FindFolder(AppContext.BaseDirectory);
    readonly Process _process;

    public Client(params int[] fields)
    {
        _process = Process.Start(new ProcessStartInfo(Path.Combine(Folder, "NeoSteam"),
            string.Join(" ", fields))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        })!;
        // Blocks until the client reports that it is ready, so tests only scan after its fields
        // are set.
        Assert.Equal("ready", _process.StandardOutput.ReadLine());
    }

    public int Id => _process.Id;

    public void Set(int index, int value)
    {
        _process.StandardInput.WriteLine($"{index} {value}");
        Assert.Equal("ok", _process.StandardOutput.ReadLine());
    }

    public void Dispose()
    {
        // Standard input is closed before WaitForExit, so the client is expected to exit when its
        // input ends.
        _process.StandardInput.Close();
        _process.WaitForExit();
        _process.Dispose();
    }

    public static async Task<ProcessConnection?> Attached(ProcessWatcher watcher, int milliseconds = 5000)
    {
        watcher.Start();
        // Returns null when no connection appears within the given milliseconds.
        for (Stopwatch time = Stopwatch.StartNew(); time.ElapsedMilliseconds < milliseconds; await Task.Delay(20))
            if (watcher.Current is { } current) return current;
        return null;
    }

    /// <summary>
    /// Walks up the parent directories from the test output folder until one of them contains
    /// stubs/bin.
    /// </summary>
    static string FindFolder(string directory) =>
        Directory.Exists(Path.Combine(directory, "stubs", "bin"))
            ? Path.Combine(directory, "stubs", "bin")
            : FindFolder(Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar))!);
}
