/*
 * Names the steps of a preset apply run and the outcome of each step.
 */
using DantePreset.Core.Models;

namespace DantePreset.Core.Results;

/// <summary>
/// 应用阶段枚举，标识应用流程当前所处的步骤
/// </summary>
public enum PresetApplyPhase
{
    Preflight = 0,
    /// <summary>
    /// The numeric values do not follow the declared order (8, then 1, 2, 10, ...), so sorting by
    /// value does not reproduce this order.
    /// </summary>
    OipDanteMode = 8,
    DeviceName = 1,
    TxChannelLabels = 2,
    TxFlowDelete = 10,
    TxFlows = 3,
    RxChannelNames = 4,
    RxChannelSubscriptions = 5,
    RxSubscriptionDelete = 6,
    RxSubscriptionCreate = 7,
    TxFlowCreate = 11,
    Completed = 9
}

/// <summary>
/// 应用阶段结果状态
/// </summary>
public enum PresetApplyPhaseOutcome
{
    Success,
    NoOp,
    Failure
}
