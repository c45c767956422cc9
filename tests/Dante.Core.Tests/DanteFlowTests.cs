/*
 * Exercises Tx flow creation, deletion, conflict checks and per-media flow counts on two devices.
 * Stage allows three audio flows of two slots, and Console already takes two Stage channels over
 * one unicast flow. Each test starts its own host through the routing tests' helper with this
 * file's network. Change events arrive on another thread, so they are gathered in concurrent
 * collections and polled with Until before any assertion reads them.
 */
using System.Collections.Concurrent;
using Dante.Core.Routing;
using Dante.Core.Services;

namespace Dante.Core.Tests;

public class DanteFlowTests
{
    // Stage allows 3 audio Tx flows of 2 slots; Console's two subscriptions hold one unicast flow from it.
    private static readonly string Network =
        DanteTestHost.Device("Stage", "001DC1FFFE000011", "audio_flows = 3 | 2\ninterface = 192.168.1.10 | 1000\n" +
            "tx = 1 | audio | Mic 1\ntx = 2 | audio | Mic 2\ntx = 3 | audio | Mic 3\ntx = 1 | video | Cam") +
        DanteTestHost.Device("Console", "001DC1FFFE000012", "interface = 192.168.1.20 | 1000\n" +
            "rx = 1 | audio | In 1 | Stage | Mic 1\nrx = 2 | audio | In 2 | Stage | Mic 2");

    [Fact]
    public async Task TxFlows_ListMulticastFlowsWithChannelsAndAddresses_AndCapacity()
    {
        await using var host = await StartAsync();
        var routing = host.Get<IDanteRoutingService>();

        // Slots follow the order of the list. Channel id 0 leaves slot 0 empty, so the snapshot
        // gives slot 0 as id 0 with an empty name, and slot 1 as channel 2, Mic 2.
        Assert.True((await routing.CreateMulticastTxFlowAsync("Stage", MediaType.Audio, "Mics", [0, 2])).Success);
        var snapshot = await routing.GetDeviceTxFlowsAsync("Stage");

        var flow = Assert.Single(snapshot.Flows);
        Assert.Equal((1, "Mics", true, MediaType.Audio), (flow.Id, flow.Name, flow.IsManual, flow.MediaType));
        Assert.Equal([(0, 0, ""), (1, 2, "Mic 2")], flow.Channels.Select(c => ((int)c.SlotIndex, (int)c.ChannelId, c.ChannelName)));
        Assert.Equal(["239.255.10.1"], flow.MulticastAddresses);
        // Audio capacity comes from the audio_flows line. The video figures of 4 flows and 1 slot
        // appear even though the file sets no video limits.
        Assert.Equal((3, 2, 1), (snapshot.AudioCapacity.MaxFlows, snapshot.AudioCapacity.MaxSlotsPerFlow, snapshot.AudioCapacity.CurrentCount));
        Assert.Equal((4, 1, 0), (snapshot.VideoCapacity.MaxFlows, snapshot.VideoCapacity.MaxSlotsPerFlow, snapshot.VideoCapacity.CurrentCount));
    }

    [Fact]
    public async Task CreateAndDelete_ChangeTheFlows_PastCapacityOrSlotsFailsWithItsMessage()
    {
        await using var host = await StartAsync();
        var routing = host.Get<IDanteRoutingService>();
        var changes = new ConcurrentQueue<DeviceTxFlowsChangedEventArgs>();
        routing.DeviceTxFlowsChanged += (_, e) => changes.Enqueue(e);

        // A is the first flow, so it takes id 1, as the listing below shows.
        Assert.True((await routing.CreateMulticastTxFlowAsync("Stage", MediaType.Audio, "A", [1])).Success);
        await DanteTestHost.Until(() => changes.Any(e => e.DeviceName == "Stage" && e.Snapshot.Flows.Count == 1));
        // B carries Mic 2, so Console's unicast flow ends and leaves room for C.
        var outcomes = await routing.CreateMulticastTxFlowsAsync("Stage",
            [new(MediaType.Audio, "B", [2], 7), new(MediaType.Audio, "C", [3]), new(MediaType.Audio, "D", [1, 2, 3]), new(MediaType.Audio, "E", [1])]);

        Assert.Equal([("B", null), ("C", null), ("D", "Stage: 3 channels do not fit the 2 slots of one Audio flow."),
            ("E", "Stage already has its 3 Audio Tx flows.")], outcomes.Select(o => (o.Request.Name, o.Result.ErrorMessage)));
        // Flows are listed in creation order, not id order: 1, 7, then 2.
        Assert.Equal([(1, "A"), (7, "B"), (2, "C")], (await routing.GetDeviceTxFlowsAsync("Stage")).Flows.Select(f => ((int)f.Id, f.Name)));
        Assert.True((await routing.DeleteMulticastTxFlowsAsync("Stage", MediaType.Audio, [1, 7])).Success);
        await DanteTestHost.Until(() => changes.Any(e => e.Snapshot.Flows.Select(f => f.Name).SequenceEqual(["C"])));
        // Deleting an id that does not exist is not a silent success. It returns error code 3.
        Assert.Equal(3, (await routing.DeleteMulticastTxFlowsAsync("Stage", MediaType.Audio, [9])).ErrorCode);
    }

    [Fact]
    public async Task ConflictingUnicastFlows_AreTheReceiversOfChannelsNoMulticastFlowCarries()
    {
        await using var host = await StartAsync();
        var routing = host.Get<IDanteRoutingService>();

        // Console takes channel 1 by unicast, and channel 3 has no receiver. Console is therefore
        // the only affected receiver.
        var conflict = await routing.GetConflictingUnicastFlowsAsync("Stage", MediaType.Audio, [1, 3]);
        Assert.True(conflict.RequiresCleanUp);
        Assert.Equal(["Console"], conflict.AffectedReceivers);
        // No receiver takes Stage's video channel, so there is nothing to clean up.
        Assert.False((await routing.GetConflictingUnicastFlowsAsync("Stage", MediaType.Video, [1])).RequiresCleanUp);

        await routing.CreateMulticastTxFlowAsync("Stage", MediaType.Audio, "A", [1]);
        // Once A carries channel 1, only channel 2 still reaches Console by unicast.
        Assert.False((await routing.GetConflictingUnicastFlowsAsync("Stage", MediaType.Audio, [1])).RequiresCleanUp);
        Assert.True((await routing.GetConflictingUnicastFlowsAsync("Stage", MediaType.Audio, [2])).RequiresCleanUp);
    }

    [Fact]
    public async Task FlowInfo_CountsFlowsPerMediaType_ChangesAreRaised()
    {
        await using var host = await StartAsync();
        var routing = host.Get<IDanteRoutingService>();
        var changes = new ConcurrentDictionary<string, DeviceFlowInfoSnapshot>();
        routing.DeviceFlowInfoChanged += (_, e) => changes[e.DeviceName] = e.Snapshot;
        // Packs the six counts into one tuple in a fixed order, so each summary is compared in one
        // assertion.
        static object Counts(FlowMediaSummary s) =>
            (s.UnicastTxCount, s.MulticastTxCount, s.TotalTxCount, s.MaxTxFlows, s.RxCount, s.MaxRxFlows);

        var stage = await routing.GetDeviceFlowInfoAsync("Stage");
        var console = await routing.GetDeviceFlowInfoAsync("Console");
        // Stage's single unicast Tx flow is the one feeding Console. The Rx limit of 32 and the
        // video limits do not come from the network file.
        Assert.Equal(((ushort)1, (ushort)0, (ushort)1, (ushort)3, (ushort)0, (ushort)32), Counts(stage.Audio));
        Assert.Equal(((ushort)0, (ushort)0, (ushort)0, (ushort)4, (ushort)0, (ushort)4), Counts(stage.Video));
        Assert.Equal(1, console.Audio.RxCount);
        Assert.False(console.Video.IsSupported);

        await routing.CreateMulticastTxFlowAsync("Stage", MediaType.Audio, "A", [1]);
        // Console now takes Mic 1 from the multicast flow and Mic 2 still by unicast.
        await DanteTestHost.Until(() => changes.ContainsKey("Stage") && changes.ContainsKey("Console"));
        // The unicast flow stays because Mic 2 still uses it, so the total goes from 1 to 2.
        Assert.Equal(((ushort)1, (ushort)1, (ushort)2, (ushort)3, (ushort)0, (ushort)32), Counts(changes["Stage"].Audio));
        Assert.Equal(2, changes["Console"].Audio.RxCount);
    }

    private static Task<DanteTestHost> StartAsync() => DanteRoutingServiceTests.StartAsync(Network);
}
