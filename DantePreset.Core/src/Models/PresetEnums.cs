/*
 * Shared value types for presets: a flags enum choosing which device elements a preset covers,
 * plus plain enums for assignment source, match priority, preflight and identity refresh status,
 * rename issues and steps, issue codes and severity, apply mode, media type and operation status.
 */
namespace DantePreset.Core.Models;

/// <summary>
/// 预设元素选择策略
/// </summary>
[Flags]
public enum PresetCaptureElements
{
    None = 0,
    RxChannelSubscriptions = 1 << 0,
    TxChannelLabels = 1 << 1,
    TxFlows = 1 << 2,
    RxChannelNames = 1 << 3,
    DeviceName = 1 << 4,
    /// <summary>
    /// These three aliases reuse the bits of DeviceName, TxFlows and RxChannelSubscriptions, so
    /// setting or testing either name touches the same bit, and ToString may print either name.
    /// </summary>
    Name = DeviceName,
    TxFlowNames = TxFlows,
    RxSubscriptions = RxChannelSubscriptions
}

public static class PresetElementSets
{
    /// <summary>
    /// Combines bits 1 and 8 into the value 9, so a HasFlag check against this constant passes only
    /// when both Rx elements are selected.
    /// </summary>
    public const PresetCaptureElements RxChannelState =
        PresetCaptureElements.RxChannelSubscriptions |
        PresetCaptureElements.RxChannelNames;
}

public enum AssignmentSource
{
    None = 0,
    Auto = 1,
    Manual = 2
}

public enum DantePresetMatchPriority
{
    None = 0,
    /// <summary>
    /// The values rise from 1 to 4 in step with the P prefix, and None (0) stands for no match.
    /// </summary>
    P0StableInstanceId = 1,
    P1CurrentDeviceName = 2,
    P2OriginalDeviceName = 3,
    P3ManufacturerAndModel = 4
}

public enum DanteRolePreflightFailureReason
{
    None = 0,
    NoCandidate = 1,
    CandidateAlreadyAssigned = 2,
    AmbiguousCandidates = 3
}

public enum DanteRolePreflightStatus
{
    Matched = 0,
    Unmatched = 1,
    Ambiguous = 2
}

public enum PresetIdentityRefreshStatus
{
    NotRequired = 0,
    NotRequested = 1,
    Refreshed = 2,
    Failed = 3,
    TimedOut = 4
}

public enum DeviceRenamePlanningIssueCode
{
    /// <summary>
    /// Starts at 0 with a real code, so an unset value of this type reads as MissingIdentity rather
    /// than as a neutral value.
    /// </summary>
    MissingIdentity = 0,
    MissingCurrentName = 1,
    InvalidDesiredName = 2,
    DeviceOffline = 3,
    DeviceCannotRename = 4,
    DuplicateTargetIdentity = 5,
    DuplicateCurrentName = 6,
    DuplicateFinalName = 7,
    FinalNameOccupiedByExternalDevice = 8,
    TemporaryNameExhausted = 9,
}

public enum DeviceRenameStepKind
{
    Final = 0,
    CycleBreak = 1,
}

public enum IssueCode
{
    /// <summary>
    /// Starts at 0 with a real code, so default(IssueCode) is DeviceOffline; IssueKind, by
    /// contrast, has None at 0.
    /// </summary>
    DeviceOffline = 0,
    DeviceIdentityMissing = 1,
    DeviceIdentityMismatch = 2,
    DeviceNameInvalid = 3,
    DeviceNameOccupied = 4,
    DeviceNameConflict = 5,
    DeviceNameCycleBreak = 6,
    TxSourceNotFound = 7,
    TxSourceIncompatible = 8
}

public enum IssueKind
{
    None = 0,
    Warning = 1,
    Error = 2,
    Terminal = 3
}

public enum PresetApplyMode
{
    Legacy = 0,
    ThirdPartyRxSequence = 1,
    ThirdPartyFullSequence = 2
}

public enum PresetMediaType
{
    Audio = 0,
    Video = 1
}

public enum PresetOperationStatus
{
    Skip = 0,
    Success = 1,
    Failure = 2,
    Partial = 3
}
