using NeoSteamBot.Core;

namespace NeoSteamBot.Tests;

public class StartTests
{
    [Fact]
    public void ParseReadsALaunchRequestInEitherOrder()
    {
        Assert.Null(BotLaunchRequest.Parse([]));
        // Order does not matter: --birth may come before --pid.
        Assert.Equal(new BotLaunchRequest(42, 133000000000000000),
            BotLaunchRequest.Parse(["--birth", "133000000000000000", "--pid", "42"]));
    }

    [Theory]
    [InlineData("--pid", "42", "--start", "7")]
    [InlineData("--pid", "42", "--birth")]
    [InlineData("--pid", "42", "--pid", "42")]
    [InlineData("--pid", "x", "--birth", "7")]
    [InlineData("--pid", "0", "--birth", "7")]
    [InlineData("--pid", "99999999999", "--birth", "7")]
    public void ParseRejectsMalformedRequests(params string[] args) =>
        Assert.Throws<FormatException>(() => BotLaunchRequest.Parse(args));

    [Fact]
    public async Task WatcherWithoutProcessIdAttachesToTheClientUntilItExits()
    {
        // The client is not in a using statement, because the test disposes it to make the process
        // exit.
        Client client = new(1);
        await using ProcessWatcher watcher = new(TimeSpan.FromMilliseconds(50), null, null, null);
        ProcessConnection? connection = await Client.Attached(watcher);
        Assert.NotNull(connection);
        Assert.True(ProcessWatcher.IsSupported(connection!.Identity));
        // Only the file name changes, so a different name in the same folder is not supported.
        Assert.False(ProcessWatcher.IsSupported(connection.Identity with
        {
            ExecutablePath = Path.Combine(Client.Folder, "Other")
        }));
        client.Dispose();
        // Waits up to about 2 seconds, 100 rounds of 20 ms, for the watcher to notice the exit.
        for (int i = 0; i < 100 && watcher.Current == connection; i++) await Task.Delay(20);
        Assert.NotEqual(connection, watcher.Current);
    }

    [Fact]
    public async Task WatcherWithProcessIdChecksBirthAndFolder()
    {
        using Client client = new(1);
        long birth;
        // Reads the real birth time through a direct connection, which is closed before the
        // watcher opens its own.
        using (ProcessConnection connection = new(client.Id))
            birth = connection.Identity.ProcessStartUtc.UtcDateTime.ToFileTimeUtc();
        // The upper-cased folder still matches because the folder check ignores case.
        await using (ProcessWatcher watcher = new(TimeSpan.FromMilliseconds(50), client.Id,
                         birth, Client.Folder.ToUpperInvariant()))
            Assert.Equal(client.Id, (await Client.Attached(watcher))?.Identity.ProcessId);
        // Off by one FILETIME tick, the birth filter rejects the client, so nothing attaches
        // within 1 second.
        await using (ProcessWatcher watcher = new(TimeSpan.FromMilliseconds(50), client.Id,
                         birth + 1, Client.Folder))
            Assert.Null(await Client.Attached(watcher, 1000));
    }
}
