namespace OipDanteMode.Core.Results;

public enum OipDanteModeOutcomeKind
{
    Applied = 0,
    NoOp = 1,
    Failed = 2
}

/// <summary>
/// Outcome of a Dante mode switch; Reason says why it was a no-op or failed.
/// </summary>
public sealed record OipDanteModeOutcome(OipDanteModeOutcomeKind Kind, string? Reason = null);
