/*
 * Drives discovery against a network file that the test rewrites while the host runs. Every
 * discovered, removed and renamed event is logged as a short string in one queue, so the
 * assertions check both which devices exist and the order the events came in. Each rewrite is
 * followed by a wait on that queue, because discovery picks up file changes on its own thread.
 */
using System.Collections.Concurrent;
using Dante.Core.Services;

namespace Dante.Core.Tests;

public class DanteDiscoveryServiceTests
{
    [Fact]
    public async Task Discovery_ReportsDevicesRemovalsRenamesAndRestarts()
    {
        string stage = DanteTestHost.Device("Stage", "001DC1FFFE000001", "iface_index = 1");
        string camera = DanteTestHost.Device("Camera", "001DC1FFFE000003", "iface_index = 2");
        string console = DanteTestHost.Device("Console", "001DC1FFFE000002");
        var path = DanteTestHost.UseNetwork(stage + camera + console);
        // Limiting browsing to interface index 1 is what drops Camera, whose entry names index 2.
        // Console has no iface_index line and is still reported.
        await using var host = new DanteTestHost(o => o.InterfaceIndices = [1]);
        var log = new ConcurrentQueue<string>();
        host.Discovery.DeviceDiscovered.Subscribe(d => log.Enqueue("+" + d.Name));
        host.Discovery.DeviceRemoved.Subscribe(d => log.Enqueue("-" + d.Name));
        host.Discovery.DeviceRenamed.Subscribe(e => log.Enqueue(e.PreviousDevice.Name + ">" + e.CurrentDevice.Name));

        await host.StartAsync();
        // Camera sits on interface 2 only, so the browse config for interface 1 never sees it.
        await DanteTestHost.Until(() => log.Contains("+Console"));
        Assert.Equal(["+Stage", "+Console"], log);
        Assert.Equal(["Stage", "Console"], host.Discovery.Devices.Select(d => d.Name));

        DanteTestHost.Rewrite(path, stage + camera);
        await DanteTestHost.Until(() => log.Contains("-Console"));

        DanteTestHost.Rewrite(path, stage.Replace("[device Stage]", "[device Stage-2]") + camera);
        await DanteTestHost.Until(() => log.Contains("Stage>Stage-2"));
        Assert.Equal(["Stage-2"], host.Discovery.Devices.Select(d => d.Name));

        // Clearing first makes the restart's removal and re-discovery of Stage-2 the whole log.
        log.Clear();
        await ((DanteDiscoveryService)host.Discovery).RestartAsync();
        await DanteTestHost.Until(() => log.Contains("+Stage-2"));
        Assert.Equal(["-Stage-2", "+Stage-2"], log);
    }
}
