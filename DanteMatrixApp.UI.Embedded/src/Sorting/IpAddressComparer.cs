using System.Collections;
using System.Net;

namespace DanteMatrixApp.UI.Embedded.Sorting;

/// <summary>
/// Orders address texts by address value, so "10.0.0.9" comes before "10.0.0.10"; IPv4 comes
/// before IPv6, and texts that are no address come after all addresses, ordered as text.
/// </summary>
public sealed class IpAddressComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        bool leftIsAddress = IPAddress.TryParse(x as string, out IPAddress? left);
        bool rightIsAddress = IPAddress.TryParse(y as string, out IPAddress? right);
        if (!leftIsAddress || !rightIsAddress)
        {
            return leftIsAddress != rightIsAddress
                ? rightIsAddress.CompareTo(leftIsAddress)
                : StringComparer.OrdinalIgnoreCase.Compare(x as string, y as string);
        }

        byte[] leftBytes = left!.GetAddressBytes();
        byte[] rightBytes = right!.GetAddressBytes();
        int lengthResult = leftBytes.Length.CompareTo(rightBytes.Length);
        return lengthResult != 0 ? lengthResult : leftBytes.AsSpan().SequenceCompareTo(rightBytes);
    }
}
