namespace DantePreset.Core.Formatting;

public static class DeviceNameFormatter
{
    /// <summary>
    /// Prefix of temporary device names, e.g. TMP-0A1B2C3D-1; it must be a valid Dante name.
    /// </summary>
    public const string DefaultNamePrefix = "TMP";
}
