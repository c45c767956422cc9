using System;
using System.Collections.Generic;

namespace DantePreset.Core.Models
{
    /// <summary>
    /// Represents a device's instance ID.
    /// </summary>
    public sealed record PresetInstanceId(string DeviceId, ushort ProcessId)
    {
        /// <summary>
        /// An equality comparer.
        /// </summary>
        public static IEqualityComparer<PresetInstanceId> Comparer { get; } =
            new IdentityComparer();

        /// <summary>
        /// A factory method.
        /// </summary>
        public static PresetInstanceId Create(string deviceId, ushort processId)
        {
            // Only this path normalizes. The positional constructor keeps DeviceId as given, so
            // default record equality treats " ab12" and "AB12" as different.
            return new PresetInstanceId(NormalizeDeviceId(deviceId), processId);
        }

        /// <summary>
        /// Returns a normalized instance of the specified object.
        /// </summary>
        public static PresetInstanceId Normalize(PresetInstanceId identity)
        {
            return Create(identity.DeviceId, identity.ProcessId);
        }

        /// <summary>
        /// Returns a normalized device ID.
        /// </summary>
        public static string NormalizeDeviceId(string deviceId)
        {
            // A null ID throws here, so Create, Normalize and the comparer all reject a null
            // DeviceId.
            ArgumentNullException.ThrowIfNull(deviceId);

            // Trimming comes before upper-casing, so " ab12 " becomes "AB12".
            return deviceId
                .Trim()
                .ToUpperInvariant();
        }

        /// <summary>
        /// Compares instance IDs by normalized device ID and process ID.
        /// </summary>
        private sealed class IdentityComparer : IEqualityComparer<PresetInstanceId>
        {
            public bool Equals(PresetInstanceId? x, PresetInstanceId? y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                if (x is null || y is null)
                {
                    return false;
                }

                // Both sides are normalized again, so records built with the constructor still
                // match their normalized form.
                return x.ProcessId == y.ProcessId
                    && StringComparer.OrdinalIgnoreCase.Equals(
                        NormalizeDeviceId(x.DeviceId),
                        NormalizeDeviceId(y.DeviceId));
            }

            public int GetHashCode(PresetInstanceId obj)
            {
                // This uses the same normalization and case-insensitive hash as Equals, so equal
                // IDs always hash alike.
                return HashCode.Combine(
                    StringComparer.OrdinalIgnoreCase.GetHashCode(NormalizeDeviceId(obj.DeviceId)),
                    obj.ProcessId);
            }
        }
    }
}
