namespace Dante.Core.Services;

/// <summary>
/// How an Rx channel's subscription stands.
/// </summary>
public enum RoutingSubscriptionStateKind
{
    /// <summary>The channel subscribes to nothing.</summary>
    None,

    /// <summary>The subscription resolves to a Tx channel.</summary>
    Ok,

    /// <summary>The subscribed Tx device or channel cannot be found.</summary>
    Unresolved
}

/// <summary>
/// Classifies a subscription from the status text its device reports.
/// </summary>
public static class RoutingSubscriptionStateClassifier
{
    /// <summary>
    /// Without a subscribed peer the channel is None whatever the text says; a peer whose status
    /// text says "unresolved" is Unresolved, any other is Ok.
    /// </summary>
    public static RoutingSubscriptionStateKind Classify(string? statusText, bool hasSubscribedPeer)
    {
        if (!hasSubscribedPeer)
            return RoutingSubscriptionStateKind.None;

        return statusText?.Contains("unresolved", StringComparison.OrdinalIgnoreCase) == true
            ? RoutingSubscriptionStateKind.Unresolved
            : RoutingSubscriptionStateKind.Ok;
    }
}
