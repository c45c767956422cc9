using System;
using System.Collections.Generic;

namespace DantePreset.Core.Models
{
    /// <summary>
    /// Represents a device.
    /// </summary>
    public sealed record PresetDevice(
        string RoleName,
        string OriginalDeviceName,
        string ManufacturerId,
        string ManufacturerName,
        string ModelId,
        string ModelName,
        IReadOnlyList<PresetRxChannel> RxChannels,
        PresetInstanceId? InstanceId = null,
        string ModelVersion = "",
        string DeviceType = "",
        string DeviceTypeString = "",
        IReadOnlyList<PresetTxChannel>? TxChannels = null,
        PresetCaptureElements CapturedElements = PresetCaptureElements.RxChannelSubscriptions,
        IReadOnlyList<PresetTxFlow>? TxFlows = null)
    {
        /// <summary>
        /// Gets the desired name of the device after the preset has been applied.
        /// </summary>
        public string? DesiredDeviceName { get; init; }

        /// <summary>
        /// Gets the TX (transmit) channels.
        /// </summary>
        public IReadOnlyList<PresetTxChannel> TxChannels { get; init; } =
            TxChannels ?? Array.Empty<PresetTxChannel>();

        /// <summary>
        /// Gets the TX (transmit) flows.
        /// </summary>
        public IReadOnlyList<PresetTxFlow> TxFlows { get; init; } =
            TxFlows ?? Array.Empty<PresetTxFlow>();
    }
}
