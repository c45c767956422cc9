namespace DanteMatrixApp.UI.Embedded.Sorting;

/// <summary>
/// A table row that <see cref="BlankLastComparer{T}"/> can order; rows with equal sort values
/// fall back to the device name.
/// </summary>
public interface ISortableRow
{
    string DeviceNameKey { get; }
}
