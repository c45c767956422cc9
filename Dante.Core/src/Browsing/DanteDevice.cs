/*
 * Turns a native device-info struct from browsing into an immutable device record, tells from the
 * same struct whether it reports an addition, removal or change, and renders the record as two
 * lines of text. FromNative builds the record and GetChangeEvent classifies the event, and Format
 * takes that classification to choose its prefix.
 */
using System.Text;
using Dante.Core.Interop;

namespace Dante.Core.Browsing
{
    public record DanteDevice(
        string Name,
        string DefaultName,
        string DomainName,
        DanteBrowseType BrowseTypes,
        uint RouterVersion,
        uint ArcpVersion,
        string InstanceDeviceId,
        ushort? InstanceProcessId = null,
        DanteSdpDescriptor? SdpInfo = null)
    {
        /// <summary>
        /// Primary device instance identifier.
        /// </summary>
        public string InstanceId => InstanceDeviceId;

        public static unsafe DanteDevice FromNative(in DanteDeviceInfoNative n)
        {
            // Each native string field is pinned and decoded with its own cap, 64 bytes for the
            // names and 17 for the instance ID.
            fixed (byte* pname = n.name)
            fixed (byte* pdef = n.defaultName)
            fixed (byte* pdom = n.domainName)
            fixed (byte* pid = n.instanceDeviceId)
            {
                // The process ID is only kept when an instance ID is present
                var instanceId = NativeStringDecoder.DecodeAnsi(pid, 17);
                var device = new DanteDevice(
                    Name: NativeStringDecoder.DecodeAnsi(pname, 64),
                    DefaultName: NativeStringDecoder.DecodeAnsi(pdef, 64),
                    DomainName: NativeStringDecoder.DecodeAnsi(pdom, 64),
                    BrowseTypes: (DanteBrowseType)n.browseType,
                    RouterVersion: n.routerVersion,
                    ArcpVersion: n.arcpVersion,
                    InstanceDeviceId: instanceId,
                    InstanceProcessId: string.IsNullOrWhiteSpace(instanceId)
                        ? null
                        : n.instanceProcessId);

                // The fully built record is passed to DanteDeviceIdentity.Prime before it is
                // returned.
                DanteDeviceIdentity.Prime(device);

                return device;
            }
        }

        public static DeviceChangeEvent GetChangeEvent(in DanteDeviceInfoNative n)
        {
            // Only 0 and 1 have fixed meanings; any other value, such as 2, is treated as Changed.
            return n.isAdded switch
            {
                0 => DeviceChangeEvent.Removed,
                1 => DeviceChangeEvent.Added,
                _ => DeviceChangeEvent.Changed
            };
        }

        public string Format(DeviceChangeEvent changeEvent)
        {
            var prefix = changeEvent switch
            {
                DeviceChangeEvent.Added => "[+]",
                DeviceChangeEvent.Removed => "[-]",
                _ => "[~]"
            };

            var sb = new StringBuilder();
            sb.Append($"{prefix} {Name} (types: {BrowseTypes})");
            sb.AppendLine();
            // Versions print as eight uppercase hex digits, so 0x10203 becomes 00010203.
            sb.Append($"    Default: {DefaultName} | Router: {RouterVersion:X8} | ARCP: {ArcpVersion:X8}");

            // The instance suffix needs both the ConmonDevice flag and a non-empty ID, and a null
            // process ID prints as 0.
            if (BrowseTypes.HasFlag(DanteBrowseType.ConmonDevice) && !string.IsNullOrEmpty(InstanceDeviceId))
            {
                sb.Append($" | Instance: {InstanceDeviceId}/{InstanceProcessId ?? 0}");
            }

            return sb.ToString();
        }
    }

}
