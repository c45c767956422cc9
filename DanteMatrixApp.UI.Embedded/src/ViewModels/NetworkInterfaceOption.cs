using DanteMatrixApp.UI.Embedded.Models;

namespace DanteMatrixApp.UI.Embedded.ViewModels;

/// <summary>
/// An entry of the adapter lists in the configure dialog; the "none" entry has no
/// <see cref="Info"/>.
/// </summary>
public sealed class NetworkInterfaceOption
{
    public NetworkInterfaceOption(NetworkInterfaceInfo info)
        : this(info, $"{info.Name} ({info.Description})")
    {
    }

    private NetworkInterfaceOption(NetworkInterfaceInfo? info, string displayName)
    {
        Info = info;
        DisplayName = displayName;
    }

    public NetworkInterfaceInfo? Info { get; }

    public string DisplayName { get; }

    public static NetworkInterfaceOption None(string displayName) => new(null, displayName);
}
