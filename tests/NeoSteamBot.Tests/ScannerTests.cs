using NeoSteamBot.Core;

namespace NeoSteamBot.Tests;

public class ScannerTests
{
    [Fact]
    public async Task ScanRefineInspectAndFindPointersInTheClient()
    {
        using Client client = new(271828182, 314159265, 7);
        await using ProcessWatcher watcher = new(TimeSpan.FromMilliseconds(50), client.Id, null, null);
        ProcessMemoryScanner scanner = new((await Client.Attached(watcher))!);

        MemoryScanState found = scanner.ScanInt32(314159265);
        Assert.NotEmpty(found.Addresses);
        // Field 1 changes from 314159265 to 161803398, so only its address still matches after the
        // refine.
        client.Set(1, 161803398);
        MemoryScanState refined = scanner.RefineInt32(found, x => x == 161803398, 161803398);
        uint address = Assert.Single(refined.Addresses);
        Assert.Equal(161803398, scanner.ReadValues(refined.Addresses)[address]);

        AddressStructureSample sample = Assert.Single(scanner.InspectStructures(refined.Addresses));
        Assert.Equal(161803398, sample.Cells.Single(x => x.Offset == 0).Signed);
        // The first field value sits 4 bytes before the refined address.
        Assert.Equal(271828182, sample.Cells.Single(x => x.Offset == -4).Signed);

        // Some value in memory points 4 bytes before the found field, so the offset from that
        // pointer to the target is 4.
        PointerSourceMatch match = Assert.Single(scanner.FindPointerSources(refined.Addresses),
            x => x.Value == address - 4);
        Assert.Equal(4, match.Delta);

        // The pointer's page is readable; the page at 0x10000 is not mapped in the client.
        MemoryRangeSnapshot page = scanner.SnapshotRange(match.Address & ~0xfffu, 4096);
        Assert.Equal((4096, 0), (page.ReadableBytes, page.UnreadableBytes));
        Assert.Equal(4096, scanner.SnapshotRange(0x10000, 4096).UnreadableBytes);
    }

    [Fact]
    public async Task ScannerRejectsBadArgumentsAndAnotherLifetime()
    {
        using Client client = new(5);
        await using ProcessWatcher watcher = new(TimeSpan.FromMilliseconds(50), client.Id, null, null);
        ProcessMemoryScanner scanner = new((await Client.Attached(watcher))!);
        // An alignment of 0 and a second argument of 10 to InspectStructures must both be out of
        // range.
        Assert.Throws<ArgumentOutOfRangeException>(() => scanner.ScanInt32(5, alignment: 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => scanner.InspectStructures([0x400000u], 10));
        MemoryScanState state = scanner.ScanInt32(5);
        // Moving the recorded start time by one tick makes the state look like it came from
        // another process instance, which Refine must reject.
        state.ProcessStartUtc = state.ProcessStartUtc.AddTicks(1);
        Assert.Throws<InvalidOperationException>(() => scanner.RefineInt32(state, _ => true, 5));
    }
}
