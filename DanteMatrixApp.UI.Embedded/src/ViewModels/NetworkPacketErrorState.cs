namespace DanteMatrixApp.UI.Embedded.ViewModels;

/// <summary>
/// Packet error state of a device's interfaces, from its interface statistics.
/// </summary>
public enum NetworkPacketErrorState
{
    /// <summary>No statistics yet.</summary>
    Unknown,

    /// <summary>No Tx or Rx errors.</summary>
    Ok,

    /// <summary>Tx or Rx errors were counted.</summary>
    Errors
}
