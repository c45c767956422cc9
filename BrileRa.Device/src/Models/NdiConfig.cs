namespace BrileRa.Device.Models;

/// <summary>
/// Operator-facing NDI input configuration.  The run-config JSON's
/// <c>input_settings_info</c> node nests this to the hardware.  Field set per
/// the X1-A25B JSON key contract (<c>_knowledge/config_json_contract.md</c>).
/// </summary>
public sealed record NdiConfig
{
    /// <summary>NDI device (source) name to subscribe to.</summary>
    public required string NdiDevName { get; init; }

    /// <summary>NDI channel name on the source device.</summary>
    public required string NdiChName { get; init; }

    /// <summary>Whether NDI Discovery Server is in use.</summary>
    public bool NdiDsEnabled { get; init; }

    /// <summary>
    /// NDI group name(s), comma-separated.  Nullable per the contract.
    /// </summary>
    public string? NdiGrpName { get; init; }
}
