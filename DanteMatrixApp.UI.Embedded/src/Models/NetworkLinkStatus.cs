namespace DanteMatrixApp.UI.Embedded.Models
{
    /// <summary>
    /// Link state of a chosen Dante interface.
    /// </summary>
    public enum NetworkLinkStatus
    {
        Ok,
        Problem
    }
}
