using System.Collections.Generic;
using DanteMatrixApp.UI.Embedded.Models;

namespace DanteMatrixApp.UI.Embedded.Services
{
    /// <summary>
    /// Lists the network adapters of this computer that are up.
    /// </summary>
    public interface INetworkInterfaceProvider
    {
        IReadOnlyList<NetworkInterfaceInfo> GetInterfaces();
    }
}
