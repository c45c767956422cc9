using System;
using Dante.Core.Browsing;

namespace Dante.Core.Services
{
    /// <summary>
    /// Raised when a device can be confidently matched as the same physical device under a new friendly name.
    /// </summary>
    public sealed class DeviceRenamedEventArgs : EventArgs
    {
        public DeviceRenamedEventArgs(
            DanteDevice previousDevice,
            DanteDevice currentDevice,
            DanteDeviceIdentity identity)
        {
            // The two devices must be present, while Identity is stored as given without a check.
            PreviousDevice = previousDevice ?? throw new ArgumentNullException(nameof(previousDevice));
            CurrentDevice = currentDevice ?? throw new ArgumentNullException(nameof(currentDevice));
            Identity = identity;
        }

        public DanteDevice PreviousDevice { get; }

        public DanteDevice CurrentDevice { get; }

        public DanteDeviceIdentity Identity { get; }
    }
}
