using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DanteMatrixApp.UI.Embedded.Models;

namespace DanteMatrixApp.UI.Embedded.Services
{
    /// <summary>
    /// Default <see cref="INetworkInterfaceProvider"/> over the operating system's adapters.
    /// Loopback and tunnel adapters are left out, and so are adapters that are not up, so
    /// <see cref="OsNicLinkStatusService"/> reads a listed id as a live link.
    /// </summary>
    public sealed class OsNetworkInterfaceProvider : INetworkInterfaceProvider
    {
        public IReadOnlyList<NetworkInterfaceInfo> GetInterfaces()
        {
            var result = new List<NetworkInterfaceInfo>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                UnicastIPAddressInformation? ipv4 = nic.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(address => address.Address.AddressFamily == AddressFamily.InterNetwork);
                byte[] mac = nic.GetPhysicalAddress().GetAddressBytes();
                result.Add(new NetworkInterfaceInfo(
                    nic.Id,
                    nic.Name,
                    nic.Description,
                    ipv4?.Address.ToString(),
                    ipv4?.PrefixLength ?? 0,
                    mac.Length == 0 ? null : BitConverter.ToString(mac).Replace('-', ':')));
            }

            return result;
        }
    }
}
