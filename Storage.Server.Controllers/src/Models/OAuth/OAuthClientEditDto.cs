/*
 * Edit payload for an OAuth client. Unlike the read model it has no id, timestamp or secret flag.
 * Its client type and boolean switches are nullable, so a request can leave them unset.
 */
namespace Storage.Server.Controllers.Models.OAuth;

public sealed class OAuthClientEditDto
{
    public string? Name { get; set; }

    public string? ClientId { get; set; }

    public string? ClientSecret { get; set; }

    public string[]? ValidRedirectUris { get; set; }

    public string? ApplicationKey { get; set; }

    public int? ClientType { get; set; }

    public bool? AllowPasswordGrant { get; set; }

    public bool? RequirePkce { get; set; }

    public long[]? AllowedRoleIds { get; set; }

    public string[]? AllowedScopes { get; set; }
}
