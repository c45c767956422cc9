/*
 * Tests Dante.Core's conmon services on a DanteTestHost whose network is the text passed to
 * UseNetwork, built from DanteTestHost.Device entries. Each entry gives a name, an id and key =
 * value lines. Tests that change the network keep the path UseNetwork returns and pass it to
 * Rewrite while the host runs. Until is awaited on a condition before asserting, so that changes
 * and telemetry arriving after a call are allowed for.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Dante.Core.Conmon;
using Dante.Core.Conmon.Models;
using Dante.Core.DeviceInfo;
using Dante.Core.DeviceInfo.Models;
using Dante.Core.Services;

namespace Dante.Core.Tests;

public class ConmonServicesTests
{
    /// <summary>
    /// The interface fields after the address map onto the first five values of ConmonIfStatsLink,
    /// as the IfStats test shows for Console. The levels test expects Stage's three tx channels as
    /// Red, Green and Grey, in channel order.
    /// </summary>
    private static readonly string Stage = DanteTestHost.Device("Stage", "001DC1FFFE000001",
        "manufacturer_id = 00000a\nmanufacturer_name = Acme\nmodel_id = sb16\nmodel_name = SB16\nmodel_version = 2.1.0\n" +
        "device_type = 0x2\ndevice_type_string = Brooklyn\nfirmware_version = 4.2.1.7\nlock = 1\n" +
        "interface = 192.168.1.10 | 1000 | 12 | 3 | 0 | 2\ntx = 1 | audio | Mic 1 | 0\ntx = 2 | audio | Mic 2 | 123\ntx = 3 | audio | Mic 3 | 124");

    /// <summary>
    /// Console has no lock line and no firmware_version. The snapshot test expects it Unlocked,
    /// with DanteVersion taken from software_version.
    /// </summary>
    private static readonly string Console = DanteTestHost.Device("Console", "001DC1FFFE000002",
        "model_name = CON64\nmodel_version = 1.0\nsoftware_version = 4.3.0.2\n" +
        "interface = 192.168.1.20 | 1000 | 40 | 55 | 1 | 0\ninterface = 192.168.2.20 | 100 | 5 | 6 | 0 | 9\ntx = 1 | audio | Main L");

    /// <summary>
    /// UseNetwork must run before the host is created and started.
    /// </summary>
    private static async Task<DanteTestHost> StartAsync(string network)
    {
        DanteTestHost.UseNetwork(network);
        var host = new DanteTestHost();
        await host.StartAsync();
        return host;
    }

    [Fact]
    public async Task TransmitSignals_GiveEachTxChannelItsLevel_UntilTheLastLeaseEnds()
    {
        await using var host = await StartAsync(Stage + Console);
        var service = host.Get<ITransmitSignalService>();
        var levels = new ConcurrentDictionary<(string, ushort), AudioSignalLevel>();
        var received = 0;
        using var subscription = service.SignalUpdates.Subscribe(s =>
        {
            levels[(s.DeviceName, s.ChannelId)] = s.Level;
            Interlocked.Increment(ref received);
        });

        var first = service.Acquire();
        var second = service.Acquire();
        // Four levels means all tx channels: three on Stage and one on Console.
        await DanteTestHost.Until(() => levels.Count == 4);
        Assert.Equal(
            [(("Console", 1), AudioSignalLevel.Grey), (("Stage", 1), AudioSignalLevel.Red),
             (("Stage", 2), AudioSignalLevel.Green), (("Stage", 3), AudioSignalLevel.Grey)],
            levels.OrderBy(l => l.Key).Select(l => ((l.Key.Item1, (int)l.Key.Item2), l.Value)));

        // One lease left keeps the session; releasing it stops the telemetry.
        first.Dispose();
        // Updates must keep arriving after the first release, which shows one remaining lease
        // keeps the session.
        var seen = Volatile.Read(ref received);
        await DanteTestHost.Until(() => Volatile.Read(ref received) > seen);
        second.Dispose();
        // The first delay lets updates already in flight land before the count is sampled. An
        // unchanged count over the second delay shows telemetry stopped.
        await Task.Delay(300);
        seen = Volatile.Read(ref received);
        await Task.Delay(300);
        Assert.Equal(seen, Volatile.Read(ref received));

        // A lease released while its session is still starting leaves no session running.
        service.Acquire().Dispose();
        await Task.Delay(300);
        seen = Volatile.Read(ref received);
        await Task.Delay(300);
        Assert.Equal(seen, Volatile.Read(ref received));
    }

    [Fact]
    public async Task DeviceIdentity_ComesFromTheNetwork_AndIsAskedAgainWhenTheDeviceReturns()
    {
        var path = DanteTestHost.UseNetwork(Stage + Console);
        await using var host = new DanteTestHost();
        await host.StartAsync();
        var identities = host.Get<IConmonDeviceIdentityService>();

        Assert.Equal(
            new ConmonDeviceIdentity("Stage", "00000a", "Acme", "sb16", "SB16", "2.1.0", "0x2", "Brooklyn", "4.2.1.7", null),
            await identities.GetIdentityAsync("stage"));
        Assert.Equal("4.3.0.2", (await identities.GetIdentityAsync("Console"))!.DanteVersion);

        // A device that leaves and comes back (here with new firmware) is asked again.
        DanteTestHost.Rewrite(path, Console);
        await DanteTestHost.Until(() => host.Discovery.Devices.Count == 1);
        DanteTestHost.Rewrite(path, Console + Stage.Replace("4.2.1.7", "4.4.0.1"));
        await DanteTestHost.Until(() => host.Discovery.Devices.Count == 2);
        Assert.Equal("4.4.0.1", (await identities.GetIdentityAsync("Stage"))!.DanteVersion);
    }

    [Fact]
    public async Task InterfaceStatus_GivesAddressesAndLinkSpeeds_AndFollowsLinkChanges()
    {
        var path = DanteTestHost.UseNetwork(Stage + Console);
        await using var host = new DanteTestHost();
        await host.StartAsync();
        var statuses = host.Get<IConmonInterfaceStatusService>();

        var console = await statuses.GetStatusAsync("Console");
        // 1000 Mbps is formatted as "1Gbps" and 100 as "100Mbps"; Stage lists one interface, so it
        // has no secondary.
        Assert.Equal(("192.168.1.20", "1Gbps", "192.168.2.20", "100Mbps"),
            (console!.Primary!.IpAddress, console.Primary.FormatLinkSpeed(), console.Secondary!.IpAddress, console.Secondary.FormatLinkSpeed()));
        var stage = await statuses.GetStatusAsync("Stage");
        Assert.Equal((1, "192.168.1.10", false), (stage!.NumInterfaces, stage.Primary!.IpAddress, stage.HasSecondary));

        // A link change is reported by the device itself, so the kept status follows it.
        DanteTestHost.Rewrite(path, Stage.Replace("1000 | 12", "100 | 12") + Console);
        // The Replace lowers Stage's primary link speed from 1000 to 100.
        await DanteTestHost.Until(() => statuses.GetStatusAsync("Stage").Result!.Primary!.LinkSpeedMbps == 100);
    }

    [Fact]
    public async Task IfStats_GiveUtilisationAndErrorsPerInterface()
    {
        await using var host = await StartAsync(Stage + Console);

        var stats = await host.Get<IConmonIfStatsQueryClient>().QueryAsync("Console");

        Assert.Equal(new ConmonIfStatsLink(1000, 40, 55, 1, 0, 1), stats!.Primary);
        Assert.Equal(new ConmonIfStatsLink(100, 5, 6, 0, 9, 1), stats.Secondary);
    }

    [Fact]
    public async Task Queries_FailForAnUnknownDevice_AnUnstartedSession_AndARefusedConnection()
    {
        // The leading "conmon_server = off" keeps the session from starting. A direct send throws
        // InvalidOperationException, while a query throws DanteInitializationException.
        var path = DanteTestHost.UseNetwork("conmon_server = off\n" + Stage);
        await using var host = new DanteTestHost();
        await host.StartAsync();
        var client = host.Get<IConmonIdentityQueryClient>();

        Assert.Throws<InvalidOperationException>(() =>
            host.Get<ConmonListenerSession>().SendAudinateQuery("Stage", (ushort)ConmonQueryMessageType.DeviceIdentity));
        await Assert.ThrowsAsync<DanteInitializationException>(() => client.QueryAsync("Stage"));

        // Once the server is reachable the next query starts the session; an unknown device is
        // answered as not found, well before the answer timeout.
        DanteTestHost.Rewrite(path, Stage);
        // The pause gives the host time to see the rewritten network before the next query starts
        // the session.
        await Task.Delay(500);
        var clock = Stopwatch.StartNew();
        Assert.Null(await client.QueryAsync("Nobody"));
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(3));
        Assert.Equal("SB16", (await client.QueryAsync("Stage"))!.ModelName);
    }

    [Fact]
    public async Task DeviceInfo_GivesASnapshotPerDevice_FromConmonAndRouting()
    {
        await using var host = await StartAsync(Stage + Console);
        var info = host.Get<IDeviceInfoService>();
        // Lock stays Unknown for a while after start, so the test waits before comparing whole
        // snapshots.
        await DanteTestHost.Until(() => info.GetSnapshotAsync("Stage").Result.Lock != DeviceLockState.Unknown);

        Assert.Equal(new DeviceInfoSnapshot
        {
            DeviceName = "Stage", ModelName = "SB16", ProductVersion = "2.1.0", DanteVersion = "4.2.1.7",
            Lock = DeviceLockState.Locked, PrimaryAddress = "192.168.1.10", PrimaryLinkSpeed = "1Gbps", NumInterfaces = 1,
        }, await info.GetSnapshotAsync("Stage"));
        Assert.Equal(new DeviceInfoSnapshot
        {
            DeviceName = "Console", ModelName = "CON64", ProductVersion = "1.0", DanteVersion = "4.3.0.2",
            Lock = DeviceLockState.Unlocked, PrimaryAddress = "192.168.1.20", PrimaryLinkSpeed = "1Gbps",
            SecondaryAddress = "192.168.2.20", SecondaryLinkSpeed = "100Mbps", NumInterfaces = 2,
        }, await info.GetSnapshotAsync("Console"));
    }
}
