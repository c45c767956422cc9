using DantePreset.Core.Models;

namespace DantePreset.Core.Results;

/// <summary>
/// One captured preset element within an apply phase, for per-element diagnostics.
/// Success means silent skip, expensive, or an operation that completed; Failed means the element failed;
/// Partial means a gateway categorized rows as neither success nor failure (aligned with row-level
/// <see cref="PresetApplyPhaseOutcome.Partial"/> semantics). Partial is classified per-element, not
/// per-rollup. Skipped is never emitted here — cost-gate submit summaries use the rollup vocabulary.
/// </summary>
/// <param name="Phase">Apply phase this element belongs to.</param>
/// <param name="Element">Which preset element this outcome describes.</param>
/// <param name="Success">True when the gateway or pipeline operation for this element did not report failure (includes silent skip).</param>
/// <param name="ErrorMessage">When <paramref name="Success"/> is false (or <paramref name="Outcome"/> is exhausted), the failure text.</param>
/// <param name="Outcome">Semantic classification; defaults to <see cref="PresetApplyPhaseOutcome.Success"/> when omitted.</param>
/// <param name="RequestCount">Gateway request rows submitted or replayed for this element.</param>
/// <param name="EntryCount">Gateway request entries that contributed to partial/exhausted classification.</param>
/// <param name="Reason">Optional gateway or apply-time reason text when the element did not fully succeed.</param>
public sealed record PresetElementOutcome(
    PresetApplyPhase Phase,
    PresetCaptureElements Element,
    bool Success,
    string? ErrorMessage = null,
    PresetApplyPhaseOutcome Outcome = PresetApplyPhaseOutcome.Success,
    int RequestCount = 0,
    int EntryCount = 0,
    string? Reason = null);
