using System;

namespace Dante.Core.Interop;
/// <summary>
/// Provides a strongly typed implementation of the native DAPI interface for interacting with Dante devices and
/// network services.
/// </summary>
/// <remarks>This class exposes methods for managing Dante device discovery and initialization through direct
/// interop with native components. All methods are provided via a direct interop binding to the native API, and should
/// only be used by higher level classes or when implementing advanced functionality that requires direct native access.
/// Exceptions thrown by this class originate from the native library and may not be safe to propagate across the ABI
/// boundary. Be cautious, and check each method for proper return values. All method calls should be marshalled onto
/// the dispatcher owned thread.</remarks>
public sealed class NativeDapiApiImpl : INativeDapiApi
{
    /// <inheritdoc/>
    public int DapiNew() => NativeDanteApi.DapiNew();

    /// <inheritdoc/>
    public void DapiDelete() => NativeDanteApi.DapiDelete();

    /// <inheritdoc/>
    public void DapiUtilsStep(int timeoutMs) => NativeDanteApi.DapiUtilsStep(timeoutMs);

    /// <inheritdoc/>
    public nint DapiGetDomainHandler() => NativeDanteApi.DapiGetDomainHandler();

    /// <inheritdoc/>
    public uint DdhNumAvailableDomains(nint handler) =>
        NativeDanteApi.DdhNumAvailableDomains(handler);

    /// <inheritdoc/>
    public nint DdhGetDomainNameAtIndex(nint handler, uint index) =>
        NativeDanteApi.DdhGetDomainNameAtIndex(handler, index);

    /// <inheritdoc/>
    public int DdhSetCurrentDomainByName(nint handler, string name) =>
        NativeDanteApi.DdhSetCurrentDomainByName(handler, name);
}
