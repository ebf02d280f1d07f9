using System.Security.Authentication;

namespace Storage.Server.Services.Helpers;

/// <summary>
/// TLS versions that outgoing HTTPS clients (document conversion, editor calls) offer.
/// </summary>
public static class SslHelpers
{
    /// <summary>The protocols a client handler allows: TLS 1.2 and TLS 1.3.</summary>
    public static SslProtocols GetSslProtocols()
    {
        return SslProtocols.Tls12 | SslProtocols.Tls13;
    }
}
