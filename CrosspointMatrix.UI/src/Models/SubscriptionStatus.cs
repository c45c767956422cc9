namespace CrosspointMatrix.UI.Models
{
    /// <summary>
    /// Subscription state shown by a crosspoint cell or a device row.
    /// </summary>
    public enum SubscriptionStatus
    {
        /// <summary>Nothing is subscribed.</summary>
        None,

        /// <summary>The subscription resolves to its Tx channel.</summary>
        Ok,

        /// <summary>The subscribed Tx device or channel cannot be found.</summary>
        Unresolved,

        /// <summary>Not known yet.</summary>
        Unknown
    }
}
