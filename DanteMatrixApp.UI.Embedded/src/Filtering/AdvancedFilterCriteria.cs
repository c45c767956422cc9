namespace DanteMatrixApp.UI.Embedded.Filtering;

/// <summary>
/// Represents the user-defined filtering intent applied to device/channel inventories.
/// </summary>
/// <param name="SearchText">Case-insensitive text fragment used to match device or channel names.</param>
/// <param name="RequireVideo">Determines whether only video-capable devices should be retained.</param>
/// <param name="RequireAudio">Determines whether only audio-capable devices should be retained.</param>
/// <param name="RequireAncillary">Determines whether only ancillary-capable devices should be retained.</param>
public sealed record AdvancedFilterCriteria(
    string SearchText,
    bool RequireVideo,
    bool RequireAudio,
    bool RequireAncillary)
{
    /// <summary>
    /// Gets the canonical empty criteria snapshot.
    /// </summary>
    public static readonly AdvancedFilterCriteria Empty = new(string.Empty, false, false, false);

    /// <summary>
    /// Gets a value indicating whether a textual filter should be applied.
    /// </summary>
    public bool HasTextFilter => !string.IsNullOrWhiteSpace(SearchText);

    /// <summary>
    /// Gets a value indicating whether any media-capability filter is active.
    /// </summary>
    public bool HasMediaFilter => RequireVideo || RequireAudio || RequireAncillary;
}
