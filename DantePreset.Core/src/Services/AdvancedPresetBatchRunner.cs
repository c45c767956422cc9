/*
 * Runs each listed file once per round for RepeatRounds rounds, in list order, through the
 * injected execute delegate. Each result goes to the report writer and the progress callback, and
 * the UI lock is held for the whole run. The run ends early on cancellation, on a failure outcome
 * under the StopBatch policy, or when the delay between executions is cancelled. A file that has
 * started is never cancelled, because it receives CancellationToken.None.
 */
using DantePreset.Core.Results;

namespace DantePreset.Core.Services;

public sealed class AdvancedPresetBatchRunner
{
    private readonly Func<string, int, CancellationToken, Task<AdvancedPresetFileExecutionResult>> _executeFile;
    private readonly IAdvancedPresetBatchReportWriter _reportWriter;
    private readonly IInteractiveDanteUiLock _uiLock;
    private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;

    /// <summary>
    /// Only these outcomes raise failureCount and trigger StopBatch. Every other outcome counts as
    /// a non-failure.
    /// </summary>
    private static readonly HashSet<AdvancedPresetBatchOutcome> FailureOutcomes =
    [
        AdvancedPresetBatchOutcome.GatingBlocked,
        AdvancedPresetBatchOutcome.ApplyPartialFailure,
        AdvancedPresetBatchOutcome.ApplyFailure
    ];

    public AdvancedPresetBatchRunner(
        Func<string, int, CancellationToken, Task<AdvancedPresetFileExecutionResult>> executeFile,
        IAdvancedPresetBatchReportWriter reportWriter,
        IInteractiveDanteUiLock uiLock,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null)
    {
        _executeFile = executeFile;
        _reportWriter = reportWriter;
        _uiLock = uiLock;
        _delayAsync = delayAsync ?? ((span, token) => Task.Delay(span, token));
    }

    public async Task RunAsync(
        AdvancedPresetBatchRunSettings settings,
        IProgress<AdvancedPresetBatchProgress>? progress = null,
        CancellationToken ct = default)
    {
        // With no files or no rounds, the method returns before taking the lock or writing
        // anything.
        if (settings.FilePaths.Count == 0 || settings.RepeatRounds <= 0)
            return;

        // The using statement releases the lock on every return path, including the early ones.
        using var heldLock = _uiLock.Acquire();

        // For example, 3 files over 2 rounds gives 6 executions.
        int totalExecutions = settings.FilePaths.Count * settings.RepeatRounds;
        int executedCount = 0;
        int failureCount = 0;

        for (int round = 1; round <= settings.RepeatRounds; round++)
        {
            foreach (var filePath in settings.FilePaths)
            {
                if (ct.IsCancellationRequested)
                    return;

                var result = await _executeFile(filePath, round, CancellationToken.None);
                _reportWriter.WriteExecution(result.Record, result.PhaseDiagnostics);

                bool isFailure = FailureOutcomes.Contains(result.Record.Outcome);
                executedCount++;
                if (isFailure) failureCount++;

                progress?.Report(new AdvancedPresetBatchProgress(
                    result.Record.FileName, round, settings.RepeatRounds, executedCount, failureCount));

                if (isFailure && settings.OnFailurePolicy == AdvancedPresetBatchOnFailurePolicy.StopBatch)
                    return;

                // There is no wait after the final execution: with 6 in total, only executions 1
                // to 5 are followed by a delay. A zero or negative Interval skips the delay.
                if (executedCount < totalExecutions && settings.Interval > TimeSpan.Zero)
                {
                    // Cancellation during the wait ends the run quietly instead of throwing.
                    try { await _delayAsync(settings.Interval, ct); }
                    catch (OperationCanceledException) { return; }
                }
            }
        }
    }
}
