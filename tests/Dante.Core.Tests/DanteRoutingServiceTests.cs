/*
 * Checks the facade, the device catalog and the routing service on a network of Stage and Console,
 * written to a file before each host starts. Tests read channels, subscriptions and device
 * properties, change subscriptions and channel names, and follow those changes through events and
 * the subscription cache. Most tests begin with StartAsync. It returns only after routing has
 * cached both devices' subscriptions, so cache reads are valid straight away. The flow tests reuse
 * the same helper with their own network.
 */
using System.Collections.Concurrent;
using System.Net;
using Dante.Core.Routing;
using Dante.Core.Services;

namespace Dante.Core.Tests;

public class DanteRoutingServiceTests
{
    /// <summary>
    /// Gives Stage one interface, a port and a latency, which the property test reads back. It also
    /// has Tx channels Mic 1 and Mic 2 and one Rx channel.
    /// </summary>
    private static readonly string Stage = DanteTestHost.Device("Stage", "001DC1FFFE000001",
        "default_name = SB16-0a1b2c\ninterface = 192.168.1.10 | 1000\nport = 4440\nlatency_us = 1000\n" +
        "tx = 1 | audio | Mic 1\ntx = 2 | audio | Mic 2\nrx = 1 | audio | Return");

    /// <summary>
    /// lock = 1 makes Console report Locked, and its two interface lines give two addresses. Its
    /// video Tx status codes classify as Ok and Problem. Only Rx channel 1 has a subscription, to
    /// Stage's Mic 1.
    /// </summary>
    private static readonly string Console = DanteTestHost.Device("Console", "001DC1FFFE000002",
        "lock = 1\ninterface = 192.168.1.20 | 1000\ninterface = 192.168.2.20 | 1000\ntx = 1 | audio | Main L\n" +
        "tx = 1 | video | Cam 1 | 255 | 0x0010\ntx = 2 | video | Cam 2 | 255 | 0x0200\n" +
        "rx = 1 | audio | In 1 | Stage | Mic 1\nrx = 2 | audio | In 2\nrx = 1 | video | Video In");

    [Fact]
    public async Task Facade_AnnouncesDevicesWithChannelsAndSubscriptions_CatalogFollowsRenamesAndRemovals()
    {
        // This test builds its own host instead of using StartAsync, so the handlers are attached
        // before start and no DeviceAppeared event is missed.
        var path = DanteTestHost.UseNetwork(Stage + Console);
        await using var host = new DanteTestHost();
        var appeared = new ConcurrentDictionary<string, DeviceAppearedEventArgs>();
        host.Get<IDanteFacade>().DeviceAppeared += (_, e) => appeared[e.Device.Name] = e;
        var catalog = host.Get<IDeviceCatalog>();
        var renamed = new ConcurrentQueue<string>();
        catalog.DeviceRenamed += (_, e) => renamed.Enqueue(e.PreviousDevice.Name + ">" + e.CurrentDevice.Name);

        await host.StartAsync();
        await DanteTestHost.Until(() => catalog.DeviceNames.Count == 2);

        // The catalog lists Console first, although the file lists Stage first.
        Assert.Equal(["Console", "Stage"], catalog.DeviceNames);
        var console = appeared["Console"];
        Assert.Equal(["In 1", "In 2", "Video In"], console.RxChannels.Select(c => c.Name));
        // Tx channels come audio first, then video, each in file order.
        Assert.Equal(["Main L", "Cam 1", "Cam 2"], console.TxChannels.Select(c => c.Name));
        // Only Rx channel 1 names a subscribed device. The other two entries report null.
        var subscription = Assert.Single(console.InitialSubscriptions, s => s.SubscribedDeviceName is not null);
        Assert.Equal((MediaType.Audio, (ushort)1, "Stage", "Mic 1", "Connected"), (subscription.MediaType,
            subscription.RxChannelId, subscription.SubscribedDeviceName, subscription.SubscribedChannelName, subscription.StatusText));

        // This single rewrite both drops Console and renames Stage, so the wait covers both the
        // rename and a count of 1.
        DanteTestHost.Rewrite(path, Stage.Replace("[device Stage]", "[device Box]"));
        await DanteTestHost.Until(() => !renamed.IsEmpty && catalog.DeviceNames.Count == 1);
        Assert.Equal(["Stage>Box"], renamed);
        Assert.Equal(["Box"], catalog.DeviceNames);
    }

    [Fact]
    public async Task Channels_AndSubscriptions_ReadLiveAndFromTheCache()
    {
        await using var host = await StartAsync();
        var routing = host.Get<IDanteRoutingService>();

        var (rx, tx) = await routing.GetDeviceChannelsAsync("Console");

        Assert.Equal([(MediaType.Audio, (ushort)1, "In 1"), (MediaType.Audio, (ushort)2, "In 2"), (MediaType.Video, (ushort)1, "Video In")],
            rx.Select(c => (c.MediaType, c.Id, c.Name)));
        // The audio channel has no extended status and classifies as None. The video codes 0x0010
        // and 0x0200 give Ok and Problem.
        Assert.Equal([("Main L", VideoSignalState.None), ("Cam 1", VideoSignalState.Ok), ("Cam 2", VideoSignalState.Problem)],
            tx.Select(c => (c.DefaultName, ExtStatusClassifier.Classify(c.ExtStatusCode))));
        // The cache holds one entry per Rx channel, audio and video alike, in channel order.
        Assert.True(routing.TryGetCachedDeviceSubscriptions("Console", out var cached));
        Assert.Equal(["Stage", null, null], cached.Select(s => s.SubscribedDeviceName));
        Assert.Equal(cached.Select(s => s.RxChannelId), routing.GetDeviceSubscriptions("Console").Select(s => s.RxChannelId));
        // An unknown device behaves differently per call: the cache lookup returns false, the list
        // is empty, and the live channel read throws.
        Assert.False(routing.TryGetCachedDeviceSubscriptions("Nope", out _));
        Assert.Empty(routing.GetDeviceSubscriptions("Nope"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => routing.GetDeviceChannelsAsync("Nope"));
    }

    [Fact]
    public async Task Subscribe_Unsubscribe_AndBatch_ChangeSubscriptions_MissingPeersFailWithTheirStatus()
    {
        await using var host = await StartAsync();
        var routing = host.Get<IDanteRoutingService>();
        var changes = new ConcurrentQueue<DeviceSubscriptionChangedEventArgs>();
        routing.SubscriptionChanged += (_, e) => changes.Enqueue(e);

        // The wait is on the event that carries Mic 2, so the cache is read only after it has the
        // new subscription.
        Assert.True((await routing.SubscribeAsync("Console", MediaType.Audio, 2, "Stage", "Mic 2")).Success);
        await DanteTestHost.Until(() =>
            changes.Any(e => e.DeviceName == "Console" && e.Subscriptions.Any(s => s.SubscribedChannelName == "Mic 2")));
        Assert.True((await routing.UnsubscribeAsync("Console", MediaType.Audio, 1)).Success);
        Assert.Equal([null, "Mic 2", null], routing.GetDeviceSubscriptions("Console").Select(s => s.SubscribedChannelName));

        // Empty device and channel names in a batch entry clear that Rx channel's subscription.
        var batch = await routing.BatchSubscribeAsync("Console",
            [new(1, MediaType.Audio, "Stage", "Mic 1"), new(2, MediaType.Audio, "", "")]);
        Assert.True(batch.Success);
        Assert.Equal(["Mic 1", null, null], routing.GetDeviceSubscriptions("Console").Select(s => s.SubscribedChannelName));

        // Each failed entry adds its own message, prefixed with device and Rx channel, joined by
        // "; " in request order.
        var missing = await routing.BatchSubscribeAsync("Console",
            [new(1, MediaType.Audio, "Nope", "Mic 1"), new(2, MediaType.Audio, "Stage", "Nope")]);
        Assert.False(missing.Success);
        Assert.Equal("Console Rx channel 1: Unresolved: Tx device Nope not found; " +
            "Console Rx channel 2: Unresolved: Tx channel Nope not found on Stage", missing.ErrorMessage);

        // Console has no Rx channel 9, so the call fails with code 22.
        var noChannel = await routing.SubscribeAsync("Console", MediaType.Audio, 9, "Stage", "Mic 1");
        Assert.Equal((false, 22), (noChannel.Success, noChannel.ErrorCode));
    }

    [Fact]
    public async Task ChannelRenames_ChangeLabels_InvalidNamesAreRefused()
    {
        await using var host = await StartAsync();
        var routing = host.Get<IDanteRoutingService>();
        var channelChanges = new ConcurrentQueue<string>();
        routing.DeviceChannelsChanged += (_, e) => channelChanges.Enqueue(e.DeviceName);

        var renamed = await routing.RenameTxChannelAsync("Stage", MediaType.Audio, 1, "Vox");

        Assert.True(renamed.Success);
        // The rename returns the updated Tx list. DefaultName keeps the original Mic 1.
        Assert.Equal([("Vox", "Mic 1"), ("Mic 2", "Mic 2")], renamed.TxChannels.Select(c => (c.Name, c.DefaultName)));
        await DanteTestHost.Until(() => channelChanges.Contains("Stage"));
        // Console subscribes to Stage's "Mic 1" by name, so the rename leaves it unresolved.
        await DanteTestHost.Until(() => routing.GetDeviceSubscriptions("Console")[0].StatusText!.StartsWith("Unresolved"));

        // Renaming channel 1 back to Mic 1 lets Console's subscription by name resolve again,
        // which the last assertion checks.
        Assert.True((await routing.BatchRenameTxChannelsAsync("Stage",
            [new(1, MediaType.Audio, "Mic 1"), new(2, MediaType.Audio, "Vox 2")])).Success);
        Assert.True((await routing.BatchRenameRxChannelsAsync("Console", [new(2, MediaType.Audio, "Talkback")])).Success);
        // Only the second entry is invalid, because of the dot. Still, the whole batch fails with
        // 22, and "Fine" is not applied: channel 1 still reads In 1 below.
        var invalid = await routing.BatchRenameRxChannelsAsync("Console",
            [new(1, MediaType.Audio, "Fine"), new(1, MediaType.Video, "Bad.Name")]);

        Assert.Equal((false, 22), (invalid.Success, invalid.ErrorCode));
        Assert.Equal(["Mic 1", "Vox 2"], (await routing.GetDeviceChannelsAsync("Stage")).txChannels.Select(c => c.Name));
        Assert.Equal(["In 1", "Talkback", "Video In"], (await routing.GetDeviceChannelsAsync("Console")).rxChannels.Select(c => c.Name));
        Assert.Equal("Connected", routing.GetDeviceSubscriptions("Console")[0].StatusText);
    }

    [Fact]
    public async Task DeviceProperties_ComeFromTheDevice_UnknownDeviceGivesNull()
    {
        await using var host = await StartAsync();
        var routing = host.Get<IDanteRoutingService>();

        Assert.Equal("SB16-0a1b2c", await routing.GetDeviceDefaultNameAsync("Stage"));
        Assert.Equal([new DanteDeviceAddress(IPAddress.Parse("192.168.1.10"), 4440)], await routing.GetDeviceAddressesAsync("Stage"));
        Assert.Equal(2, (await routing.GetDeviceAddressesAsync("Console")).Count);
        Assert.Equal(DeviceStatusFlags.None, await routing.GetDeviceStatusFlagsAsync("Stage"));
        Assert.Equal(DeviceStatusFlags.Locked, await routing.GetDeviceStatusFlagsAsync("Console"));
        // Console has no latency_us line, so its latency is null.
        Assert.Equal(1000u, await routing.GetRxLatencyUsAsync("Stage"));
        Assert.Null(await routing.GetRxLatencyUsAsync("Console"));
        // Unknown devices give null or empty results here instead of throwing.
        Assert.Null(await routing.GetDeviceDefaultNameAsync("Nope"));
        Assert.Empty(await routing.GetDeviceAddressesAsync("Nope"));
        Assert.Null(await routing.GetDeviceStatusFlagsAsync("Nope"));
    }

    [Fact]
    public async Task StopDanteCore_ClosesRoutingWhileTheRuntimeRuns_ThenStopsIt()
    {
        // There is no using here, because the test stops and disposes the host itself.
        var host = await StartAsync();
        var routing = host.Get<IDanteRoutingService>();

        // Stopping runs StopDanteCoreAsync. Afterwards the runtime is Stopped and routing no
        // longer answers from its cache.
        await host.StopAsync();

        Assert.Equal(RuntimeState.Stopped, host.Get<DanteRuntime>().State);
        Assert.False(routing.TryGetCachedDeviceSubscriptions("Stage", out _));
        // DisposeAsync skips the second stop because the host remembers it has already stopped.
        await host.DisposeAsync();
        // The stand-in accepts a new runtime only once the last one deleted its state.
        await using var again = await StartAsync();
    }

    /// <summary>
    /// Starts a host on Stage and Console (by default those above) and waits until routing has read both.
    /// </summary>
    internal static async Task<DanteTestHost> StartAsync(string? network = null)
    {
        // The network must be written before the host is built and started.
        DanteTestHost.UseNetwork(network ?? Stage + Console);
        var host = new DanteTestHost();
        await host.StartAsync();
        var routing = host.Get<IDanteRoutingService>();
        // Waits until both devices' subscriptions are cached, so callers can use the cache lookups
        // at once.
        await DanteTestHost.Until(() =>
            routing.TryGetCachedDeviceSubscriptions("Stage", out _) && routing.TryGetCachedDeviceSubscriptions("Console", out _));
        return host;
    }
}
