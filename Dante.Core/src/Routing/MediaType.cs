namespace Dante.Core.Routing;

/// <summary>
/// Media type of a channel or flow. The values are the native media type codes, so a value casts
/// straight to the uint the native API takes.
/// </summary>
public enum MediaType : uint
{
    Audio = 1,
    Video = 2
}
