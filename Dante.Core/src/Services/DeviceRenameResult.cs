/*
 * Holds the outcome of a device rename: the names involved, the callback code and a flag for each
 * check made after the rename. The last stage reached and any error are kept too, and overall
 * success is derived from these.
 */
using Dante.Core.Browsing;

namespace Dante.Core.Services;

public sealed record DeviceRenameResult
{
    public required DanteDeviceIdentity Identity { get; init; }
    public required string PreviousName { get; init; }
    public required string DesiredName { get; init; }
    public string? ObservedName { get; init; }
    public int? CallbackResultCode { get; init; }
    public bool CallbackAccepted { get; init; }
    public bool SameIdentityRediscovered { get; init; }
    public bool OldNameRetired { get; init; }
    public bool NewRoutingDeviceActive { get; init; }
    public bool WasNoOp { get; init; }
    public bool RecoveryRequired { get; init; }
    public DeviceRenameStage Stage { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Success needs the Completed stage, the same identity found again and an active routing
    /// device. A real rename also needs an accepted callback and the old name retired, while a
    /// no-op rename can succeed without either.
    /// </summary>
    public bool Success =>
        Stage == DeviceRenameStage.Completed &&
        SameIdentityRediscovered &&
        NewRoutingDeviceActive &&
        (WasNoOp || (CallbackAccepted && OldNameRetired));
}
