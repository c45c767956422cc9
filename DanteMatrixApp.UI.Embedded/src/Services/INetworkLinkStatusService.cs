using System;
using DanteMatrixApp.UI.Embedded.Models;

namespace DanteMatrixApp.UI.Embedded.Services
{
    /// <summary>
    /// Link state of the adapters chosen for the primary and secondary Dante interfaces.
    /// </summary>
    public interface INetworkLinkStatusService
    {
        NetworkLinkStatus PrimaryStatus { get; }

        NetworkLinkStatus SecondaryStatus { get; }

        bool IsSecondaryConfigured { get; }

        /// <summary>Raised on any thread when a status or the configured flag changes.</summary>
        event EventHandler? StatusChanged;

        void Start();

        void Refresh();
    }
}
