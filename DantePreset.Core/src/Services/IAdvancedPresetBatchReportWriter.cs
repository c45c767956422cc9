/*
 * Contract for writing one batch execution record together with the per-phase apply diagnostics
 * for that execution.
 */
using DantePreset.Core.Results;

namespace DantePreset.Core.Services;

public interface IAdvancedPresetBatchReportWriter
{
    void WriteExecution(
        AdvancedPresetBatchExecutionRecord record,
        IReadOnlyList<PresetApplyDiagnostic> phaseDiagnostics);
}
