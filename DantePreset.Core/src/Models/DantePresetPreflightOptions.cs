/*
 * Holds the two identity-refresh timeouts used during preflight, a per-device limit and an overall
 * limit. Each defaults to its own static maximum, and Validate checks both against those caps.
 */
namespace DantePreset.Core.Models;

public sealed record DantePresetPreflightOptions
{
    public static TimeSpan MaxPerDeviceIdentityRefreshTimeout { get; } = TimeSpan.FromSeconds(2);

    public static TimeSpan MaxOverallIdentityRefreshTimeout { get; } = TimeSpan.FromSeconds(5);

    public TimeSpan PerDeviceIdentityRefreshTimeout { get; init; } = TimeSpan.FromSeconds(2);

    public TimeSpan OverallIdentityRefreshTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Throws ArgumentOutOfRangeException naming the offending property when a timeout is zero,
    /// negative or above its cap. For example, a per-device value of 3 seconds fails against the
    /// 2-second cap, while exactly 2 seconds passes because the check is strictly greater.
    /// </summary>
    internal void Validate()
    {
        if (PerDeviceIdentityRefreshTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(PerDeviceIdentityRefreshTimeout));

        if (PerDeviceIdentityRefreshTimeout > MaxPerDeviceIdentityRefreshTimeout)
            throw new ArgumentOutOfRangeException(
                nameof(PerDeviceIdentityRefreshTimeout),
                $"The per-device refresh timeout cannot exceed {MaxPerDeviceIdentityRefreshTimeout.TotalSeconds:0.###} seconds.");

        if (OverallIdentityRefreshTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(OverallIdentityRefreshTimeout));

        if (OverallIdentityRefreshTimeout > MaxOverallIdentityRefreshTimeout)
            throw new ArgumentOutOfRangeException(
                nameof(OverallIdentityRefreshTimeout),
                $"The overall refresh timeout cannot exceed {MaxOverallIdentityRefreshTimeout.TotalSeconds:0.###} seconds.");
    }
}
