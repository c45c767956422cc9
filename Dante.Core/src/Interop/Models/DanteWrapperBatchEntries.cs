using System.Runtime.InteropServices;

namespace Dante.Core.Interop.Models;

/// <summary>
/// One entry of the native batch subscribe: the Rx channel and the Tx device and channel it
/// subscribes to. Empty Tx names unsubscribe the channel.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
internal struct DanteWrapperBatchSubscriptionEntryNative
{
    /// <summary>
    /// Room for a name and its terminator; a longer name is cut, and the device refuses one over
    /// 31 characters.
    /// </summary>
    public const int NameLength = 64;

    public ushort RxChannelId;
    public uint MediaType;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NameLength)]
    public string TxDeviceName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NameLength)]
    public string TxChannelName;
}

/// <summary>
/// One entry of the native batch Tx or Rx channel rename.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
internal struct DanteWrapperBatchRenameEntryNative
{
    public ushort ChannelId;
    public uint MediaType;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DanteWrapperBatchSubscriptionEntryNative.NameLength)]
    public string Name;
}
