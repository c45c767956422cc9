using System.Collections;
using System.Text.RegularExpressions;

namespace DanteMatrixApp.UI.Embedded.Sorting;

/// <summary>
/// Orders version texts such as "4.2.1.3" by their numbers in turn, so "4.10" follows "4.9";
/// texts with equal numbers are ordered as text.
/// </summary>
public sealed partial class DanteVersionComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        string left = x?.ToString() ?? string.Empty;
        string right = y?.ToString() ?? string.Empty;
        MatchCollection leftParts = Numbers().Matches(left);
        MatchCollection rightParts = Numbers().Matches(right);

        for (int index = 0; index < Math.Min(leftParts.Count, rightParts.Count); index++)
        {
            int result = decimal.Parse(leftParts[index].Value).CompareTo(decimal.Parse(rightParts[index].Value));
            if (result != 0)
            {
                return result;
            }
        }

        // "4.2" comes before "4.2.1".
        int countResult = leftParts.Count.CompareTo(rightParts.Count);
        return countResult != 0 ? countResult : StringComparer.OrdinalIgnoreCase.Compare(left, right);
    }

    [GeneratedRegex(@"\d+")]
    private static partial Regex Numbers();
}
