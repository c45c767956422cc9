namespace OipDanteMode.Core.Models;

/// <summary>
/// Login and HTTP port of the OIP devices, handed in by the host.
/// </summary>
public sealed record OipDanteModeSettings(string Username, string Password, int HttpPort = 80);
