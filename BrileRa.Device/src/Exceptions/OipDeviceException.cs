/*
 * Device errors that can carry an HTTP status code and raw response body beside the message, plus
 * an authentication subclass built from the device address.
 */
namespace BrileRa.Device.Exceptions;

public class OipDeviceException : Exception
{
    public int? HttpStatusCode { get; }
    public string? RawResponseBody { get; }

    public OipDeviceException(
        string message,
        int? httpStatusCode = null,
        string? rawResponseBody = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        HttpStatusCode   = httpStatusCode;
        RawResponseBody  = rawResponseBody;
    }
}

public sealed class OipAuthenticationException : OipDeviceException
{
    /// <summary>
    /// Always sets status 401 and leaves the raw body null, since none is passed to the base
    /// constructor.
    /// </summary>
    public OipAuthenticationException(string deviceIp, Exception? inner = null)
        : base($"Authentication failed for device at {deviceIp}.", httpStatusCode: 401, innerException: inner) { }
}
