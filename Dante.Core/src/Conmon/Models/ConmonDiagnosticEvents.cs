/*
 * Holds the conmon data models: connection events, a device identity built from a native struct,
 * and per-link interface statistics. FromNative pins the struct's fixed-size byte buffers, decodes
 * each as ANSI text bounded by its own length constant, and turns packed version words into dotted
 * strings. The identity record then offers derived properties for picking a version to display and
 * for checking whether groups of fields hold any text.
 */
using System;
using Dante.Core.Interop;

namespace Dante.Core.Conmon.Models
{
    public sealed record ConmonConnectionEvent(
        ConmonClientState State,
        string DeviceName,
        string DnsDomainName);

    public sealed record ConmonDeviceIdentity(
        string DeviceName,
        string ManufacturerId,
        string ManufacturerName,
        string ModelId,
        string ModelName,
        string ModelVersion,
        string DeviceType,
        string DeviceTypeString,
        string DanteFirmwareVersion,
        uint? PreferredLinkSpeedMbps,
        string? DanteSoftwareVersion = null)
    {
        /// <summary>
        /// Uses the software version when it has non-blank text; otherwise it falls back to the
        /// firmware version, which FromNative may have set to null.
        /// </summary>
        public string? DanteVersion =>
            string.IsNullOrWhiteSpace(DanteSoftwareVersion)
                ? DanteFirmwareVersion
                : DanteSoftwareVersion;

        /// <summary>
        /// True as soon as any one manufacturer or model field is non-blank, so a single filled
        /// field is enough.
        /// </summary>
        public bool HasManufacturerVersions =>
            !string.IsNullOrWhiteSpace(ManufacturerId) ||
            !string.IsNullOrWhiteSpace(ManufacturerName) ||
            !string.IsNullOrWhiteSpace(ModelId) ||
            !string.IsNullOrWhiteSpace(ModelName) ||
            !string.IsNullOrWhiteSpace(ModelVersion);

        public bool HasDanteVersions =>
            !string.IsNullOrWhiteSpace(DeviceType) ||
            !string.IsNullOrWhiteSpace(DeviceTypeString);

        internal static string DecodeDanteFirmwareVersion(uint firmwareVersion, uint buildVersion)
        {
            var major = (firmwareVersion >> 24) & 0xFFu;
            var minor = (firmwareVersion >> 16) & 0xFFu;
            var release = firmwareVersion & 0xFFFFu;
            return $"{major}.{minor}.{release}.{buildVersion}";
        }

        internal static unsafe ConmonDeviceIdentity FromNative(
            in NativeDanteApi.DanteWrapperConmonDeviceIdentityNative native)
        {
            // Pinning keeps the inline buffers at fixed addresses while the decoder reads them
            // through raw pointers, so all decoding must stay inside this block.
            fixed (byte* pDeviceName = native.DeviceName)
            fixed (byte* pManufacturerId = native.ManufacturerId)
            fixed (byte* pManufacturerName = native.ManufacturerName)
            fixed (byte* pModelId = native.ModelId)
            fixed (byte* pModelName = native.ModelName)
            fixed (byte* pModelVersion = native.ModelVersion)
            fixed (byte* pDeviceType = native.DeviceType)
            fixed (byte* pDeviceTypeString = native.DeviceTypeString)
            {
                var firmwareVersion =
                    native.DanteFirmwareVersion != 0 || native.DanteFirmwareVersionBuild != 0
                        ? DecodeDanteFirmwareVersion(
                            native.DanteFirmwareVersion,
                            native.DanteFirmwareVersionBuild)
                        : null;
                var softwareVersion =
                    native.DanteSoftwareVersion != 0 || native.DanteSoftwareVersionBuild != 0
                        ? DecodeDanteFirmwareVersion(
                            native.DanteSoftwareVersion,
                            native.DanteSoftwareVersionBuild)
                        : null;

                // Each buffer is read with the length constant matching its native size. A
                // preferred link speed of zero becomes null.
                return new ConmonDeviceIdentity(
                    NativeStringDecoder.DecodeAnsi(pDeviceName, NativeDanteApi.DanteWrapperConmonIdentityNameLength),
                    NativeStringDecoder.DecodeAnsi(pManufacturerId, NativeDanteApi.DanteWrapperConmonId64Length),
                    NativeStringDecoder.DecodeAnsi(pManufacturerName, NativeDanteApi.DanteWrapperConmonIdentityNameLength),
                    NativeStringDecoder.DecodeAnsi(pModelId, NativeDanteApi.DanteWrapperConmonId64Length),
                    NativeStringDecoder.DecodeAnsi(pModelName, NativeDanteApi.DanteWrapperConmonIdentityNameLength),
                    NativeStringDecoder.DecodeAnsi(pModelVersion, NativeDanteApi.DanteWrapperConmonVersionLength),
                    NativeStringDecoder.DecodeAnsi(pDeviceType, NativeDanteApi.DanteWrapperConmonId64Length),
                    NativeStringDecoder.DecodeAnsi(pDeviceTypeString, NativeDanteApi.DanteWrapperConmonIdentityNameLength),
                    firmwareVersion,
                    native.PreferredLinkSpeed == 0 ? null : native.PreferredLinkSpeed,
                    softwareVersion);
            }
        }
    }

    public sealed record ConmonIfStatsLink(
        uint LinkSpeedMbps,
        uint TxUtil,
        uint RxUtil,
        uint TxErrors,
        uint RxErrors,
        uint Flags)
    {
        /// <summary>
        /// Only bit 0 of Flags is tested, so Flags 3 reports up and Flags 2 reports down.
        /// </summary>
        public bool IsUp => (Flags & 1u) != 0;

        /// <summary>
        /// Unlisted speeds fall through to the generic form, e.g. 2500 gives "2500Mbps", while 0
        /// gives "N/A".
        /// </summary>
        public string FormatLinkSpeed() =>
            LinkSpeedMbps switch
            {
                0 => "N/A",
                1000 => "1Gbps",
                100 => "100Mbps",
                10 => "10Mbps",
                _ => $"{LinkSpeedMbps}Mbps"
            };
    }
}
