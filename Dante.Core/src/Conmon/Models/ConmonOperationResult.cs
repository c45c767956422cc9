namespace Dante.Core.Conmon.Models;

/// <summary>Result of a <see cref="Interop.NativeDanteApi"/> wrapper invocation.</summary>
public sealed record ConmonOperationResult(
    ConmonOperationKind Kind,
    string Target,
    int ResultCode);
