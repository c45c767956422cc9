namespace Dante.Core.Conmon.Models;

/// <summary>Per-adapter link state plus IPv4 address.</summary>
public readonly record struct ConmonNetworkInfo(bool IsUp, uint LinkSpeedMbps, uint IpAddress);
