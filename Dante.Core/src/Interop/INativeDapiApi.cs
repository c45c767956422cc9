namespace Dante.Core.Interop;

/// <summary>
/// The DAPI lifecycle and domain-handler calls of the native library (implemented by <see cref="NativeDapiApiImpl"/>).
/// </summary>
public interface INativeDapiApi
{
    int DapiNew();
    void DapiDelete();
    void DapiUtilsStep(int timeoutMs);
    nint DapiGetDomainHandler();
    uint DdhNumAvailableDomains(nint handler);
    nint DdhGetDomainNameAtIndex(nint handler, uint index);
    int DdhSetCurrentDomainByName(nint handler, string name);
}
