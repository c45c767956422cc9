namespace Dante.Core.Services;

/// <summary>
/// What made the routing service read the subscriptions a snapshot holds.
/// </summary>
internal enum SubscriptionHydrationSource
{
    /// <summary>The device was discovered and opened.</summary>
    Discovery,

    /// <summary>A caller asked for the device's channels or subscriptions.</summary>
    Query,

    /// <summary>The device reported a change.</summary>
    DeviceChange,

    /// <summary>A routing request of this service was accepted.</summary>
    Routing,

    /// <summary>ConMon reported a subscription change of the device.</summary>
    ExternalSignal
}
