namespace DanteMatrixApp.UI.Embedded.Models
{
    /// <summary>
    /// The adapters chosen for the primary and the secondary Dante interface; a null secondary
    /// means none.
    /// </summary>
    public sealed record NetworkInterfaceSettings(string? PrimaryNicId, string? SecondaryNicId);
}
