using System.Runtime.InteropServices;

namespace Dante.Core.Interop;

/// <summary>
/// Browse configuration passed by reference to the native start call. The layout is shared with
/// the native side (packed, in this field order).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct DanteWrapperBrowseConfig
{
    /// <summary>
    /// Only the first NumInterfaceIndexes (at most two) interface indexes are used; index 0 means
    /// every interface.
    /// </summary>
    public uint NumInterfaceIndexes;
    public uint InterfaceIndex0;
    public uint InterfaceIndex1;
    public uint InterfaceBitmask;
    public int Localhost;
    public uint ResolveTimeout;
}

/// <summary>
/// One device as the native browse reports it. The buffers hold NUL-terminated ANSI strings.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public unsafe struct DanteDeviceInfoNative
{
    public fixed byte name[64];
    public fixed byte defaultName[64];
    public fixed byte domainName[64];
    public uint browseType;
    public uint routerVersion;
    public uint arcpVersion;
    public fixed byte instanceDeviceId[17];
    public ushort instanceProcessId;
    /// <summary>
    /// 0 = removed, 1 = added, any other value = changed.
    /// </summary>
    public int isAdded;
}

/// <summary>
/// One AES67 SDP session as the native browse reports it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public unsafe struct DanteSdpInfoNative
{
    public fixed byte sessionOriginAddr[64];
    public fixed byte rtpAddr[64];
    public ushort rtpPort;
    public uint sampleRate;
    public fixed byte encoding[32];
    public uint numChannels;
    public int direction;
    public fixed byte gmid[64];
}
