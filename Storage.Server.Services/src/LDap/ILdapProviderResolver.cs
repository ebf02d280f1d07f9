
/*
 * Picks an LDAP provider either from a login string or from a given settings object.
 */
namespace Storage.Server.Services.LDap
{
    public interface ILdapProviderResolver
    {
        LdapBaseProvider ResolveByLogin(string login);

        LdapBaseProvider ResolveByType(LdapSettings settings);
    }
}
