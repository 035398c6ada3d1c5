/*
 * Holds an Int32 scan result together with the process identity it came from, so a later refine
 * can tell whether the process instance is the same.
 */
namespace NeoSteamBot.Core;

public sealed class MemoryScanState
{
    public int ProcessId { get; set; }
    public DateTimeOffset ProcessStartUtc { get; set; }
    public string ExecutableSha256 { get; set; } = "";
    public int SearchedValue { get; set; }
    public int Alignment { get; set; }
    public DateTimeOffset CapturedUtc { get; set; }
    public bool Truncated { get; set; }
    public List<uint> Addresses { get; set; } = new();
}
