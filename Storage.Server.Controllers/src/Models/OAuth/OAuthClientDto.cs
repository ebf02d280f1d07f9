/*
 * Read model for an OAuth client: id, display name, client id and secret, and a separate flag
 * telling whether a secret exists. It also holds allowed redirect URIs, an application key, a
 * timestamp, the client type as a plain integer, password-grant and PKCE switches, and allowed
 * role ids and scopes.
 */
namespace Storage.Server.Controllers.Models.OAuth;

public sealed class OAuthClientDto
{
    public long Id { get; set; }

    public string? Name { get; set; }

    public string? ClientId { get; set; }

    public string? ClientSecret { get; set; }

    public bool HasClientSecret { get; set; }

    public string[]? ValidRedirectUris { get; set; }

    public string? ApplicationKey { get; set; }

    public DateTime Timestamp { get; set; }

    public int ClientType { get; set; }

    public bool AllowPasswordGrant { get; set; }

    public bool RequirePkce { get; set; }

    public long[]? AllowedRoleIds { get; set; }

    public string[]? AllowedScopes { get; set; }
}
