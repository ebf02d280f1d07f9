/*
 * Customer sign-in types numbered as powers of two, 1 to 8; no member is 0.
 */
namespace Storage.Server.Contracts.Models
{
    public enum CustomerAuthType
    {
        Default = 1,
        Sso = 2,
        Ldap = 4,
        OAuth2 = 8,
    }
}
