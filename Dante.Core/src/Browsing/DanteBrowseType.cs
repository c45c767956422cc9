namespace Dante.Core.Browsing;

/// <summary>
/// Browse type bits reported for a device.
/// </summary>
[Flags]
public enum DanteBrowseType : uint
{
    MediaDevice = 0x01,
    ConmonDevice = 0x04
}

/// <summary>
/// What a native browse report says happened to a device.
/// </summary>
public enum DeviceChangeEvent
{
    Added,
    Removed,
    Changed
}

/// <summary>
/// Direction of an SDP session; the native code is passed through unnamed.
/// </summary>
public enum SdpDirection
{
}
