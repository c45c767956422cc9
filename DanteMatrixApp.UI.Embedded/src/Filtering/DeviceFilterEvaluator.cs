namespace DanteMatrixApp.UI.Embedded.Filtering;

/// <summary>
/// Decides whether a device passes the advanced filter.
/// </summary>
public static class DeviceFilterEvaluator
{
    /// <summary>
    /// The search text must occur, ignoring case, in the device name or in any channel name, and
    /// each required media type must be supported by the device.
    /// </summary>
    public static bool Matches(DeviceFilterTarget target, AdvancedFilterCriteria criteria)
    {
        if (criteria.HasTextFilter)
        {
            string text = criteria.SearchText.Trim();
            if (!Contains(target.DeviceName, text) && !target.ChannelNames.Any(name => Contains(name, text)))
            {
                return false;
            }
        }

        DeviceMediaCapabilities capabilities = target.Capabilities;
        return (!criteria.RequireVideo || capabilities.HasVideo)
            && (!criteria.RequireAudio || capabilities.HasAudio)
            && (!criteria.RequireAncillary || capabilities.HasAncillary);
    }

    private static bool Contains(string? value, string text) =>
        value?.Contains(text, StringComparison.OrdinalIgnoreCase) == true;
}
