/*
 * Two choices for a batch after a failing item; StopBatch is the default value.
 */
namespace DantePreset.Core.Services;

public enum AdvancedPresetBatchOnFailurePolicy
{
    StopBatch = 0,
    ContinueBatch = 1
}
