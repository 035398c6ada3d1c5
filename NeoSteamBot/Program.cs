/*
 * Starts the bot by parsing the launch arguments and waiting for a ProcessWatcher to detect a
 * target process. MainForm runs only when that process is supported and no other instance holds
 * the named mutex for it. Every early exit disposes the watcher synchronously; otherwise the
 * watcher is handed to MainForm.
 */
using NeoSteamBot.Core;
using System.Diagnostics;
using System.Threading;

namespace NeoSteamBot;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
            MessageBox.Show(
                e.Exception.Message,
                "NSbot",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

        BotLaunchRequest? launch;
        // Arguments that fail to parse end the program without any message.
        try { launch = BotLaunchRequest.Parse(args); }
        catch { return; }
        ProcessWatcher watcher = new(TimeSpan.FromMilliseconds(100),
            launch?.ProcessId, launch?.BirthFileTime,
            launch is null ? null : AppContext.BaseDirectory.TrimEnd(
                Path.DirectorySeparatorChar));
        watcher.Start();
        Stopwatch detectionWindow = Stopwatch.StartNew();
        // Checks every 25 ms until a connection appears or the detection window runs out.
        while (detectionWindow.Elapsed < StartupPolicy.DetectionWindow
            && watcher.Current is null) Thread.Sleep(25);
        if (watcher.Current is null ||
            !ProcessWatcher.IsSupported(watcher.Current.Identity))
        {
            watcher.DisposeAsync().AsTask().GetAwaiter().GetResult();
            return;
        }
        // Current is read again because the watcher keeps running and may replace or clear it
        // after the checks above.
        ProcessConnection? connection = watcher.Current;
        if (connection is null)
        {
            watcher.DisposeAsync().AsTask().GetAwaiter().GetResult();
            return;
        }
        ProcessIdentity identity = connection.Identity;
        using Mutex mutex = new(true,
            $@"Local\OBDAREN.NSbot.{identity.ProcessId}.{identity.ProcessStartUtc.UtcDateTime.ToFileTimeUtc():X}",
            out bool created);
        // The mutex name combines the process id with its start time in hex, so a reused id gets a
        // fresh name. If the mutex already existed, another instance serves this process, so that
        // window is focused instead.
        if (!created)
        {
            BotWindowContract.FocusExisting(identity);
            watcher.DisposeAsync().AsTask().GetAwaiter().GetResult();
            return;
        }
        Application.Run(new MainForm(watcher));
    }
}
