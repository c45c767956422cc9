/*
 * Runs a preset's receive-side plan against third-party receivers in a fixed order. It snapshots
 * each receiver's live RX channels, builds a frozen plan from that snapshot, then runs delete,
 * rename and create phases. When an OIP Dante mode service is supplied, a Dante mode phase follows
 * for receivers whose plan subscribes video. Each receiver has its own ReceiverApplyState, which
 * collects phase outcomes, diagnostics and the first error, and once a receiver fails, later
 * phases skip it. Each step runs at most four receivers at a time and finishes for all of them
 * before the next starts.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Dante.Core.Routing;
using Dante.Core.Services;
using DantePreset.Core.Models;
using DantePreset.Core.Results;
using OipDanteMode.Core.Results;
using OipDanteMode.Core.Services;

namespace DantePreset.Core.Services;

/// <summary>
/// Applies the RX preset sequence (delete, rename, create, Dante mode) to third-party receivers.
/// </summary>
internal sealed class ThirdPartyRxSequenceApplier
{
    /// <summary>
    /// Upper bound on receivers handled at once, both in the snapshot step and in each phase; it is
    /// passed to RunBoundedAsync.
    /// </summary>
    private const int MaximumConcurrency = 4;

    private readonly IDanteRoutingService _routingService;
    private readonly ILogger _logger;
    /// <summary>
    /// Optional; when null, no Dante mode phase runs and no extra operations are added to the
    /// progress total.
    /// </summary>
    private readonly IOipDanteModeService? _oipDanteModeService;
    /// <summary>
    /// _presetName and _mode only appear in the per-phase log line; the result's Mode comes from
    /// the options instead.
    /// </summary>
    private readonly string _presetName;
    private readonly PresetApplyMode _mode;

    internal ThirdPartyRxSequenceApplier(
        IDanteRoutingService routingService,
        ILogger logger,
        IOipDanteModeService? oipDanteModeService,
        string presetName,
        PresetApplyMode mode)
    {
        _routingService = routingService;
        _logger = logger;
        _oipDanteModeService = oipDanteModeService;
        _presetName = presetName;
        _mode = mode;
    }

    internal async Task<PresetApplyResult> ApplyAsync(
        IReadOnlyList<RoleAssignment> assignments,
        IProgress<PresetApplyProgress>? progress,
        CancellationToken cancellationToken,
        PresetCaptureElements elements,
        PresetApplyOptions options)
    {
        // A caller-supplied ApplyId is kept so the result, diagnostics and logs share it;
        // otherwise a 32-hex-digit GUID without dashes is generated.
        var applyId = options.ApplyId ?? Guid.NewGuid().ToString("N");
        // Assignments without a device name are dropped entirely. receiverStates also keeps
        // receivers with no RX channels, because they can still act as subscription sources in the
        // lookup, while states holds only the receivers the sequence acts on.
        var receiverStates = assignments
            .Where(assignment => !string.IsNullOrWhiteSpace(assignment.AssignedDeviceName))
            .Select(assignment => new ReceiverApplyState(assignment))
            .ToList();
        var states = receiverStates.Where(state => state.Assignment.Role.RxChannels.Count > 0).ToList();
        foreach (var state in states)
            state.ApplyId = applyId;
        // With nothing to apply, the result has no outcomes, CreateResult marks it Skip, and no
        // progress is reported.
        if (states.Count == 0)
            return CreateResult([], applyId, options.Mode);

        // Three counted operations per receiver: delete, rename and create. Dante mode operations
        // are added later, once known. Example: 5 receivers give 15, and two of them with video
        // subscriptions raise the total to 17.
        var totalOperations = states.Count * 3;
        var sourceLookup = BuildSourceLookup(receiverStates);
        var completedOperations = 0;

        // Report adds the delta to the shared completed count atomically, since phases call it
        // from concurrent tasks, and recounts terminal receivers for every report.
        void Report(ReceiverApplyState state, PresetApplyPhase phase, PresetApplyPhaseOutcome outcome, int completedOperationDelta = 1)
        {
            if (completedOperationDelta != 0)
                Interlocked.Add(ref completedOperations, completedOperationDelta);

            progress?.Report(new PresetApplyProgress(
                states.Count,
                states.Count(candidate => candidate.IsTerminal),
                state.CurrentDeviceName,
                phase,
                totalOperations,
                completedOperations,
                outcome,
                applyId));
        }

        // Without subscription capture the sequence cannot run, so every receiver fails preflight
        // up front without any device call.
        if (!elements.HasFlag(PresetCaptureElements.RxChannelSubscriptions))
        {
            foreach (var state in states)
            {
                state.FailPreflight("Third-party RX sequence requires RxChannelSubscriptions.");
                // Delta 0 here, because a preflight report is not one of the counted operations.
                Report(state, PresetApplyPhase.Preflight, PresetApplyPhaseOutcome.Failure, 0);
                // No phase runs after this, so the receiver is done and its three phases count.
                state.IsTerminal = true;
                Report(state, PresetApplyPhase.Completed, PresetApplyPhaseOutcome.Failure, 3);
            }
            return CreateResult(states, applyId, options.Mode);
        }

        // Snapshot step: each receiver's live channel list is read once and copied into an array,
        // and both the delete entries and the channel check in BuildFrozenPlan use that single
        // read. Cancellation is rethrown; any other error fails only that receiver.
        await RunBoundedAsync(states, async state =>
        {
            try
            {
                var (channels, _) = await _routingService.GetDeviceChannelsAsync(state.CurrentDeviceName, cancellationToken).ConfigureAwait(false);
                state.FrozenRxChannels = channels.ToArray();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                state.FailPreflight($"RX channel snapshot failed: {ex.Message}");
            }
        }, MaximumConcurrency, cancellationToken).ConfigureAwait(false);

        // Only receivers whose snapshot succeeded get a plan. A thrown error, such as an ambiguous
        // source or a preset channel missing from the snapshot, fails that receiver's preflight.
        foreach (var state in states.Where(state => !state.Failed))
        {
            try
            {
                state.BuildFrozenPlan(elements, sourceLookup);
            }
            catch (Exception ex)
            {
                state.FailPreflight(ex.Message);
            }
        }

        // Preflight failures are reported once without changing the count; each phase they are
        // skipped in advances the count for them later.
        foreach (var state in states.Where(state => state.Failed))
            Report(state, PresetApplyPhase.Preflight, PresetApplyPhaseOutcome.Failure, 0);

        // Chosen only after the plans exist, because HasVideoSubscription reads CreateEntries. A
        // receiver that fails in an earlier phase stays in this list; it is reported as NoOp in
        // the Dante mode phase, which still adds its one operation.
        var oipStates = _oipDanteModeService is null
            ? []
            : states.Where(state => !state.Failed && state.HasVideoSubscription).ToList();
        totalOperations += oipStates.Count;

        // Phase order matters: existing subscriptions are sent for deletion before labels are set
        // and new subscriptions are created. A failure in any phase makes ExecutePhaseAsync skip
        // that receiver in every later phase.
        await ExecutePhaseAsync(
            states,
            PresetApplyPhase.RxSubscriptionDelete,
            PresetCaptureElements.RxChannelSubscriptions,
            "BatchSubscribeAsync / Delete RX Subscriptions",
            state => ApplyDeleteAsync(state, cancellationToken),
            Report,
            cancellationToken).ConfigureAwait(false);

        await ExecutePhaseAsync(
            states,
            PresetApplyPhase.RxChannelNames,
            PresetCaptureElements.RxChannelNames,
            "BatchRenameRxChannelsAsync / Set RX Labels",
            state => ApplyNamesAsync(state, elements, cancellationToken),
            Report,
            cancellationToken).ConfigureAwait(false);

        await ExecutePhaseAsync(
            states,
            PresetApplyPhase.RxSubscriptionCreate,
            PresetCaptureElements.RxChannelSubscriptions,
            "BatchSubscribeAsync / Create RX Subscriptions",
            state => ApplyCreateAsync(state, cancellationToken),
            Report,
            cancellationToken).ConfigureAwait(false);

        if (_oipDanteModeService is not null)
        {
            await ExecutePhaseAsync(
                oipStates,
                PresetApplyPhase.OipDanteMode,
                PresetCaptureElements.RxChannelSubscriptions,
                "ApplyDanteModeAsync",
                async state =>
                {
                    // Failed becomes a phase failure with a request count of 1, NoOp passes
                    // through with its reason, and any other kind counts as success. In every case
                    // the outcome is kept on the state for the final result.
                    var outcome = await _oipDanteModeService
                        .ApplyDanteModeAsync(state.CurrentDeviceName, cancellationToken)
                        .ConfigureAwait(false);
                    state.OipOutcome = outcome;
                    if (outcome.Kind == OipDanteModeOutcomeKind.Failed)
                        return PhaseExecution.Failure($"Dante mode 未套用：{state.OipOutcome.Reason}", 1, 0);

                    return outcome.Kind == OipDanteModeOutcomeKind.NoOp
                        ? PhaseExecution.NoOp(outcome.Reason)
                        : PhaseExecution.Success(1, 0);
                },
                Report,
                cancellationToken).ConfigureAwait(false);
        }

        // Marks receivers terminal one at a time, so the terminal count in these reports rises
        // from 1 to the receiver count; the completed count is not changed here.
        foreach (var state in states)
        {
            state.IsTerminal = true;
            progress?.Report(new PresetApplyProgress(
                states.Count,
                states.Count(candidate => candidate.IsTerminal),
                state.CurrentDeviceName,
                PresetApplyPhase.Completed,
                totalOperations,
                completedOperations,
                state.Failed ? PresetApplyPhaseOutcome.Failure : PresetApplyPhaseOutcome.Success,
                applyId));
        }
        return CreateResult(states, applyId, options.Mode);
    }

    /// <summary>
    /// Runs one phase. Receivers that have already failed are reported as NoOp at once, and the
    /// rest run apply with bounded concurrency. Each result is recorded on the state, logged and
    /// reported with a delta of 1. An exception other than cancellation becomes a Failure with zero
    /// requests and entries, so one receiver's error does not stop the others.
    /// </summary>
    private async Task ExecutePhaseAsync(
        IReadOnlyList<ReceiverApplyState> receiverStates,
        PresetApplyPhase phase,
        PresetCaptureElements element,
        string requestType,
        Func<ReceiverApplyState, Task<PhaseExecution>> apply,
        Action<ReceiverApplyState, PresetApplyPhase, PresetApplyPhaseOutcome, int> reportPhase,
        CancellationToken cancellationToken)
    {
        // The failed set is read before the phase starts; a failure during this phase only affects
        // later phases.
        var phaseStates = receiverStates.Where(state => !state.Failed).ToList();
        // A skipped receiver still advances the completed count, so progress reaches the total.
        foreach (var state in receiverStates.Where(state => state.Failed))
            reportPhase(state, phase, PresetApplyPhaseOutcome.NoOp, 1);
        await RunBoundedAsync(phaseStates, async state =>
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                var execution = await apply(state).ConfigureAwait(false);
                // RecordPhase sets Failed on a Failure outcome, which is how a failed phase
                // removes the receiver from later phases.
                state.RecordPhase(phase, element, execution, requestType, stopwatch.ElapsedMilliseconds);
                LogPhaseDiagnostic(state, phase, execution, requestType, stopwatch.ElapsedMilliseconds);
                reportPhase(state, phase, execution.Outcome, 1);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Third-party RX phase {Phase} failed for {DeviceName}, applyId={ApplyId}", phase, state.CurrentDeviceName, state.ApplyId);
                var execution = PhaseExecution.Failure(ex.Message, 0, 0);
                state.RecordPhase(phase, element, execution, requestType, stopwatch.ElapsedMilliseconds);
                LogPhaseDiagnostic(state, phase, execution, requestType, stopwatch.ElapsedMilliseconds);
                reportPhase(state, phase, execution.Outcome, 1);
            }
        }, MaximumConcurrency, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one structured log line per receiver per phase; when the phase has no reason, the
    /// plan's source warning is logged instead.
    /// </summary>
    private void LogPhaseDiagnostic(
        ReceiverApplyState state,
        PresetApplyPhase phase,
        PhaseExecution execution,
        string requestType,
        long elapsedMilliseconds)
    {
        _logger.LogInformation(
            "Third-party RX preset phase completed: applyId={ApplyId}, preset={PresetName}, mode={Mode}, deviceIdentity={DeviceIdentity}, device={DeviceName}, phase={Phase}, phaseOrdinal={PhaseOrdinal}, outcome={Outcome}, requestType={RequestType}, entryCount={EntryCount}, reason={Reason}, elapsedMs={ElapsedMs}",
            state.ApplyId,
            _presetName,
            _mode,
            state.Assignment.AssignedInstanceId,
            state.CurrentDeviceName,
            phase,
            GetPhaseOrdinal(phase),
            execution.Outcome,
            requestType,
            execution.EntryCount,
            execution.Reason ?? state.Warning,
            elapsedMilliseconds);
    }

    /// <summary>
    /// Gives each phase's fixed position in the sequence for logs; preflight, completed and any
    /// other phase map to 0.
    /// </summary>
    private static int GetPhaseOrdinal(PresetApplyPhase phase) => phase switch
    {
        PresetApplyPhase.RxSubscriptionDelete => 1,
        PresetApplyPhase.RxChannelNames => 2,
        PresetApplyPhase.RxSubscriptionCreate => 3,
        PresetApplyPhase.OipDanteMode => 4,
        _ => 0
    };

    /// <summary>
    /// The delete entries cover every channel in the frozen snapshot, not only those the preset
    /// names. An empty snapshot is a NoOp and sends no request.
    /// </summary>
    private async Task<PhaseExecution> ApplyDeleteAsync(ReceiverApplyState state, CancellationToken cancellationToken)
    {
        if (state.DeleteEntries.Count == 0)
            return PhaseExecution.NoOp("Frozen live RX snapshot is empty.");
        var result = await _routingService
            .BatchSubscribeAsync(state.CurrentDeviceName, state.DeleteEntries, cancellationToken)
            .ConfigureAwait(false);
        return ToExecution(result, state.DeleteEntries.Count, "Delete RX subscriptions failed.");
    }

    private async Task<PhaseExecution> ApplyNamesAsync(
        ReceiverApplyState state,
        PresetCaptureElements elements,
        CancellationToken cancellationToken)
    {
        // Skipped when the apply request excludes names, even though the plan would also hold no
        // name entries in that case.
        if (!elements.HasFlag(PresetCaptureElements.RxChannelNames) || state.NameEntries.Count == 0)
            return PhaseExecution.NoOp("No applicable RX channel names were captured.");
        var result = await _routingService
            .BatchRenameRxChannelsAsync(state.CurrentDeviceName, state.NameEntries, cancellationToken)
            .ConfigureAwait(false);
        return ToExecution(result, state.NameEntries.Count, "Set RX labels failed.");
    }

    private async Task<PhaseExecution> ApplyCreateAsync(ReceiverApplyState state, CancellationToken cancellationToken)
    {
        // A receiver whose preset channels carry only names has no create entries and gets a NoOp.
        if (state.CreateEntries.Count == 0)
            return PhaseExecution.NoOp("Preset contains no RX subscription target for this receiver.");
        var result = await _routingService
            .BatchSubscribeAsync(state.CurrentDeviceName, state.CreateEntries, cancellationToken)
            .ConfigureAwait(false);
        return ToExecution(result, state.CreateEntries.Count, "Create RX subscriptions failed.");
    }

    /// <summary>
    /// A result that has not succeeded but is still converging counts as success. A failure keeps
    /// the service's message when present, else the fixed phase message. Both cases report one
    /// request and the batch's entry count. Example: 6 entries with Success false and IsConverging
    /// true give Success(1, 6).
    /// </summary>
    private static PhaseExecution ToExecution(RoutingOperationResult result, int entryCount, string failureMessage)
        => !result.Success && !result.IsConverging
            ? PhaseExecution.Failure(result.ErrorMessage ?? failureMessage, 1, entryCount)
            : PhaseExecution.Success(1, entryCount);

    /// <summary>
    /// Maps each receiver's role name, original and desired device names, and current device name
    /// to that receiver, ignoring case, so a preset source written under any of these resolves to
    /// the assigned device. Blank names are skipped. A receiver is listed once per key even when
    /// several of its names coincide, while a key shared by different receivers gets several
    /// entries, which ResolveSource treats as ambiguous.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<ReceiverApplyState>> BuildSourceLookup(IReadOnlyList<ReceiverApplyState> states)
    {
        var lookup = new Dictionary<string, List<ReceiverApplyState>>(StringComparer.OrdinalIgnoreCase);
        static void Add(string alias, ReceiverApplyState state, Dictionary<string, List<ReceiverApplyState>> lookup)
        {
            if (string.IsNullOrWhiteSpace(alias))
                return;
            if (!lookup.TryGetValue(alias, out var values))
            {
                values = [];
                lookup.Add(alias, values);
            }
            if (!values.Contains(state))
                values.Add(state);
        }
        foreach (var state in states)
        {
            Add(state.Assignment.Role.RoleName, state, lookup);
            Add(state.Assignment.Role.OriginalDeviceName, state, lookup);
            Add(state.Assignment.Role.DesiredDeviceName, state, lookup);
            Add(state.CurrentDeviceName, state, lookup);
        }
        return lookup.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<ReceiverApplyState>)pair.Value,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Starts one task per item at once, but the semaphore lets only maximumConcurrency of them run
    /// action at a time. Cancellation while waiting throws from WaitAsync, and Task.WhenAll
    /// surfaces a fault or cancellation only after every task has ended.
    /// </summary>
    private static async Task RunBoundedAsync<T>(
        IReadOnlyList<T> items,
        Func<T, Task> action,
        int maximumConcurrency,
        CancellationToken cancellationToken)
    {
        using var gate = new SemaphoreSlim(maximumConcurrency, maximumConcurrency);
        await Task.WhenAll(items.Select(async item =>
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await action(item).ConfigureAwait(false);
            }
            finally
            {
                // Release sits in finally so a throwing action cannot leave a slot held and stall
                // the remaining items.
                gate.Release();
            }
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Status is Skip with no receivers, Success only when every receiver succeeded, and Failure
    /// otherwise; diagnostics from all receivers are flattened in receiver order.
    /// </summary>
    private static PresetApplyResult CreateResult(IReadOnlyList<ReceiverApplyState> receiverStates, string applyId, PresetApplyMode mode)
    {
        var outcomes = receiverStates.Select(state => state.ToOutcome()).ToArray();
        return new PresetApplyResult(outcomes)
        {
            ApplyId = applyId,
            Mode = mode,
            Diagnostics = receiverStates.SelectMany(state => state.Diagnostics).ToArray(),
            Status = outcomes.Length == 0 ? PresetOperationStatus.Skip : outcomes.All(outcome => outcome.Success) ? PresetOperationStatus.Success : PresetOperationStatus.Failure
        };
    }
    /// <summary>
    /// An unknown source keeps the preset's name and adds a warning, so the create entry still
    /// targets that name. More than one matching receiver throws, which becomes a preflight
    /// failure. Example: if two assigned roles are both named "Stage", a source of "stage" matches
    /// both and is ambiguous.
    /// </summary>
    private static string ResolveSource(string sourceName, IReadOnlyDictionary<string, IReadOnlyList<ReceiverApplyState>> sourceLookup, ICollection<string> warnings)
    {
        if (!sourceLookup.TryGetValue(sourceName, out var candidates) || candidates.Count == 0)
        {
            warnings.Add($"Source role '{sourceName}' is not assigned; kept preset source name.");
            return sourceName;
        }
        if (candidates.Count > 1)
            throw new InvalidOperationException($"Subscription source role '{sourceName}' is ambiguous.");
        return candidates[0].CurrentDeviceName;
    }

    /// <summary>
    /// Every value other than Video maps to Audio.
    /// </summary>
    private static MediaType MapMediaType(PresetMediaType mediaType)
        => mediaType == PresetMediaType.Video ? MediaType.Video : MediaType.Audio;

    /// <summary>
    /// Result of one phase for one receiver; NoOp always carries zero requests and zero entries.
    /// </summary>
    private sealed record PhaseExecution(
        PresetApplyPhaseOutcome Outcome,
        string? Reason,
        int RequestCount,
        int EntryCount)
    {
        internal static PhaseExecution Success(int requestCount, int entryCount)
            => new(PresetApplyPhaseOutcome.Success, null, requestCount, entryCount);
        internal static PhaseExecution NoOp(string? reason)
            => new(PresetApplyPhaseOutcome.NoOp, reason, 0, 0);
        internal static PhaseExecution Failure(string reason, int requestCount, int entryCount)
            => new(PresetApplyPhaseOutcome.Failure, reason, requestCount, entryCount);
    }

    /// <summary>
    /// Per-receiver state shared across all steps: the frozen snapshot, the plan built from it, the
    /// failure flag and first error, and the outcomes and diagnostics collected for the result.
    /// Within a phase, each state is handled by exactly one task.
    /// </summary>
    private sealed class ReceiverApplyState
    {
        private readonly List<PresetElementOutcome> _elementOutcomes = [];
        private readonly List<PresetApplyDiagnostic> _diagnostics = [];

        internal string ApplyId { get; set; } = string.Empty;
        /// <summary>
        /// Set by the snapshot step; it stays empty for a receiver whose snapshot failed, and such
        /// a receiver never gets a plan.
        /// </summary>
        internal IReadOnlyList<PeerChannelInfo> FrozenRxChannels { get; set; } = Array.Empty<PeerChannelInfo>();
        internal IReadOnlyList<BatchSubscriptionEntry> DeleteEntries { get; private set; } = Array.Empty<BatchSubscriptionEntry>();
        internal IReadOnlyList<BatchRxRenameEntry> NameEntries { get; private set; } = Array.Empty<BatchRxRenameEntry>();
        internal IReadOnlyList<BatchSubscriptionEntry> CreateEntries { get; private set; } = Array.Empty<BatchSubscriptionEntry>();

        internal ReceiverApplyState(RoleAssignment assignment)
        {
            Assignment = assignment;
            // The device name is fixed here and used for every call, log and outcome.
            CurrentDeviceName = assignment.AssignedDeviceName;
        }

        internal RoleAssignment Assignment { get; }
        internal string CurrentDeviceName { get; }
        internal OipDanteModeOutcome? OipOutcome { get; set; }
        /// <summary>
        /// Meaningful only after BuildFrozenPlan; before that, CreateEntries is empty and this is
        /// false.
        /// </summary>
        internal bool HasVideoSubscription => CreateEntries.Any(entry => entry.MediaType == MediaType.Video);
        internal bool Failed { get; private set; }
        internal bool IsTerminal { get; set; }
        internal string? ErrorMessage { get; private set; }
        internal IReadOnlyList<PresetApplyDiagnostic> Diagnostics => _diagnostics;

        /// <summary>
        /// Builds the three entry lists from the frozen snapshot and the role's captured channels.
        /// It assigns them only after every channel passes, so a throw leaves all three lists
        /// empty.
        /// </summary>
        internal void BuildFrozenPlan(
            PresetCaptureElements elements,
            IReadOnlyDictionary<string, IReadOnlyList<ReceiverApplyState>> sourceLookup)
        {
            // Keys combine media type and Dante ID, so an audio channel and a video channel with
            // the same ID stay distinct.
            var liveChannels = FrozenRxChannels.Select(channel => (channel.MediaType, channel.Id)).ToHashSet();
            var deleteEntries = FrozenRxChannels
                .Select(channel => new BatchSubscriptionEntry(channel.Id, channel.MediaType, string.Empty, string.Empty))
                .ToArray();
            var nameEntries = new List<BatchRxRenameEntry>();
            var createEntries = new List<BatchSubscriptionEntry>();
            var warnings = new List<string>();
            // Names apply only when the request includes them and the role either captured names
            // or recorded no captured elements at all.
            var allowNames = elements.HasFlag(PresetCaptureElements.RxChannelNames)
                && (Assignment.Role.CapturedElements.HasFlag(PresetCaptureElements.RxChannelNames)
                    || Assignment.Role.CapturedElements == PresetCaptureElements.None);
            foreach (var channel in Assignment.Role.RxChannels)
            {
                bool hasName = allowNames && !string.IsNullOrWhiteSpace(channel.ChannelName);
                bool hasSource = !string.IsNullOrWhiteSpace(channel.SubscribedDevice) && !string.IsNullOrWhiteSpace(channel.SubscribedChannel);
                // Channels with neither a name to set nor a source are ignored and need not exist
                // on the device.
                if (!hasName && !hasSource)
                    continue;
                var key = (MapMediaType(channel.MediaType), channel.DanteId);
                // Every preset channel that would be renamed or subscribed must exist in the
                // snapshot; a single missing channel fails the whole receiver's preflight instead
                // of applying part of the plan.
                if (!liveChannels.Contains(key))
                    throw new InvalidOperationException($"Preset channel {channel.MediaType}:{channel.DanteId} is absent from the frozen live RX snapshot.");
                if (hasName)
                    nameEntries.Add(new BatchRxRenameEntry(channel.DanteId, MapMediaType(channel.MediaType), channel.ChannelName));
                if (hasSource)
                {
                    var source = ResolveSource(channel.SubscribedDevice!, sourceLookup, warnings);
                    createEntries.Add(new BatchSubscriptionEntry(channel.DanteId, MapMediaType(channel.MediaType), source, channel.SubscribedChannel!));
                }
            }
            DeleteEntries = deleteEntries;
            NameEntries = nameEntries;
            CreateEntries = createEntries;
            // Warnings are joined into one string, which later diagnostics and log lines use as
            // the fallback reason.
            if (warnings.Count > 0)
                Warning = string.Join("; ", warnings);
        }

        internal void FailPreflight(string reason)
        {
            Failed = true;
            // Keeps the first error when several occur.
            ErrorMessage ??= reason;
            var execution = PhaseExecution.Failure(reason, 0, 0);
            RecordPhase(PresetApplyPhase.Preflight, PresetCaptureElements.None, execution, "Preflight", 0);
        }

        internal void RecordPhase(
            PresetApplyPhase phase,
            PresetCaptureElements element,
            PhaseExecution execution,
            string requestType,
            long elapsedMilliseconds)
        {
            // Failure is sticky: nothing in this class sets Failed back to false.
            if (execution.Outcome == PresetApplyPhaseOutcome.Failure)
            {
                Failed = true;
                ErrorMessage ??= execution.Reason;
            }

            _elementOutcomes.Add(new PresetElementOutcome(
                phase,
                element,
                execution.Outcome != PresetApplyPhaseOutcome.Failure,
                execution.Outcome == PresetApplyPhaseOutcome.Failure ? execution.Reason : null,
                execution.Outcome,
                execution.RequestCount,
                execution.EntryCount,
                execution.Reason));
            // Each recorded phase also yields a diagnostic whose reason falls back to the plan's
            // warning.
            _diagnostics.Add(new PresetApplyDiagnostic(
                ApplyId,
                Assignment.AssignedInstanceId,
                Assignment.Role.RoleName,
                CurrentDeviceName,
                phase,
                execution.Outcome,
                requestType,
                execution.RequestCount,
                execution.EntryCount,
                execution.Reason ?? Warning,
                elapsedMilliseconds));
        }

        /// <summary>
        /// Success is the inverse of Failed, and the recorded element outcomes are copied into an
        /// array.
        /// </summary>
        internal DeviceApplyOutcome ToOutcome() => new(
            CurrentDeviceName,
            !Failed,
            ErrorMessage,
            OipOutcome,
            Assignment.AssignedInstanceId,
            Assignment.Role.DesiredDeviceName,
            CurrentDeviceName,
            false,
            _elementOutcomes.ToArray());

        internal string? Warning { get; private set; }
    }
}
