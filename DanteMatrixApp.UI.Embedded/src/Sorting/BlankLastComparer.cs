using System.Collections;
using System.ComponentModel;

namespace DanteMatrixApp.UI.Embedded.Sorting;

/// <summary>
/// Orders rows by one column value in the given direction, keeping blank values (null or
/// whitespace text) after all others in both directions. Ties are ordered by device name,
/// ascending.
/// </summary>
public sealed class BlankLastComparer<T> : IComparer
    where T : ISortableRow
{
    private readonly Func<T, object?> _valueSelector;
    private readonly IComparer _valueComparer;
    private readonly ListSortDirection _direction;

    public BlankLastComparer(Func<T, object?> valueSelector, IComparer valueComparer, ListSortDirection direction)
    {
        _valueSelector = valueSelector;
        _valueComparer = valueComparer;
        _direction = direction;
    }

    public int Compare(object? x, object? y)
    {
        if (x is not T left || y is not T right)
        {
            return 0;
        }

        object? leftValue = _valueSelector(left);
        object? rightValue = _valueSelector(right);
        bool leftBlank = IsBlank(leftValue);
        bool rightBlank = IsBlank(rightValue);

        int result;
        if (leftBlank || rightBlank)
        {
            // Blank sorts last whatever the direction, so the direction is not applied here.
            result = leftBlank.CompareTo(rightBlank);
        }
        else
        {
            result = _valueComparer.Compare(leftValue, rightValue);
            if (_direction == ListSortDirection.Descending)
            {
                result = -result;
            }
        }

        return result != 0
            ? result
            : StringComparer.OrdinalIgnoreCase.Compare(left.DeviceNameKey, right.DeviceNameKey);
    }

    private static bool IsBlank(object? value) =>
        value is null || (value is string text && string.IsNullOrWhiteSpace(text));
}
