namespace Dante.Core.Conmon.Models;

/// <summary>
/// IDanteConmon listener configuration captured when <see cref="IDanteConmonSession.Subscribe"/> is called.
/// </summary>
public sealed record ConmonListenerOptions
{
    /// <summary>Application name passed to the device-control listener callback.</summary>
    public string ClientName { get; init; } = "DanteConmonConsole";

    /// <summary>Receive every Network Device-Control frame transiting the local Dante interface.</summary>
    public bool SubscribeAll { get; init; }

    /// <summary>Explicit target device names; IP addresses and <c>id:&lt;tag&gt;</c> are also accepted.</summary>
    public IReadOnlyList<string> TargetDeviceNames { get; init; } = Array.Empty<string>();

    /// <summary>General control/notification messages, or the dedicated IP_STATUS channel.</summary>
    public ConmonChannelType ChannelType { get; init; } = ConmonChannelType.Status;

    /// <summary>Trim, drop empties, and collapse case-insensitive duplicates of <c>TargetDeviceNames</c>.</summary>
    public IReadOnlyList<string> GetNormalizedTargets() =>
        TargetDeviceNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
}
