/*
 * Runs capture, preflight, Dante mode and the apply modes of PresetService against live routing.
 * It uses a four-device network and a local OIP device that records the state it is set to. xUnit
 * creates a new instance per test: the constructor writes the network, InitializeAsync starts the
 * host and waits until all four devices are discovered with cached subscriptions, and DisposeAsync
 * shuts both down. Pool turns discovered devices into the list that assignment and gating take,
 * and Subscriptions reads a receiver's live routing as device and channel pairs.
 */
using BrileRa.Device.Abstractions;
using BrileRa.Device.Authentication;
using BrileRa.Device.Extensions;
using Dante.Core.Routing;
using Dante.Core.Services;
using Dante.Core.Tests;
using DantePreset.Core.Models;
using DantePreset.Core.Results;
using DantePreset.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OipDanteMode.Core.Models;
using OipDanteMode.Core.Results;
using OipDanteMode.Core.Services;
using OipDevice;

namespace DantePreset.Core.Tests;

/// <summary>
/// The preset jobs on live devices: a host started as UseDanteCoreAsync starts it on the
/// DanteWrapper stand-in, and Dante mode on the OipDevice stand-in.
/// </summary>
public sealed class PresetLiveTests : IAsyncLifetime
{
    /// <summary>
    /// This is the common element set: names, Tx labels and Rx state, without Tx flows.
    /// </summary>
    private const PresetCaptureElements Named = PresetCaptureElements.DeviceName | PresetCaptureElements.TxChannelLabels | PresetElementSets.RxChannelState;

    /// <summary>
    /// Stage and Console carry the manufacturer and model ids that matching uses, and lock = 1
    /// makes Console's rename fail. Only Screen has an interface line, pointing at the local
    /// machine where Dante mode reaches the OIP device. Console has none, so Dante mode fails for
    /// it.
    /// </summary>
    private static readonly string Network =
        DanteTestHost.Device("Stage", "001DC1FFFE000001", "default_name = SB16-0a1b2c\nmanufacturer_id = 00000a\nmodel_id = sb16\n" +
            "tx = 1 | audio | Mic 1\ntx = 2 | audio | Mic 2\nrx = 1 | audio | Return") +
        DanteTestHost.Device("Console", "001DC1FFFE000002", "default_name = CON64-3d4e5f\nmanufacturer_id = 00000b\nmodel_id = con64\nlock = 1\n" +
            "tx = 1 | audio | Main L\nrx = 1 | audio | In 1 | Stage | Mic 1\nrx = 2 | audio | In 2") +
        DanteTestHost.Device("Camera", "001DC1FFFE000003", "tx = 1 | video | Video Out") +
        DanteTestHost.Device("Screen", "001DC1FFFE000004", "interface = 127.0.0.1 | 1000\nrx = 1 | video | Video In");

    private readonly DanteTestHost _host;
    /// <summary>
    /// The address is given with port 0. DanteMode parses the port back from Address.
    /// </summary>
    private readonly OipDeviceStub _oipDevice = new("127.0.0.1:0", "admin", "secret");

    public PresetLiveTests()
    {
        // The network is written before the host is built, once per test instance.
        DanteTestHost.UseNetwork(Network);
        _host = new DanteTestHost();
    }

    public async Task InitializeAsync()
    {
        await _host.StartAsync();
        // Waits for all four devices and for every one's subscriptions to be cached.
        await DanteTestHost.Until(() => _host.Discovery.Devices.Select(d => d.Name).All(name => Routing.TryGetCachedDeviceSubscriptions(name, out _))
            && _host.Discovery.Devices.Count == 4);
    }

    public async Task DisposeAsync()
    {
        // The OIP device is disposed before the host.
        _oipDevice.Dispose();
        await _host.DisposeAsync();
    }

    private IDanteRoutingService Routing => _host.Get<IDanteRoutingService>();

    /// <summary>
    /// The Dante mode service is optional and is passed only where a test needs the video receiver
    /// switched.
    /// </summary>
    private PresetService Presets(IOipDanteModeService? danteMode = null) => new(Routing, new DantePresetXmlSerializer(),
        _host.Get<IDanteDeviceRenameService>(), _host.Get<ILogger<PresetService>>(), oipDanteModeService: danteMode);

    /// <summary>
    /// Each call builds its own client factory and settings, so a test can try a wrong password.
    /// </summary>
    private OipDanteModeService DanteMode(string password) => new(Routing,
        new ServiceCollection().AddOipDevice().BuildServiceProvider().GetRequiredService<Func<string, OipCredential, IOipDeviceClient>>(),
        new OipDanteModeSettings("admin", password, int.Parse(_oipDevice.Address.Split(':')[1])), _host.Get<ILogger<OipDanteModeService>>());

    /// <summary>The devices discovery sees, as the host hands them to assignment and gating.</summary>
    private List<NetworkDeviceInfo> Pool() => _host.Discovery.Devices.Select(device => new NetworkDeviceInfo(device.Name, "", "",
        device.DefaultName, PresetInstanceId.Create(device.InstanceDeviceId, device.InstanceProcessId ?? 0))).ToList();

    private IEnumerable<(string? Device, string? Channel)> Subscriptions(string device) =>
        Routing.GetDeviceSubscriptions(device).Select(s => (s.SubscribedDeviceName, s.SubscribedChannelName));

    /// <summary>
    /// Builds a role with empty identity fields and only Rx state captured.
    /// </summary>
    private static PresetDevice Receiver(string name, params PresetRxChannel[] rx) =>
        new(name, "", "", "", "", "", rx, CapturedElements: PresetElementSets.RxChannelState);

    [Fact]
    public async Task Capture_ReadsNamesLabelsRxChannelsAndSubscriptions()
    {
        // Stage gets its identity refreshed from discovery and conmon, while Console is passed by
        // name only. Capture still reads Console's default name.
        var refresh = new PresetDeviceIdentityRefreshService(_host.Discovery, _host.Get<IConmonDeviceIdentityService>());
        var stage = await refresh.RefreshAsync(NetworkDeviceInfo.NameOnly("Stage"));

        var preset = await Presets().CaptureAsync([stage!, NetworkDeviceInfo.NameOnly("Console")], "Show", Named);

        var (stageRole, console) = (preset.Devices[0], preset.Devices[1]);
        // DesiredDeviceName is the name the device had at capture.
        Assert.Equal(("Stage", "SB16-0a1b2c", "001DC1FFFE000001", "sb16", "Stage"),
            (stageRole.RoleName, stageRole.OriginalDeviceName, stageRole.InstanceId?.DeviceId, stageRole.ModelId, stageRole.DesiredDeviceName));
        Assert.Equal([(PresetMediaType.Audio, "Mic 1"), (PresetMediaType.Audio, "Mic 2")], stageRole.TxChannels.Select(c => (c.MediaType, c.Label)));
        Assert.Equal([("In 1", "Stage", "Mic 1"), ("In 2", null, null)], console.RxChannels.Select(c => (c.ChannelName, c.SubscribedDevice, c.SubscribedChannel)));
        Assert.Equal(("CON64-3d4e5f", Named), (console.OriginalDeviceName, console.CapturedElements));
    }

    [Fact]
    public async Task Preflight_RefreshesIdentitiesFromDiscoveryAndConmon_ThenMatchesThem()
    {
        // Old-Stage's instance id is lowercase, yet it matches Stage's uppercase id. Mixer has
        // only manufacturer and model.
        PresetDevice[] roles =
        [
            new("Old-Stage", "", "", "", "", "", [], PresetInstanceId.Create("001dc1fffe000001", 0)),
            new("Mixer", "", "00000b", "", "con64", "", []),
        ];

        var result = await new DantePresetPreflightService().PreflightAsync(roles,
            new[] { "Stage", "Console" }.Select(NetworkDeviceInfo.NameOnly).ToList(),
            new PresetDeviceIdentityRefreshService(_host.Discovery, _host.Get<IConmonDeviceIdentityService>()));

        // FailureMessage is shown if the assertion fails.
        Assert.True(result.CanApply, result.FailureMessage);
        Assert.All(result.IdentityRefreshes, refresh => Assert.Equal(PresetIdentityRefreshStatus.Refreshed, refresh.Status));
        Assert.Equal([("Stage", DantePresetMatchPriority.P0StableInstanceId), ("Console", DantePresetMatchPriority.P3ManufacturerAndModel)],
            result.Roles.Select(role => (role.Assignment!.AssignedDeviceName, role.Priority)));
    }

    [Fact]
    public async Task DanteMode_SwitchesSource1Once_ThenIsANoOp_ADeviceErrorFailsWithItsReason()
    {
        // The first call turns DanteOnOff on. The second finds it already on and reports NoOp.
        Assert.Equal(OipDanteModeOutcomeKind.Applied, (await DanteMode("secret").ApplyDanteModeAsync("Screen", default)).Kind);
        Assert.Equal("on", _oipDevice.State["DanteOnOff"]);
        Assert.Equal(OipDanteModeOutcomeKind.NoOp, (await DanteMode("secret").ApplyDanteModeAsync("Screen", default)).Kind);

        // A wrong password fails, and the reason names the device's address.
        var refused = await DanteMode("wrong").ApplyDanteModeAsync("Screen", default);
        Assert.Equal(OipDanteModeOutcomeKind.Failed, refused.Kind);
        Assert.Contains("127.0.0.1", refused.Reason);
        Assert.Equal(OipDanteModeOutcomeKind.Failed, (await DanteMode("secret").ApplyDanteModeAsync("Console", default)).Kind);
    }

    [Fact]
    public async Task ApplyRxSequence_ReplacesEachReceiversSubscriptions_SwitchesTheVideoReceiverToDante_AMissingChannelFailsItsReceiver()
    {
        // Screen takes video, Console takes audio, and Stage asks for Rx channel 9, which it does
        // not have.
        var preset = new Models.DantePreset("Show", null,
        [
            Receiver("Screen", new PresetRxChannel(1, PresetMediaType.Video, "Cam", "Camera", "Video Out")),
            Receiver("Console", new PresetRxChannel(1, PresetMediaType.Audio, "Vox", "Stage", "Mic 2")),
            Receiver("Stage", new PresetRxChannel(9, PresetMediaType.Audio, "", "Console", "Main L")),
        ]);

        var result = await Presets(DanteMode("secret")).ApplyAsync(preset, new RoleAssignmentService().AutoAssign(preset.Devices, Pool()),
            elements: PresetElementSets.RxChannelState, options: new(PresetApplyMode.ThirdPartyRxSequence));

        // Failure is per receiver: Stage fails while Screen and Console succeed.
        Assert.Equal([true, true, false], result.Outcomes.Select(o => o.Success));
        Assert.Equal(OipDanteModeOutcomeKind.Applied, result.Outcomes[0].OipDanteModeOutcome!.Kind);
        Assert.Equal("on", _oipDevice.State["DanteOnOff"]);
        Assert.Contains("Audio:9 is absent", result.Outcomes[2].ErrorMessage);
        Assert.Equal([("Camera", "Video Out")], Subscriptions("Screen"));
        // Console's Rx 2 was not listed yet was cleared, because this mode replaces all of a
        // receiver's subscriptions. Rx 1 is also renamed to Vox.
        Assert.Equal([("Stage", "Mic 2"), (null, null)], Subscriptions("Console"));
        Assert.Equal(["Vox", "In 2"], (await Routing.GetDeviceChannelsAsync("Console")).rxChannels.Select(c => c.Name));
    }

    [Fact]
    public async Task ApplyLegacy_SetsOnlyTheRxChannelsThePresetLists_ALockedDeviceFailsAtItsRename()
    {
        // Giving Rx 2 a subscription first shows that Legacy leaves unlisted channels alone.
        await Routing.SubscribeAsync("Console", MediaType.Audio, 2, "Stage", "Mic 1");
        var preset = new Models.DantePreset("Show", null, [Receiver("Console", new PresetRxChannel(1, PresetMediaType.Audio, "Vox", "Stage", "Mic 2"))]);
        var result = await Presets().ApplyAsync(preset, new RoleAssignmentService().AutoAssign(preset.Devices, Pool()), elements: PresetElementSets.RxChannelState, options: new(PresetApplyMode.Legacy));

        Assert.Equal(PresetOperationStatus.Success, result.Status);
        Assert.Equal([("Stage", "Mic 2"), ("Stage", "Mic 1")], Subscriptions("Console"));
        Assert.Equal(["Vox", "In 2"], (await Routing.GetDeviceChannelsAsync("Console")).rxChannels.Select(c => c.Name));

        // The with-expressions copy the preset and change only the desired name and the captured
        // elements.
        var renamed = preset with { Devices = [preset.Devices[0] with { DesiredDeviceName = "Mixer", CapturedElements = Named }] };
        var locked = (await Presets().ApplyAsync(renamed, new RoleAssignmentService().AutoAssign(renamed.Devices, Pool()), elements: Named, options: new(PresetApplyMode.Legacy))).Outcomes.Single();
        Assert.Equal((false, "Device 'Console' does not support rename."), (locked.Success, locked.ErrorMessage));
        // Only the DeviceName phase ran, so a failed rename stops the role's later phases.
        Assert.Equal([PresetApplyPhase.DeviceName], locked.ElementOutcomes.Select(e => e.Phase));
    }

    [Fact]
    public async Task ApplyFullSequence_RenamesThenSetsTxLabelsTxFlowsAndRx_RoutingMatchesThePresetAfterwards()
    {
        const PresetCaptureElements elements = Named | PresetCaptureElements.TxFlows;
        var presets = Presets();
        // The captured flow has slots [2, 1]. The steps after capture change the live state, so
        // apply has something to restore.
        await Routing.CreateMulticastTxFlowAsync("Stage", MediaType.Audio, "Show", [2, 1]);
        var captured = await presets.CaptureAsync(["Stage", "Console", "Camera", "Screen"], "Show", elements);
        var flowId = (await Routing.GetDeviceTxFlowsAsync("Stage")).Flows.Single().Id;
        await Routing.DeleteMulticastTxFlowsAsync("Stage", MediaType.Audio, [flowId]);
        await Routing.CreateMulticastTxFlowAsync("Stage", MediaType.Audio, "Other", [1]);
        await Routing.BatchRenameTxChannelsAsync("Stage", [new(1, MediaType.Audio, "Spare")]);
        await Routing.BatchSubscribeAsync("Console", [new(1, MediaType.Audio, "", ""), new(2, MediaType.Audio, "Stage", "Mic 2")]);
        // Camera and Screen swap names, through a temporary name.
        var preset = captured with { Devices = [captured.Devices[0] with { DesiredDeviceName = "Stage-2" }, captured.Devices[1],
            captured.Devices[2] with { DesiredDeviceName = "Screen" }, captured.Devices[3] with { DesiredDeviceName = "Camera" }] };
        var progress = new Reports();

        var result = await presets.ApplyAsync(preset, new RoleAssignmentService().AutoAssign(preset.Devices, Pool()),
            progress, default, elements, new(PresetApplyMode.ThirdPartyFullSequence));

        Assert.Equal(PresetOperationStatus.Success, result.Status);
        Assert.Equal([("Stage-2", false), ("Console", false), ("Screen", false), ("Camera", false)],
            result.Outcomes.Select(o => (o.ObservedDeviceName, o.RecoveryRequired)));
        // Counts renames per role: Stage once, Console none, the old Camera twice through a
        // temporary name, and the old Screen once.
        Assert.Equal([1, 0, 2, 1], result.Outcomes.Select(o => o.ElementOutcomes.Single(e => e.Phase == PresetApplyPhase.DeviceName).EntryCount));
        // The device now named Screen carries Camera's instance id, which shows that the names
        // swapped.
        Assert.Equal("001DC1FFFE000003", _host.Discovery.Devices.Single(d => d.Name == "Screen").InstanceDeviceId);
        Assert.Equal(["Mic 1", "Mic 2"], (await Routing.GetDeviceChannelsAsync("Stage-2")).txChannels.Select(c => c.Name));
        var flow = (await Routing.GetDeviceTxFlowsAsync("Stage-2")).Flows.Single();
        // The flow is recreated with its captured id.
        Assert.Equal(flowId, flow.Id);
        Assert.Equal([2, 1], flow.Channels.OrderBy(c => c.SlotIndex).Select(c => c.ChannelId));
        // Console's subscription now names Stage-2 after the rename, and its Rx 2 is cleared
        // again.
        Assert.Equal([("Stage-2", "Mic 1"), (null, null)], Subscriptions("Console"));
        Assert.Contains(result.Diagnostics, d => d.Phase == PresetApplyPhase.DeviceName && d.ObservedDeviceName == "Stage-2");
        Assert.Equal(PresetApplyPhase.DeviceName, progress[0].Phase);
        Assert.Contains(progress, p => p.Phase == PresetApplyPhase.Completed && p.CurrentDeviceName == "Console");
    }

    [Fact]
    public async Task ApplyFullSequence_RxNamesWithoutSubscriptions_AreRestoredAsInLegacy()
    {
        var presets = Presets();
        var preset = await presets.CaptureAsync(["Console"], "Show", PresetCaptureElements.RxChannelNames);
        await Routing.BatchRenameRxChannelsAsync("Console", [new(1, MediaType.Audio, "Spare")]);

        var result = await presets.ApplyAsync(preset, new RoleAssignmentService().AutoAssign(preset.Devices, Pool()),
            elements: PresetCaptureElements.RxChannelNames, options: new(PresetApplyMode.ThirdPartyFullSequence));

        Assert.Equal(PresetOperationStatus.Success, result.Status);
        Assert.Equal(["In 1", "In 2"], (await Routing.GetDeviceChannelsAsync("Console")).rxChannels.Select(c => c.Name));
    }

    [Fact]
    public async Task ApplyFullSequence_ARoleThatCapturedNoRxSubscriptions_KeepsItsLiveSubscriptions()
    {
        var presets = Presets();
        // Only Tx labels are captured, and ApplyAsync gets no elements argument.
        var preset = await presets.CaptureAsync(["Console"], "Show", PresetCaptureElements.TxChannelLabels);

        var result = await presets.ApplyAsync(preset, new RoleAssignmentService().AutoAssign(preset.Devices, Pool()),
            options: new(PresetApplyMode.ThirdPartyFullSequence));

        Assert.Equal(PresetOperationStatus.Success, result.Status);
        Assert.Equal([("Stage", "Mic 1"), (null, null)], Subscriptions("Console"));
    }

    [Fact]
    public async Task Batch_RunsEachFileEveryRound_WritesTheReport_StopsAtAFailureOrGoesOn()
    {
        var presets = Presets();
        var folder = Directory.CreateTempSubdirectory("batch").FullName;
        var good = Path.Combine(folder, "good.xml");
        // The good file is a real capture. The blocked file holds a role with only a name, which
        // gating blocks.
        await presets.SaveToFileAsync(await presets.CaptureAsync(["Console"], "Show", PresetElementSets.RxChannelState), good);
        var blocked = Path.Combine(folder, "blocked.xml");
        File.WriteAllText(blocked, """<preset version="3.0.0"><device><name>Console</name></device></preset>""");
        // The pool supplier returns the same discovered devices every time.
        var executor = new AdvancedPresetFileExecutor(presets, new RoleAssignmentService(), new PresetLoadGatingService(new RoleAssignmentService()),
            _ => Task.FromResult(new LoadPresetDevicePool(Pool(), Pool().Select(d => d.Name).ToList(), Pool())));
        var uiLock = new UiLock();
        var delays = 0;

        async Task<string[][]> RunAsync(AdvancedPresetBatchOnFailurePolicy policy)
        {
            var report = Directory.CreateTempSubdirectory("report").FullName;
            // The executor throws unless the lock is held, which checks that the runner holds it
            // around each run.
            await new AdvancedPresetBatchRunner(
                (path, round, ct) => uiLock.Held ? executor.ExecuteAsync(path, round, ct) : throw new InvalidOperationException("UI not locked"),
                new AdvancedPresetBatchReportWriter(report), uiLock, (_, _) => Task.FromResult(delays++))
                .RunAsync(new([good, blocked], TimeSpan.FromSeconds(1), 2, policy));
            // The report's rows, minus the header, number twice the detail files.
            Assert.Equal(File.ReadAllLines(Path.Combine(report, "advanced-preset-batch-report.csv")).Length - 1, 
                Directory.GetFiles(Path.Combine(report, "details")).Length * 2);
            return File.ReadAllLines(Path.Combine(report, "advanced-preset-batch-report.csv")).Skip(1).Select(line => line.Split(',')).ToArray();
        }

        var goneOn = await RunAsync(AdvancedPresetBatchOnFailurePolicy.ContinueBatch);
        Assert.Equal([("good.xml", "1", "Success"), ("blocked.xml", "1", "GatingBlocked"), ("good.xml", "2", "Success"), ("blocked.xml", "2", "GatingBlocked")],
            goneOn.Select(row => (row[1], row[2], row[4])));
        // Four runs give three delays: between runs, not after the last one.
        Assert.Equal(3, delays);
        // StopBatch ends after the blocked file in round 1, with one delay before it, so the count
        // rises by 1.
        Assert.Equal([("good.xml", "Success"), ("blocked.xml", "GatingBlocked")], (await RunAsync(AdvancedPresetBatchOnFailurePolicy.StopBatch)).Select(row => (row[1], row[4])));
        Assert.Equal(4, delays);
        Assert.False(uiLock.Held);

        // A failing pool query is turned into an ApplyFailure record carrying its message, instead
        // of propagating.
        var poolFailed = await new AdvancedPresetFileExecutor(presets, new RoleAssignmentService(), new PresetLoadGatingService(new RoleAssignmentService()),
            _ => Task.FromException<LoadPresetDevicePool>(new IOException("Pool query failed"))).ExecuteAsync(good, 1);
        Assert.Equal((AdvancedPresetBatchOutcome.ApplyFailure, "Pool query failed"), (poolFailed.Record.Outcome, poolFailed.Record.Message));
    }

    private sealed class Reports : List<PresetApplyProgress>, IProgress<PresetApplyProgress>
    {
        public void Report(PresetApplyProgress value)
        {
            // Progress reports may come from other threads, so each Add is locked.
            lock (this)
                Add(value);
        }
    }

    /// <summary>The caller's lock: held while the batch runs.</summary>
    private sealed class UiLock : IInteractiveDanteUiLock, IDisposable
    {
        public bool Held { get; private set; }

        /// <summary>
        /// Acquire returns the lock itself, so disposing the handle releases it.
        /// </summary>
        public IDisposable Acquire()
        {
            Held = true;
            return this;
        }

        public void Dispose() => Held = false;
    }
}
