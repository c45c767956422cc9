namespace DantePreset.Core.Exceptions;

/// <summary>
/// Raised when a preset document is not a valid preset of the supported version.
/// </summary>
public sealed class PresetFormatException : Exception
{
    public PresetFormatException(string message)
        : base(message)
    {
    }
}
