namespace DanteMatrixApp.UI.Embedded.Services
{
    /// <summary>
    /// Asked before a Tx channel is renamed: receivers subscribe to a Tx channel by its name, so
    /// renaming it breaks their subscriptions.
    /// </summary>
    public interface ITxChannelRenameConfirmation
    {
        /// <summary>True when the user agrees to the rename.</summary>
        bool ConfirmRename(string deviceName, string currentName, string newName);
    }
}
