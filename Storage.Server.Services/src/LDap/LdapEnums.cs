/*
 * Enumerations for the kind of LDAP server and the result of exporting one user. The export
 * outcome values are fixed explicitly from 0 to 3.
 */
namespace Storage.Server.Services.LDap;

public enum LdapType
{
    None,
    ActiveDirectory,
    OpenLdap
}

public enum LdapUserExportOutcome
{
    Skipped = 0,
    Created = 1,
    Updated = 2,
    Unchanged = 3
}
