using DanteMatrixApp.UI.Embedded.Models;

namespace DanteMatrixApp.UI.Embedded.Services
{
    /// <summary>
    /// Keeps the adapters chosen for the Dante interfaces.
    /// </summary>
    public interface INetworkInterfaceSettingsStore
    {
        /// <summary>Returns null when nothing has been saved yet.</summary>
        NetworkInterfaceSettings? Load();

        void Save(NetworkInterfaceSettings settings);
    }
}
