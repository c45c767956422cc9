/*
 * Describes a multicast flow to create from listed channel ids, and pairs a request with its
 * routing result.
 */
using Dante.Core.Routing;

namespace Dante.Core.Services;

public sealed record MulticastFlowRequest(
    MediaType MediaType,
    string Name,
    IReadOnlyList<ushort> ChannelIds,
    ushort DanteId = 0);

public sealed record MulticastFlowCreationOutcome(
    MulticastFlowRequest Request,
    RoutingOperationResult Result);
