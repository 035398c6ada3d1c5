namespace NeoSteamBot.Core;

public static class StartupPolicy
{
    // The client's process name, without extension.
    public const string ProcessName = "NeoSteam";

    public static TimeSpan DetectionWindow { get; } = TimeSpan.FromSeconds(5);
}
