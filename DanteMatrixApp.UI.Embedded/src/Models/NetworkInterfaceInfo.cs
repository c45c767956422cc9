namespace DanteMatrixApp.UI.Embedded.Models
{
    /// <summary>
    /// A network adapter of this computer, as offered for the Dante interfaces.
    /// </summary>
    /// <param name="Id">Adapter id; the settings store keeps it.</param>
    /// <param name="Name">Adapter name, such as "Ethernet 2".</param>
    /// <param name="Description">Adapter description from the driver.</param>
    /// <param name="IPv4Address">First IPv4 address, or null when the adapter has none.</param>
    /// <param name="IPv4PrefixLength">Prefix length of that address.</param>
    /// <param name="MacAddress">MAC address as "AA:BB:CC:DD:EE:FF", or null when unknown.</param>
    public sealed record NetworkInterfaceInfo(
        string Id,
        string Name,
        string Description,
        string? IPv4Address,
        int IPv4PrefixLength,
        string? MacAddress);
}
