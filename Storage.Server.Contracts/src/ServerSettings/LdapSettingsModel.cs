/*
 * LDAP connection settings: server, port, domain, SSL, base DN, user and account filters, and a
 * bind login and password. Group lookup has its own DN, filter, switch and mapping.
 * LdapFieldsMapping and LdapGroupFieldsMapping give, per user or group field, a configurable
 * string.
 */
namespace Storage.Server.Contracts.ServerSettings;

public sealed class LdapSettingsModel
{
    public bool Enabled { get; set; }
    public string? Server { get; set; }
    /// <summary>
    /// Nullable Port and UseSsl allow these to be left unset, which a plain int or bool could not
    /// express.
    /// </summary>
    public int? Port { get; set; }
    public string? Domain { get; set; }
    public bool? UseSsl { get; set; }
    public string? DN { get; set; }
    public string? UserFilter { get; set; }
    public string? AccountFilter { get; set; }
    public string? Login { get; set; }
    public string? Password { get; set; }
    public LdapFieldsMapping? Mapping { get; set; }
    public string? GroupDn { get; set; }
    public string? GroupFilter { get; set; }
    public bool GroupEnabled { get; set; }
    public LdapGroupFieldsMapping? GroupMapping { get; set; }
    public bool? ReferralFollowing { get; set; }
}

/// <summary>
/// Every member is a nullable string, even BirthDate and IsDeleted, rather than a date or a flag.
/// </summary>
public sealed class LdapFieldsMapping
{
    public string? Login { get; set; }
    public string? FirstName { get; set; }
    public string? SecondName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? BirthDate { get; set; }
    public string? PrincipalName { get; set; }
    public string? Position { get; set; }
    public string? Organization { get; set; }
    public string? City { get; set; }
    public string? IsDeleted { get; set; }
    public string? MiddleName { get; set; }
    public string? TeamNumber { get; set; }
    public string? LinkEmail { get; set; }
}

public sealed class LdapGroupFieldsMapping
{
    public string? Description { get; set; }
    public string? Name { get; set; }
    public string? Uid { get; set; }
    public string? Member { get; set; }
}
