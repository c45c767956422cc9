/*
 * Builds a normalized identity for a DanteDevice from its instance device id and process id, and
 * caches it per device object in a ConditionalWeakTable so the cache does not keep devices alive.
 * TryCreate, Prime and Matches all read through the same cache. The values a device holds at its
 * first lookup are kept for that object, and that includes having no identity at all.
 */
using System.Runtime.CompilerServices;

namespace Dante.Core.Browsing;

/// <summary>
/// Fingerprint of a device, built from its instance device id and instance process id.
/// The result is cached per device object.
/// </summary>
public readonly record struct DanteDeviceIdentity(
    string InstanceDeviceId,
    ushort InstanceProcessId)
{
    private static readonly ConditionalWeakTable<DanteDevice, CachedIdentity> Cache = new();

    public static bool TryCreate(DanteDevice device, out DanteDeviceIdentity identity)
    {
        CachedIdentity cached = Cache.GetValue(device, static current => new CachedIdentity(current));
        if (!cached.HasValue)
        {
            identity = default;
            return false;
        }

        identity = cached.Value;
        return true;
    }

    internal static void Prime(DanteDevice device) =>
        Cache.GetValue(device, static current => new CachedIdentity(current));

    /// <summary>
    /// The case-insensitive name check runs first and short-circuits, so a wrong name never touches
    /// the cache.
    /// </summary>
    public static bool Matches(DanteDevice device, DanteDeviceIdentity identity, string? name = null) =>
        (name is null || string.Equals(device.Name, name, StringComparison.OrdinalIgnoreCase)) &&
        TryCreate(device, out DanteDeviceIdentity observed) &&
        observed == identity;

    public override string ToString() => $"{InstanceDeviceId}/{InstanceProcessId}";

    private sealed class CachedIdentity
    {
        public CachedIdentity(DanteDevice device)
        {
            if (string.IsNullOrWhiteSpace(device.InstanceDeviceId) ||
                device.InstanceProcessId is null)
                return;

            // Trimming and upper-casing make " ab12 " and "AB12" equal; with process id 7,
            // ToString gives AB12/7.
            Value = new DanteDeviceIdentity(
                device.InstanceDeviceId.Trim().ToUpperInvariant(),
                device.InstanceProcessId.Value);
            HasValue = true;
        }

        public bool HasValue { get; }
        public DanteDeviceIdentity Value { get; }
    }
}
