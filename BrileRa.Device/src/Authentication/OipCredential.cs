namespace BrileRa.Device.Authentication;

/// <summary>
/// How device login credentials are presented:
///
///   Basic  — the credential is sent on the FIRST request (HttpClientHandler.PreAuthenticate=true),
///            skipping the 401 challenge round-trip.
///
///   Digest — HttpClient negotiates normally: the first request gets a 401 challenge, then the
///            request is retried with the digest response.
/// </summary>
public enum AuthMode
{
    Basic,
    Digest
}

public sealed class OipCredential
{
    public string Username { get; }
    public string Password { get; }
    public AuthMode Mode { get; }

    /// <summary>
    /// Digest is the default, which costs a 401 round-trip before credentials are sent; pass Basic
    /// to send them up front. Neither value is validated here.
    /// </summary>
    public OipCredential(string username, string password, AuthMode mode = AuthMode.Digest)
    {
        Username = username;
        Password = password;
        Mode = mode;
    }
}
