using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace DanteMatrixApp.UI.Embedded.Services
{
    /// <summary>
    /// IPv4 subnet rules for choosing the Dante interfaces.
    /// </summary>
    public static class SubnetUtility
    {
        /// <summary>
        /// Two addresses share a subnet when they agree on the shorter of the two prefixes, that
        /// is when one network contains the other. A missing or non-IPv4 address shares none.
        /// </summary>
        public static bool AreInSameSubnet(string? ipA, int prefixA, string? ipB, int prefixB)
        {
            if (!TryParseIPv4(ipA, out uint a) || !TryParseIPv4(ipB, out uint b))
            {
                return false;
            }

            int prefix = Math.Clamp(Math.Min(prefixA, prefixB), 0, 32);
            uint mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
            return (a & mask) == (b & mask);
        }

        /// <summary>Whether the address is an IPv4 link-local address (169.254.0.0/16).</summary>
        public static bool IsLinkLocal(string? ip) =>
            TryParseIPv4(ip, out uint value) && (value >> 16) == 0xA9FE;

        private static bool TryParseIPv4(string? text, out uint value)
        {
            value = 0;
            if (!IPAddress.TryParse(text, out IPAddress? address) || address.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }

            value = BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
            return true;
        }
    }
}
