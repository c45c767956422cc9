using DantePreset.Core.Results;

namespace DantePreset.Core.Services;

/// <summary>
/// 单文件执行结果封装（从 ExecuteOneFileAsync 返回，后台服务层），不可变。
/// 包含摘要记录与该文件对应的阶段诊断。
/// </summary>
/// <param name="Record">执行历史记录（摘要）。</param>
/// <param name="PhaseDiagnostics">按阶段顺序排列的诊断项列表（完整，供 UI 缓存）。</param>
public sealed record AdvancedPresetFileExecutionResult(
    AdvancedPresetBatchExecutionRecord Record,
    IReadOnlyList<PresetApplyDiagnostic> PhaseDiagnostics);
