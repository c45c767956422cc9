using System.IO;
using System.Text.Json;
using DanteMatrixApp.UI.Embedded.Models;

namespace DanteMatrixApp.UI.Embedded.Services
{
    /// <summary>
    /// Default <see cref="INetworkInterfaceSettingsStore"/>: the settings as JSON in one file. A file
    /// that cannot be read or parsed throws from Load, which the link status service reports as a
    /// failed check.
    /// </summary>
    public sealed class FileNetworkInterfaceSettingsStore : INetworkInterfaceSettingsStore
    {
        private readonly string _filePath;

        public FileNetworkInterfaceSettingsStore(string filePath)
        {
            _filePath = Path.GetFullPath(filePath);
        }

        public NetworkInterfaceSettings? Load() =>
            File.Exists(_filePath)
                ? JsonSerializer.Deserialize<NetworkInterfaceSettings>(File.ReadAllText(_filePath))
                : null;

        public void Save(NetworkInterfaceSettings settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(settings));
        }
    }
}
