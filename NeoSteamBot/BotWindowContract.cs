/*
 * Names the main window after the attached client's process id, and brings an existing window with
 * exactly that title to the front.
 */
using NeoSteamBot.Core;
using System.Runtime.InteropServices;

namespace NeoSteamBot;

static class BotWindowContract
{
    /// <summary>
    /// SW_RESTORE, which restores a minimized window before it is focused.
    /// </summary>
    const int SwRestore = 9;

    public static string Title(ProcessIdentity identity) => $"NSbot - {identity.ProcessId}";

    public static void FocusExisting(ProcessIdentity identity)
    {
        // A null class name matches windows of any class, so only the exact title decides the
        // match.
        nint window = FindWindow(null, Title(identity));
        if (window == 0) return;
        ShowWindow(window, SwRestore);
        SetForegroundWindow(window);
    }

    [DllImport("user32", CharSet = CharSet.Unicode)]
    static extern nint FindWindow(string? className, string windowName);

    [DllImport("user32")]
    static extern bool ShowWindow(nint window, int command);

    [DllImport("user32")]
    static extern bool SetForegroundWindow(nint window);
}
