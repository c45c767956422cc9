/*
 * Possible results of one batch item; Success is the zero default.
 */
namespace DantePreset.Core.Services;

public enum AdvancedPresetBatchOutcome
{
    Success = 0,
    GatingBlocked = 1,
    ApplyPartialFailure = 2,
    ApplyFailure = 3,
    Skip = 4
}
