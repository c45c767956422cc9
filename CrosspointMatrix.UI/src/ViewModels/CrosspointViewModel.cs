namespace CrosspointMatrix.UI.ViewModels
{
    /// <summary>
    /// The crosspoint matrix that owns the cells; each cell is handed its matrix when it is made.
    /// </summary>
    public class CrosspointViewModel
    {
    }
}
