namespace DantePreset.Core.Services;

/// <summary>
/// Validates device names against the Dante naming rules. Pure, no I/O.
/// </summary>
public static class DanteDeviceNameValidator
{
    public const int MaximumLength = 31;

    /// <summary>
    /// Empty or null, longer than 31 characters, starting or ending with '-', or holding anything
    /// but ASCII letters, digits and '-' is invalid; e.g. "Stage-Box1" passes, "-Box" fails.
    /// </summary>
    public static bool IsValid(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > MaximumLength ||
            name[0] == '-' || name[^1] == '-')
            return false;

        foreach (var ch in name)
        {
            if (!char.IsAsciiLetterOrDigit(ch) && ch != '-')
                return false;
        }

        return true;
    }
}
