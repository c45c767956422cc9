namespace Dante.Core.Conmon.Models;

/// <summary>
/// Snapshot of the adapter list captured by Conmon for the running Dante device.
/// <c>Secondary</c> is meaningful only when <c>NumNetworks ≥ 2</c>.
/// </summary>
public sealed record ConmonNetworksSnapshot(
    int NumNetworks,
    ConmonNetworkInfo Primary,
    ConmonNetworkInfo Secondary)
{
    /// <summary>
    /// Read Secondary only when this is true; NumNetworks 0 or 1 gives false.
    /// </summary>
    public bool HasSecondary => NumNetworks >= 2;
}
