namespace CrosspointMatrix.UI.Models
{
    /// <summary>
    /// What a matrix heading stands for.
    /// </summary>
    public enum MatrixItemType
    {
        Device,
        Channel
    }
}
