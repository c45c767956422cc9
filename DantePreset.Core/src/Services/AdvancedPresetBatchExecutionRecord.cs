namespace DantePreset.Core.Services;

/// <summary>
/// 高级预设批量执行历史记录（Advanced Preset Batch Execution Record）。
/// 单个文件执行尝试的结构化记录，不可变。
/// </summary>
/// <param name="RunId">批量运行 ID（同一次点击开始的所有记录共享相同 ID）。</param>
/// <param name="FileName">文件名（不含路径）。</param>
/// <param name="RoundNumber">轮次编号（从 1 开始）。</param>
/// <param name="Timestamp">执行结束时间戳（UTC 偏移量）。</param>
/// <param name="Outcome">执行结果。</param>
/// <param name="DevicePoolCount">设备池中替换的设备数量（OM≥1 时 ≥1）。</param>
/// <param name="DevicePoolNames">设备池中所有替换设备的名称列表（用于审计追踪）。</param>
/// <param name="Elapsed">从文件开始加载到执行结束的总耗时。</param>
/// <param name="Message">失败时的摘要说明（取自 PresetApplyDiagnostic 最终条目）；成功时为 null。</param>
public sealed record AdvancedPresetBatchExecutionRecord(
    string RunId,
    string FileName,
    int RoundNumber,
    DateTimeOffset Timestamp,
    AdvancedPresetBatchOutcome Outcome,
    int DevicePoolCount,
    IReadOnlyList<string> DevicePoolNames,
    TimeSpan Elapsed,
    string? Message = null);
