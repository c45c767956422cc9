namespace DantePreset.Core.Services;

/// <summary>
/// 高级预设批量执行运行设置（Advanced Preset Batch Run Settings）。
/// 由 ViewModel 层在用户点击"开始"时一次性构造，服务只读。
/// </summary>
/// <param name="FilePaths">
/// 用户选择的文件路径列表（1–50）；服务层继续执行器执行顺序与轮次顺序均按此顺序。
/// </param>
/// <param name="Interval">整轮间隔（1–300 秒）；第一个文件执行前也等待一次。</param>
/// <param name="RepeatRounds">重复轮次（1–100），整数；总执行次数 = 列表文件数 × RepeatRounds。</param>
/// <param name="OnFailurePolicy">失败处理策略（固定 Stop 或 Skip）；v1 默认 Stop。</param>
public sealed record AdvancedPresetBatchRunSettings(
    IReadOnlyList<string> FilePaths,
    TimeSpan Interval,
    int RepeatRounds,
    AdvancedPresetBatchOnFailurePolicy OnFailurePolicy);
