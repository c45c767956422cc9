/*
 * Holds one SDP stream description and converts it from the native interop struct. Each fixed-size
 * byte buffer is decoded as an ANSI string, and the raw direction is cast to SdpDirection.
 * FormatAdded renders the descriptor as a two-line log entry.
 */
using Dante.Core.Interop;

namespace Dante.Core.Browsing;

public record DanteSdpDescriptor(
    string SessionOriginAddr,
    string RtpAddress,
    ushort RtpPort,
    uint SampleRate,
    string Encoding,
    uint NumChannels,
    SdpDirection Direction,
    string GrandmasterId)
{
    public string FormatAdded()
    {
        return $"[AES67+] {SessionOriginAddr} → {RtpAddress}:{RtpPort}\n" +
               $"    Channels: {NumChannels} | Rate: {SampleRate}Hz | Enc: {Encoding} | GM: {GrandmasterId}";
    }

    public static unsafe DanteSdpDescriptor FromNative(in DanteSdpInfoNative n)
    {
        // Pinning the inline buffers gives the decoder stable pointers; the lengths passed (64 for
        // addresses and grandmaster id, 32 for encoding) bound how many bytes it reads.
        fixed (byte* s = n.sessionOriginAddr)
        fixed (byte* a = n.rtpAddr)
        fixed (byte* e = n.encoding)
        fixed (byte* g = n.gmid)
        {
            return new DanteSdpDescriptor(
                NativeStringDecoder.DecodeAnsi(s, 64),
                NativeStringDecoder.DecodeAnsi(a, 64),
                n.rtpPort,
                n.sampleRate,
                NativeStringDecoder.DecodeAnsi(e, 32),
                n.numChannels,
                (SdpDirection)n.direction,
                NativeStringDecoder.DecodeAnsi(g, 64)
            );
        }
    }
}
