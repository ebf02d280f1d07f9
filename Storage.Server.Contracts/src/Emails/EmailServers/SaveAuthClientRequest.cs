using System.Collections.Generic;

namespace Storage.Server.Contracts.Emails.EmailServers;

/// <summary>
/// Registers (or updates) the OAuth 2.0 client that a mail server with API integration uses to
/// sign users in.
/// </summary>
public sealed class SaveAuthClientRequest
{
    /// <summary>
    /// Address of the mail server's API.
    /// </summary>
    public string Host { get; set; }

    /// <summary>
    /// Address of the OAuth 2.0 sign-in page, when it differs from the default.
    /// </summary>
    public string UrlAuth20 { get; set; }

    public ICollection<string> ValidRedirectUris { get; set; }

    /// <summary>
    /// Client id (a Guid as text); a new one is made when it is empty.
    /// </summary>
    public string ClientId { get; set; }

    /// <summary>
    /// Client secret (a Guid as text); a new one is made when it is empty.
    /// </summary>
    public string Secret { get; set; }

    public int CustomerId { get; set; }

    /// <summary>
    /// The registered application, when the client already exists.
    /// </summary>
    public int? ApplicationId { get; set; }
}
