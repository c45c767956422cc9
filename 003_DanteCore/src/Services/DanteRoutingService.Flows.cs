using Dante.Core.Routing;

namespace Dante.Core.Services;

/// <summary>
/// Multicast Tx flows and flow info, which issue 6 brings. Until then a device shows no flows
/// and no capacity, and every flow change fails.
/// </summary>
public sealed partial class DanteRoutingService
{
    public event EventHandler<DeviceTxFlowsChangedEventArgs>? DeviceTxFlowsChanged;

    public event EventHandler<DeviceFlowInfoChangedEventArgs>? DeviceFlowInfoChanged;

    public Task<MulticastTxFlowSnapshot> GetDeviceTxFlowsAsync(string deviceName, CancellationToken cancellationToken = default) =>
        Task.FromResult(new MulticastTxFlowSnapshot());

    public Task<DeviceFlowInfoSnapshot> GetDeviceFlowInfoAsync(string deviceName, CancellationToken cancellationToken = default) =>
        Task.FromResult(new DeviceFlowInfoSnapshot());

    public Task<ConflictingUnicastFlowsResult> GetConflictingUnicastFlowsAsync(
        string deviceName, MediaType mediaType, IReadOnlyList<ushort> channelIds, CancellationToken cancellationToken = default) =>
        Task.FromResult(new ConflictingUnicastFlowsResult());

    public Task<RoutingOperationResult> CreateMulticastTxFlowAsync(
        string deviceName, MediaType mediaType, string name, IReadOnlyList<ushort> channelIds, CancellationToken cancellationToken = default) =>
        Task.FromResult(FlowsUnavailable());

    public Task<IReadOnlyList<MulticastFlowCreationOutcome>> CreateMulticastTxFlowsAsync(
        string deviceName, IReadOnlyList<MulticastFlowRequest> requests, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<MulticastFlowCreationOutcome>>(
            requests.Select(request => new MulticastFlowCreationOutcome(request, FlowsUnavailable())).ToList());

    public Task<RoutingOperationResult> DeleteMulticastTxFlowsAsync(
        string deviceName, MediaType mediaType, IReadOnlyList<ushort> flowIds, CancellationToken cancellationToken = default) =>
        Task.FromResult(FlowsUnavailable());

    private static RoutingOperationResult FlowsUnavailable() =>
        RoutingOperationResult.Fail("Multicast Tx flows are not available yet.");
}
