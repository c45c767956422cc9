namespace DantePreset.Core.Services;

/// <summary>
/// 执行状态实时更新（Execution State Snapshot）。
/// 由 <see cref="IAdvancedPresetBatchExecutor"/> 的 <c>IProgress&lt;AdvancedPresetBatchProgress&gt;</c>
/// 回调在后台线程产生，不可变记录。
/// </summary>
/// <param name="CurrentFileName">当前轮次正在处理的文件名（不含路径）。</param>
/// <param name="CurrentRound">当前轮次编号（从 1 开始）。</param>
/// <param name="TotalRounds">总轮次数（= RepeatRounds）。</param>
/// <param name="ExecutedCount">已完成的执行次数（成功 + 失败 + 跳过）。</param>
/// <param name="FailureCount">累计失败次数。</param>
public sealed record AdvancedPresetBatchProgress(
    string CurrentFileName,
    int CurrentRound,
    int TotalRounds,
    int ExecutedCount,
    int FailureCount);
