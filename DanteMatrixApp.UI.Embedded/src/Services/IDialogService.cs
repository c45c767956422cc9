using System.Collections.Generic;
using Dante.Core.Services;

namespace DanteMatrixApp.UI.Embedded.Services
{
    /// <summary>
    /// The modal questions and messages the device view asks of the user while it manages multicast
    /// Tx flows.
    /// </summary>
    public interface IDialogService
    {
        /// <summary>Lets the user pick channels from the list; null when the user cancels.</summary>
        IReadOnlyList<PeerChannelInfo>? PickChannels(string title, IReadOnlyList<PeerChannelInfo> channels);

        /// <summary>True when the user agrees to go on.</summary>
        bool Confirm(string message);

        void ShowError(string message);
    }
}
