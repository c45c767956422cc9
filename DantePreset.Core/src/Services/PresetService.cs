/*
 * Reads and writes preset files through the XML serializer, captures live devices into a preset
 * and applies a preset to assigned devices. An apply creates one DeviceApplyState per assigned
 * role. That state carries the device's current name through the rename and later phases and
 * collects each phase's outcome and diagnostics. A device that fails a phase skips the following
 * ones. ThirdPartyRxSequence mode hands the entire apply to ThirdPartyRxSequenceApplier. Any mode
 * other than Legacy passes that applier only the RX subscription stage, then merges its per-device
 * outcomes by current name.
 */
using System.Diagnostics;
using System.Xml.Linq;
using Dante.Core.Browsing;
using Dante.Core.Routing;
using Dante.Core.Services;
using DantePreset.Core.Models;
using DantePreset.Core.Results;
using Microsoft.Extensions.Logging;
using OipDanteMode.Core.Services;

namespace DantePreset.Core.Services;

/// <summary>
/// Loads, saves, captures and applies presets. An apply renames devices first (the rename planner
/// orders the steps, the rename service runs them), then sets TX labels and TX flows and then the
/// RX channels: ThirdPartyFullSequence runs each phase on every device before the next phase and
/// the RX channels of roles with RX subscriptions through the third-party RX sequence; Legacy runs
/// every phase of one device before the next device and sets only the RX channels the preset lists.
/// </summary>
public sealed class PresetService : IPresetService
{
    private readonly IDanteRoutingService _routingService;
    private readonly IPresetXmlSerializer _serializer;
    private readonly IDanteDeviceRenameService _renameService;
    private readonly ILogger<PresetService> _logger;
    private readonly IDeviceRenamePlanner _renamePlanner;
    /// <summary>
    /// May be null; it is only passed on to ThirdPartyRxSequenceApplier.
    /// </summary>
    private readonly IOipDanteModeService? _oipDanteModeService;

    public PresetService(
        IDanteRoutingService routingService,
        IPresetXmlSerializer serializer,
        IDanteDeviceRenameService renameService,
        ILogger<PresetService> logger,
        IDeviceRenamePlanner? renamePlanner = null,
        IOipDanteModeService? oipDanteModeService = null)
    {
        _routingService = routingService;
        _serializer = serializer;
        _renameService = renameService;
        _logger = logger;
        _renamePlanner = renamePlanner ?? new DeviceRenamePlanner();
        _oipDanteModeService = oipDanteModeService;
    }

    public async Task<Models.DantePreset> LoadFromFileAsync(string filePath, CancellationToken ct = default)
    {
        // The stream stays open until the document is loaded and is disposed asynchronously
        // afterwards; whatever the serializer throws for an invalid document reaches the caller
        // unchanged.
        await using var stream = File.OpenRead(filePath);
        return _serializer.Deserialize(await XDocument.LoadAsync(stream, LoadOptions.None, ct).ConfigureAwait(false));
    }

    public async Task SaveToFileAsync(Models.DantePreset preset, string filePath, CancellationToken ct = default)
    {
        // File.Create replaces any existing file at the path before the serialized document is
        // written.
        await using var stream = File.Create(filePath);
        await _serializer.Serialize(preset).SaveAsync(stream, SaveOptions.None, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps each name with NetworkDeviceInfo.NameOnly and captures through the overload below.
    /// </summary>
    public Task<Models.DantePreset> CaptureAsync(
        IReadOnlyList<string> deviceNames,
        string presetName,
        PresetCaptureElements elements = PresetCaptureElements.RxChannelSubscriptions,
        CancellationToken ct = default)
        => CaptureAsync(deviceNames.Select(NetworkDeviceInfo.NameOnly).ToList(), presetName, elements, ct);

    /// <summary>
    /// Reads the devices one after another in the given order, and the preset keeps that order. The
    /// channel lists and the default name are read for every device. Subscriptions, flows, TX
    /// labels and the desired name are read only when their flag is requested.
    /// </summary>
    public async Task<Models.DantePreset> CaptureAsync(
        IReadOnlyList<NetworkDeviceInfo> devices,
        string presetName,
        PresetCaptureElements elements = PresetCaptureElements.RxChannelSubscriptions,
        CancellationToken ct = default)
    {
        var captured = new List<PresetDevice>(devices.Count);
        foreach (var device in devices)
        {
            var (rxChannels, txChannels) = await _routingService.GetDeviceChannelsAsync(device.Name, ct).ConfigureAwait(false);
            // Only the requested elements are read; subscriptions come from the routing cache.
            var subscriptions = elements.HasFlag(PresetCaptureElements.RxChannelSubscriptions)
                ? _routingService.GetDeviceSubscriptions(device.Name)
                : [];
            // Without the TxFlows flag, no flow request is made and the preset device gets an
            // empty flow list.
            var flows = elements.HasFlag(PresetCaptureElements.TxFlows)
                ? (await _routingService.GetDeviceTxFlowsAsync(device.Name, ct).ConfigureAwait(false)).Flows
                : [];
            // The device's own default name wins; a null or empty answer falls back to the default
            // name the caller supplied.
            var defaultName = await _routingService.GetDeviceDefaultNameAsync(device.Name, ct).ConfigureAwait(false);
            // The requested flags are stored as CapturedElements, so an apply can tell which
            // elements this role holds. TX labels stay null when not requested. Flow slots are
            // sorted by slot index before only their channel ids are kept.
            captured.Add(new PresetDevice(
                device.Name,
                string.IsNullOrEmpty(defaultName) ? device.DefaultName : defaultName,
                device.ManufacturerId,
                device.ManufacturerName,
                device.ModelId,
                device.ModelName,
                rxChannels.Select(channel => CaptureRxChannel(channel, subscriptions)).ToList(),
                device.InstanceId,
                device.ModelVersion,
                device.DeviceType,
                device.DeviceTypeString,
                elements.HasFlag(PresetCaptureElements.TxChannelLabels)
                    ? txChannels.Select(channel => new PresetTxChannel(channel.Id, ToPresetMediaType(channel.MediaType), channel.Name)).ToList()
                    : null,
                elements,
                flows.Select(flow => new PresetTxFlow(
                    flow.Id,
                    ToPresetMediaType(flow.MediaType),
                    flow.Channels.OrderBy(slot => slot.SlotIndex).Select(slot => slot.ChannelId).ToList())).ToList())
            {
                // Set only when DeviceName is captured; an apply renames only roles with a
                // non-blank desired name.
                DesiredDeviceName = elements.HasFlag(PresetCaptureElements.DeviceName) ? device.Name : null
            });
        }

        return new Models.DantePreset(presetName, null, captured);
    }

    /// <summary>
    /// By default an apply covers RX subscriptions and TX labels. A caller-supplied apply id is
    /// kept; otherwise a new GUID in "N" format (32 hex digits, no dashes) is used. The id is
    /// stamped on every progress report and diagnostic.
    /// </summary>
    public async Task<PresetApplyResult> ApplyAsync(
        Models.DantePreset preset,
        IReadOnlyList<RoleAssignment> assignments,
        IProgress<PresetApplyProgress>? progress = null,
        CancellationToken ct = default,
        PresetCaptureElements elements = PresetCaptureElements.RxChannelSubscriptions | PresetCaptureElements.TxChannelLabels,
        PresetApplyOptions? options = null)
    {
        // The record's with expression builds a copy, so the caller's options object is left
        // unchanged.
        options = (options ?? new PresetApplyOptions()) with { ApplyId = options?.ApplyId ?? Guid.NewGuid().ToString("N") };
        var applyId = options.ApplyId!;
        // In ThirdPartyRxSequence mode this applier runs the whole apply, and nothing below
        // executes.
        var rxApplier = new ThirdPartyRxSequenceApplier(_routingService, _logger, _oipDanteModeService, preset.Name, options.Mode);
        if (options.Mode == PresetApplyMode.ThirdPartyRxSequence)
            return await rxApplier.ApplyAsync(assignments, progress, ct, elements, options).ConfigureAwait(false);

        // Roles with a blank assigned device name are dropped here, so they get no state, no
        // progress report and no outcome.
        var states = assignments
            .Where(assignment => !string.IsNullOrWhiteSpace(assignment.AssignedDeviceName))
            .Select(assignment => new DeviceApplyState(assignment, applyId))
            .ToList();
        // Counts finished devices for progress reports; only the Legacy loop advances it.
        var completedDevices = 0;

        // A role takes part in a phase when the apply selects the element and the role captured it;
        // a role that captured nothing (an older preset) takes part in every selected phase.
        bool Selects(DeviceApplyState state, PresetCaptureElements element) =>
            elements.HasFlag(element)
            && (state.Assignment.Role.CapturedElements.HasFlag(element) || state.Assignment.Role.CapturedElements == PresetCaptureElements.None);

        // Reports use the device's current name, which can differ from the assigned name after the
        // rename phase.
        void Report(DeviceApplyState state, PresetApplyPhase phase, PresetApplyPhaseOutcome outcome) =>
            progress?.Report(new PresetApplyProgress(states.Count, completedDevices, state.CurrentDeviceName, phase, Outcome: outcome, ApplyId: applyId));

        // In every mode that reaches this point, all roles selected for DeviceName that have a
        // non-blank desired name are renamed together before any other phase.
        var renaming = states.Where(state => Selects(state, PresetCaptureElements.DeviceName)
            && !string.IsNullOrWhiteSpace(state.Assignment.Role.DesiredDeviceName)).ToList();
        if (renaming.Count > 0)
        {
            await ApplyDeviceNamesAsync(renaming, ct).ConfigureAwait(false);
            // Each renamed device gets one DeviceName report once the whole pass is done. A failed
            // rename has already marked its state Failed, so that device skips every later phase.
            foreach (var state in renaming)
                Report(state, PresetApplyPhase.DeviceName, state.LastOutcome);
        }

        // A device that fails a phase is left out of the later phases.
        async Task RunPhaseAsync(DeviceApplyState state, PhaseStep step)
        {
            // A skipped phase records nothing, so the device has no outcome or diagnostic entry
            // for it.
            if (state.Failed || !Selects(state, step.Element))
                return;
            var stopwatch = Stopwatch.StartNew();
            string? error = null;
            var entryCount = 0;
            try
            {
                // Each step returns the number of entries it sent; Record turns zero into a no-op.
                entryCount = await step.Apply(state, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A cancellation is not caught and ends the whole apply; any other exception
                // becomes this phase's error for this device only.
                _logger.LogError(ex, "Preset phase {Phase} failed for {DeviceName}, applyId={ApplyId}", step.Phase, state.CurrentDeviceName, applyId);
                error = ex.Message;
            }
            // Record marks the state Failed on an error, and the check at the top of this function
            // reads that flag.
            state.Record(step.Phase, step.Element, step.RequestType, entryCount, error, stopwatch.ElapsedMilliseconds);
            Report(state, step.Phase, state.LastOutcome);
        }

        PresetApplyResult? rxResult = null;
        // Legacy runs device by device, each through all four steps in order. Flow deletion and
        // creation form one phase here, whose entry count is the number deleted plus the number
        // listed for creation.
        if (options.Mode == PresetApplyMode.Legacy)
        {
            PhaseStep[] steps =
            [
                new(PresetApplyPhase.TxChannelLabels, PresetCaptureElements.TxChannelLabels, "BatchRenameTxChannelsAsync", ApplyTxLabelsAsync),
                new(PresetApplyPhase.TxFlows, PresetCaptureElements.TxFlows, "DeleteMulticastTxFlowsAsync / CreateMulticastTxFlowsAsync",
                    async (state, token) => await DeleteTxFlowsAsync(state, token).ConfigureAwait(false) + await CreateTxFlowsAsync(state, token).ConfigureAwait(false)),
                new(PresetApplyPhase.RxChannelNames, PresetCaptureElements.RxChannelNames, "BatchRenameRxChannelsAsync", ApplyRxNamesAsync),
                new(PresetApplyPhase.RxChannelSubscriptions, PresetCaptureElements.RxChannelSubscriptions, "BatchSubscribeAsync", ApplyRxSubscriptionsAsync),
            ];
            // completedDevices rises after each device's last step, so later reports show how many
            // devices have finished.
            foreach (var state in states)
            {
                foreach (var step in steps)
                    await RunPhaseAsync(state, step).ConfigureAwait(false);
                completedDevices++;
            }
        }
        else
        {
            // Other modes run phase by phase over all devices, with flow deletion and creation as
            // separate phases. Every device's old flows are therefore deleted before any new flow
            // is created. RX subscriptions are not a step here.
            PhaseStep[] steps =
            [
                new(PresetApplyPhase.TxChannelLabels, PresetCaptureElements.TxChannelLabels, "BatchRenameTxChannelsAsync", ApplyTxLabelsAsync),
                new(PresetApplyPhase.TxFlowDelete, PresetCaptureElements.TxFlows, "DeleteMulticastTxFlowsAsync", DeleteTxFlowsAsync),
                new(PresetApplyPhase.TxFlowCreate, PresetCaptureElements.TxFlows, "CreateMulticastTxFlowsAsync", CreateTxFlowsAsync),
                new(PresetApplyPhase.RxChannelNames, PresetCaptureElements.RxChannelNames, "BatchRenameRxChannelsAsync", ApplyRxNamesAsync),
            ];
            foreach (var step in steps)
            {
                // A role without RX subscriptions gets its RX names here; the RX sequence sets the others.
                foreach (var state in states.Where(state => step.Phase != PresetApplyPhase.RxChannelNames
                    || !Selects(state, PresetCaptureElements.RxChannelSubscriptions)))
                    await RunPhaseAsync(state, step).ConfigureAwait(false);
            }

            // The RX sequence addresses each device by the name the rename phase left it with. It
            // rewrites only the roles with RX subscriptions; the others stay for resolving sources.
            if (elements.HasFlag(PresetCaptureElements.RxChannelSubscriptions))
            {
                // Only states that did not fail are passed, each under its current name and
                // identity. Replacing RxChannels with an empty list is how a role not selected for
                // subscriptions is kept out of rewriting.
                rxResult = await rxApplier.ApplyAsync(
                    states.Where(state => !state.Failed)
                        .Select(state => state.Assignment with
                        {
                            AssignedDeviceName = state.CurrentDeviceName,
                            AssignedInstanceId = state.DeviceIdentity,
                            Role = Selects(state, PresetCaptureElements.RxChannelSubscriptions)
                                ? state.Assignment.Role
                                : state.Assignment.Role with { RxChannels = [] }
                        })
                        .ToList(),
                    progress, ct, elements, options).ConfigureAwait(false);
            }
        }

        // Each state's outcome is joined with the RX outcome whose device name matches its current
        // name, ignoring case. A device left out of the RX sequence, or any device when there is
        // no RX result, is judged on its own phases only.
        var outcomes = states
            .Select(state => state.ToOutcome(rxResult?.Outcomes.FirstOrDefault(outcome =>
                string.Equals(outcome.DeviceName, state.CurrentDeviceName, StringComparison.OrdinalIgnoreCase))))
            .ToList();
        // Diagnostics list every state's phase entries in state order, followed by those of the RX
        // sequence.
        return new PresetApplyResult(outcomes)
        {
            ApplyId = applyId,
            Mode = options.Mode,
            Diagnostics = [.. states.SelectMany(state => state.Diagnostics), .. rxResult?.Diagnostics ?? []]
        };
    }

    /// <summary>
    /// Runs the planned rename steps in order, component by component; a failed step ends its
    /// component, since its later steps wait for the name it was to free. A device left on a
    /// temporary name needs recovery.
    /// </summary>
    private async Task ApplyDeviceNamesAsync(IReadOnlyList<DeviceApplyState> states, CancellationToken ct)
    {
        // One stopwatch covers the whole pass, so each device records the time elapsed since the
        // pass began, not its own rename time.
        var stopwatch = Stopwatch.StartNew();
        var intents = new List<DeviceRenameIntent>(states.Count);
        foreach (var state in states)
        {
            // Not null here, because only states with a non-blank desired name are passed in.
            var desiredName = state.Assignment.Role.DesiredDeviceName!;
            // Only a device that moves is asked whether it can be renamed now.
            var canRename = state.DeviceIdentity is null
                || string.Equals(state.CurrentDeviceName, desiredName, StringComparison.OrdinalIgnoreCase)
                || (await _renameService.GetRenameCapabilityAsync(ToDanteIdentity(state.DeviceIdentity), state.CurrentDeviceName, ct).ConfigureAwait(false)).Success;
            // A state without an identity, or one already on its desired name, counts as renamable
            // without asking the rename service.
            intents.Add(new DeviceRenameIntent(state.Assignment.Role.RoleName, state.DeviceIdentity!, state.CurrentDeviceName, desiredName, CanRename: canRename));
        }

        // The planner receives the intents and an empty second list. When the plan is invalid, its
        // issue messages are joined with spaces. When Plan is null, no step runs.
        var planning = _renamePlanner.CreatePlan(intents, []);
        var planError = planning.IsValid ? null : string.Join(" ", planning.Issues.Select(issue => issue.Message));
        var stepCounts = new Dictionary<IRenameApplyState, int>();
        foreach (var component in planning.Plan?.Components ?? [])
        {
            foreach (var step in component.Steps)
            {
                // Steps find their state by instance id; First throws if no passed state has the
                // step's identity.
                var state = states.First(candidate => PresetInstanceId.Comparer.Equals(candidate.DeviceIdentity, step.InstanceId));
                // Counts the steps attempted per device, including one that fails; this becomes
                // the phase's entry count.
                stepCounts[state] = stepCounts.GetValueOrDefault(state) + 1;
                // A failed step leaves only its own component; later components still run.
                if (!await RenameAsync(state, step, ct).ConfigureAwait(false))
                    break;
            }
        }

        // Every passed state gets one DeviceName record, whether or not a step ran for it.
        foreach (var state in states)
        {
            var desiredName = state.Assignment.Role.DesiredDeviceName!;
            var renamed = string.Equals(state.CurrentDeviceName, desiredName, StringComparison.OrdinalIgnoreCase);
            // Recovery is flagged for a device that ended on neither its desired nor its original
            // name, such as a temporary name. The |= keeps a flag already raised by a rename
            // result.
            state.RecoveryRequired |= !renamed
                && !string.Equals(state.CurrentDeviceName, state.Assignment.AssignedDeviceName, StringComparison.OrdinalIgnoreCase);
            // Error precedence: the plan's issues first, then this device's last rename error,
            // then a generic message for a device whose own steps did not fail but whose component
            // stopped early.
            var error = renamed ? null
                : planError ?? (string.IsNullOrEmpty(state.LastRenameError) ? "An earlier rename of its group failed." : state.LastRenameError);
            // The entry count is the device's step count; with no steps and no error the phase is
            // recorded as a no-op.
            state.Record(PresetApplyPhase.DeviceName, PresetCaptureElements.DeviceName, "RenameAsync",
                stepCounts.GetValueOrDefault(state), error, stopwatch.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Asks the rename service to move the device from its current name to the step's target. The
    /// current name takes the observed name whenever the service reports one, even on failure, and
    /// otherwise the target on success. Later requests therefore address the device by the name it
    /// holds.
    /// </summary>
    private async Task<bool> RenameAsync(IRenameApplyState state, DeviceRenameStep step, CancellationToken ct)
    {
        var result = await _renameService.RenameAsync(
            new DeviceRenameRequest(ToDanteIdentity(step.InstanceId), state.CurrentDeviceName, step.ToName),
            ct).ConfigureAwait(false);
        if (result.Success || result.ObservedName is not null)
            state.CurrentDeviceName = result.ObservedName ?? step.ToName;
        state.RecoveryRequired |= result.RecoveryRequired;
        // Without a message from the service, the error names both names and the stage where the
        // rename stopped.
        if (!result.Success)
            state.LastRenameError = result.ErrorMessage ?? $"Renaming '{step.FromName}' to '{step.ToName}' stopped at {result.Stage}.";
        return result.Success;
    }

    /// <summary>
    /// Sends every TX label of the role in one batch; an empty list sends nothing and is recorded
    /// as a no-op.
    /// </summary>
    private async Task<int> ApplyTxLabelsAsync(DeviceApplyState state, CancellationToken ct)
    {
        var entries = state.Assignment.Role.TxChannels
            .Select(channel => new BatchTxRenameEntry(channel.DanteId, ToMediaType(channel.MediaType), channel.Label))
            .ToList();
        if (entries.Count > 0)
            EnsureAccepted(await _routingService.BatchRenameTxChannelsAsync(state.CurrentDeviceName, entries, ct).ConfigureAwait(false));
        return entries.Count;
    }

    /// <summary>
    /// Returns how many flows TxFlowApplier reports as deleted from the device.
    /// </summary>
    private async Task<int> DeleteTxFlowsAsync(DeviceApplyState state, CancellationToken ct)
        => (await TxFlowApplier.DeleteExistingFlowsAsync(_routingService, state.CurrentDeviceName, ct).ConfigureAwait(false)).Count;

    /// <summary>
    /// Returns the number of flows the role lists, not a count taken from CreateFlowsAsync.
    /// </summary>
    private async Task<int> CreateTxFlowsAsync(DeviceApplyState state, CancellationToken ct)
    {
        await TxFlowApplier.CreateFlowsAsync(_routingService, _logger, state.CurrentDeviceName, state.Assignment.Role.TxFlows, ct).ConfigureAwait(false);
        return state.Assignment.Role.TxFlows.Count;
    }

    /// <summary>
    /// Channels with a blank name are skipped, so they never clear a name on the device.
    /// </summary>
    private async Task<int> ApplyRxNamesAsync(DeviceApplyState state, CancellationToken ct)
    {
        var entries = state.Assignment.Role.RxChannels
            .Where(channel => !string.IsNullOrWhiteSpace(channel.ChannelName))
            .Select(channel => new BatchRxRenameEntry(channel.DanteId, ToMediaType(channel.MediaType), channel.ChannelName))
            .ToList();
        if (entries.Count > 0)
            EnsureAccepted(await _routingService.BatchRenameRxChannelsAsync(state.CurrentDeviceName, entries, ct).ConfigureAwait(false));
        return entries.Count;
    }

    /// <summary>
    /// Subscribes each listed RX channel as the preset has it; a channel without a source is
    /// unsubscribed. Channels the preset does not list keep their subscriptions.
    /// </summary>
    private async Task<int> ApplyRxSubscriptionsAsync(DeviceApplyState state, CancellationToken ct)
    {
        // A missing source device or channel is sent as an empty string, which is the form the
        // unsubscribe takes in the batch.
        var entries = state.Assignment.Role.RxChannels
            .Select(channel => new BatchSubscriptionEntry(
                channel.DanteId, ToMediaType(channel.MediaType), channel.SubscribedDevice ?? string.Empty, channel.SubscribedChannel ?? string.Empty))
            .ToList();
        if (entries.Count > 0)
            EnsureAccepted(await _routingService.BatchSubscribeAsync(state.CurrentDeviceName, entries, ct).ConfigureAwait(false));
        return entries.Count;
    }

    /// <summary>
    /// As in the RX sequence, a result that is still converging counts as accepted.
    /// </summary>
    private static void EnsureAccepted(RoutingOperationResult result)
    {
        // Throwing hands the refusal to RunPhaseAsync's catch as the phase's error, using the
        // device's message when one is given.
        if (!result.Success && !result.IsConverging)
            throw new InvalidOperationException(result.ErrorMessage ?? "The device refused the request.");
    }

    private static PresetRxChannel CaptureRxChannel(PeerChannelInfo channel, IReadOnlyList<RxChannelSubscriptionState> subscriptions)
    {
        // The subscription must match both the channel id and the media type; the first match is
        // used.
        var subscription = subscriptions.FirstOrDefault(candidate =>
            candidate.RxChannelId == channel.Id && candidate.MediaType == channel.MediaType);
        // A source counts only when both its device name and channel name are non-empty; otherwise
        // the channel is captured without a source, and applying it unsubscribes the channel.
        var subscribed = !string.IsNullOrEmpty(subscription?.SubscribedDeviceName) && !string.IsNullOrEmpty(subscription.SubscribedChannelName);
        return new PresetRxChannel(
            channel.Id,
            ToPresetMediaType(channel.MediaType),
            channel.Name,
            subscribed ? subscription!.SubscribedDeviceName : null,
            subscribed ? subscription!.SubscribedChannelName : null);
    }

    private static DanteDeviceIdentity ToDanteIdentity(PresetInstanceId identity) => new(identity.DeviceId, identity.ProcessId);

    /// <summary>
    /// Every media type other than Video maps to Audio, in both directions.
    /// </summary>
    private static PresetMediaType ToPresetMediaType(MediaType mediaType)
        => mediaType == MediaType.Video ? PresetMediaType.Video : PresetMediaType.Audio;

    private static MediaType ToMediaType(PresetMediaType mediaType)
        => mediaType == PresetMediaType.Video ? MediaType.Video : MediaType.Audio;

    /// <summary>
    /// RequestType only labels the diagnostics; Apply returns the entry count.
    /// </summary>
    private sealed record PhaseStep(
        PresetApplyPhase Phase,
        PresetCaptureElements Element,
        string RequestType,
        Func<DeviceApplyState, CancellationToken, Task<int>> Apply);

    /// <summary>
    /// One assigned device through the phases of an apply: the name it has now, and what each
    /// phase did to it.
    /// </summary>
    private sealed class DeviceApplyState(RoleAssignment assignment, string applyId) : IRenameApplyState
    {
        private readonly List<PresetElementOutcome> _elementOutcomes = [];

        public RoleAssignment Assignment { get; } = assignment;
        public PresetInstanceId DeviceIdentity { get; set; } = assignment.AssignedInstanceId!;
        /// <summary>
        /// Starts as the assigned name and is updated by RenameAsync; every later request, report
        /// and outcome uses it.
        /// </summary>
        public string CurrentDeviceName { get; set; } = assignment.AssignedDeviceName!;
        /// <summary>
        /// Only ever raised through |=, never reset.
        /// </summary>
        public bool RecoveryRequired { get; set; }
        public string LastRenameError { get; set; } = string.Empty;
        /// <summary>
        /// Once set by a recorded error it stays set, and RunPhaseAsync skips every later phase for
        /// this device.
        /// </summary>
        public bool Failed { get; private set; }
        public string? ErrorMessage { get; private set; }
        public PresetApplyPhaseOutcome LastOutcome { get; private set; }
        public List<PresetApplyDiagnostic> Diagnostics { get; } = [];

        /// <summary>
        /// No entries and no error make a no-op; the first error becomes the device's error.
        /// </summary>
        public void Record(PresetApplyPhase phase, PresetCaptureElements element, string requestType, int entryCount, string? error, long elapsedMilliseconds)
        {
            // E.g. 8 entries and no error give Success; 0 entries give NoOp; any error gives
            // Failure regardless of the count.
            LastOutcome = error is not null ? PresetApplyPhaseOutcome.Failure
                : entryCount == 0 ? PresetApplyPhaseOutcome.NoOp : PresetApplyPhaseOutcome.Success;
            Failed |= error is not null;
            ErrorMessage ??= error;
            // The request count is 1 whenever any entry was counted, including the rename phase,
            // whose entries are individual steps.
            var requestCount = entryCount == 0 ? 0 : 1;
            _elementOutcomes.Add(new PresetElementOutcome(phase, element, error is null, error, LastOutcome, requestCount, entryCount, error));
            Diagnostics.Add(new PresetApplyDiagnostic(applyId, DeviceIdentity, Assignment.Role.RoleName, CurrentDeviceName,
                phase, LastOutcome, requestType, requestCount, entryCount, error ?? string.Empty, elapsedMilliseconds));
        }

        /// <summary>
        /// Joins this device's phases with its outcome of the RX sequence, if it took part.
        /// </summary>
        public DeviceApplyOutcome ToOutcome(DeviceApplyOutcome? rxOutcome) => new(
            CurrentDeviceName,
            !Failed && (rxOutcome?.Success ?? true),
            ErrorMessage ?? rxOutcome?.ErrorMessage,
            rxOutcome?.OipDanteModeOutcome,
            DeviceIdentity,
            Assignment.Role.DesiredDeviceName,
            CurrentDeviceName,
            RecoveryRequired,
            [.. _elementOutcomes, .. rxOutcome?.ElementOutcomes ?? []]);
    }
}
