/*
 * Runs one preset file through loading, a device-pool lookup, automatic role assignment, gating
 * and apply, and reduces the run to one batch execution record plus apply diagnostics. Each early
 * exit returns through BuildTerminalResult with a Skip, GatingBlocked or ApplyFailure outcome and
 * an empty diagnostics list. These exits are a missing file, a load or pool failure, an empty
 * preset or pool, a gating block and an apply exception. Cancellation is rethrown at every awaited
 * step rather than recorded. The run id and stopwatch made at the start are shared by all exits,
 * so each record carries the time elapsed up to its own exit.
 */
using System.Diagnostics;
using DantePreset.Core.Models;
using DantePreset.Core.Results;

namespace DantePreset.Core.Services;

public sealed class AdvancedPresetFileExecutor
{
    private readonly IPresetService _presetService;
    private readonly IRoleAssignmentService _roleAssignmentService;
    private readonly IPresetLoadGatingService _gatingService;
    /// <summary>
    /// Called once per ExecuteAsync, and only after the preset has loaded and holds at least one
    /// device.
    /// </summary>
    private readonly Func<CancellationToken, Task<LoadPresetDevicePool>> _devicePoolProvider;

    public AdvancedPresetFileExecutor(
        IPresetService presetService,
        IRoleAssignmentService roleAssignmentService,
        IPresetLoadGatingService gatingService,
        Func<CancellationToken, Task<LoadPresetDevicePool>> devicePoolProvider)
    {
        _presetService = presetService;
        _roleAssignmentService = roleAssignmentService;
        _gatingService = gatingService;
        _devicePoolProvider = devicePoolProvider;
    }

    public async Task<AdvancedPresetFileExecutionResult> ExecuteAsync(
        string filePath,
        int roundNumber,
        CancellationToken ct = default)
    {
        // The "N" format gives 32 hex digits with no hyphens; this id labels terminal records and
        // is the fallback when the apply result has no ApplyId.
        var runId = Guid.NewGuid().ToString("N");
        var stopwatch = Stopwatch.StartNew();
        var fileName = Path.GetFileName(filePath);

        if (!File.Exists(filePath))
        {
            // The pool has not been fetched yet, so the record reports a pool count of 0 and no
            // names.
            return SkipResult(runId, fileName, roundNumber, stopwatch, devicePoolCount: 0, Array.Empty<string>(), "Preset file not found.");
        }

        Models.DantePreset preset;
        try
        {
            preset = await _presetService.LoadFromFileAsync(filePath, ct);
        }
        catch (OperationCanceledException)
        {
            // Rethrowing here keeps the general catch below from turning a cancellation into an
            // ApplyFailure record.
            throw;
        }
        catch (Exception ex)
        {
            return ApplyFailureResult(runId, fileName, roundNumber, stopwatch, 0, Array.Empty<string>(), ex.Message);
        }

        if (preset.Devices.Count == 0)
        {
            return SkipResult(runId, fileName, roundNumber, stopwatch, 0, Array.Empty<string>(), "Preset contains no devices.");
        }

        LoadPresetDevicePool context;
        try
        {
            context = await _devicePoolProvider(ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return ApplyFailureResult(runId, fileName, roundNumber, stopwatch, 0, Array.Empty<string>(), ex.Message);
        }

        // The reported count and names come from AuthoritativeDevices, while the emptiness check
        // and role resolution use AllDevices. A record can therefore show a pool count of 0 and
        // still proceed to apply.
        var devicePoolCount = context.AuthoritativeDevices.Count;
        var devicePoolNames = context.AuthoritativeDevices.Select(d => d.Name).ToList();

        if (context.AllDevices.Count == 0)
        {
            return SkipResult(runId, fileName, roundNumber, stopwatch, devicePoolCount, devicePoolNames,
                "No devices available to resolve against.");
        }

        // Combines every device's capture flags with bitwise OR; a device capturing A and another
        // capturing B yield A|B, which both gating and apply receive.
        var captureElements = preset.Devices.Aggregate(
            PresetCaptureElements.None,
            static (acc, device) => acc | device.CapturedElements);

        var roleAssignments = _roleAssignmentService.AutoAssign(preset.Devices, context.AllDevices);
        // Materialised once, so gating and apply see the same assignments without enumerating the
        // AutoAssign result twice.
        var roleAssignmentList = roleAssignments.ToList();

        var gating = _gatingService.Evaluate(
            roleAssignmentList,
            context.AllDevices.Select(d => d.Name).ToList(),
            context.TxSourceNames,
            context.AuthoritativeDevices,
            captureElements);

        if (!gating.CanApply)
        {
            // Only roles whose worst issue is Terminal are counted; for example, 2 of 5 such roles
            // give "Gating blocked: 2/5 role(s) had a terminal issue."
            var blocked = gating.Roles.Count(static role => role.WorstIssueKind == IssueKind.Terminal);
            var gatingMessage = $"Gating blocked: {blocked}/{gating.Roles.Count} role(s) had a terminal issue.";
            return GatingBlockedResult(runId, fileName, roundNumber, stopwatch, devicePoolCount, devicePoolNames, gatingMessage);
        }

        PresetApplyResult apply;
        try
        {
            apply = await _presetService.ApplyAsync(
                preset,
                roleAssignmentList,
                null,
                ct,
                captureElements,
                new PresetApplyOptions(PresetApplyMode.ThirdPartyFullSequence, null));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return ApplyFailureResult(runId, fileName, roundNumber, stopwatch, devicePoolCount, devicePoolNames, ex.Message);
        }

        // Any status other than Skip or Success is split by device outcomes: at least one success
        // gives ApplyPartialFailure, and none, including an empty Outcomes list, gives
        // ApplyFailure.
        var outcome = apply.Status switch
        {
            PresetOperationStatus.Skip => AdvancedPresetBatchOutcome.Skip,
            PresetOperationStatus.Success => AdvancedPresetBatchOutcome.Success,
            _ => apply.Outcomes.Any(static o => o.Success)
                ? AdvancedPresetBatchOutcome.ApplyPartialFailure
                : AdvancedPresetBatchOutcome.ApplyFailure
        };

        // For example, 3 outcomes with 2 successes give the summary "Applied 2/3 device(s)."
        var applied = apply.Outcomes.Count(static o => o.Success);
        var attempted = apply.Outcomes.Count;
        var record = new AdvancedPresetBatchExecutionRecord(
            apply.ApplyId ?? runId,
            fileName,
            roundNumber,
            DateTimeOffset.Now,
            outcome,
            devicePoolCount,
            devicePoolNames,
            stopwatch.Elapsed,
            $"Applied {applied}/{attempted} device(s).");

        // A skipped apply reports no diagnostics, even if the apply result carried some.
        var diagnostics = outcome == AdvancedPresetBatchOutcome.Skip
            ? Array.Empty<PresetApplyDiagnostic>()
            : apply.Diagnostics;

        return new AdvancedPresetFileExecutionResult(record, diagnostics);
    }

    /// <summary>
    /// These three wrappers differ only in the outcome they pass to BuildTerminalResult.
    /// </summary>
    static AdvancedPresetFileExecutionResult SkipResult(string runId, string fileName, int roundNumber,
        Stopwatch stopwatch, int devicePoolCount, IReadOnlyList<string> devicePoolNames, string message)
        => BuildTerminalResult(runId, fileName, roundNumber, stopwatch, AdvancedPresetBatchOutcome.Skip,
            devicePoolCount, devicePoolNames, message);

    static AdvancedPresetFileExecutionResult GatingBlockedResult(string runId, string fileName, int roundNumber,
        Stopwatch stopwatch, int devicePoolCount, IReadOnlyList<string> devicePoolNames, string message)
        => BuildTerminalResult(runId, fileName, roundNumber, stopwatch, AdvancedPresetBatchOutcome.GatingBlocked,
            devicePoolCount, devicePoolNames, message);

    static AdvancedPresetFileExecutionResult ApplyFailureResult(string runId, string fileName, int roundNumber,
        Stopwatch stopwatch, int devicePoolCount, IReadOnlyList<string> devicePoolNames, string message)
        => BuildTerminalResult(runId, fileName, roundNumber, stopwatch, AdvancedPresetBatchOutcome.ApplyFailure,
            devicePoolCount, devicePoolNames, message);

    static AdvancedPresetFileExecutionResult BuildTerminalResult(
        string runId,
        string fileName,
        int roundNumber,
        Stopwatch stopwatch,
        AdvancedPresetBatchOutcome outcome,
        int devicePoolCount,
        IReadOnlyList<string> devicePoolNames,
        string message)
    {
        // The timestamp and the elapsed time are both read when the record is built, not when the
        // run started.
        var record = new AdvancedPresetBatchExecutionRecord(
            runId,
            fileName,
            roundNumber,
            DateTimeOffset.Now,
            outcome,
            devicePoolCount,
            devicePoolNames,
            stopwatch.Elapsed,
            message);

        return new AdvancedPresetFileExecutionResult(record, Array.Empty<PresetApplyDiagnostic>());
    }
}
