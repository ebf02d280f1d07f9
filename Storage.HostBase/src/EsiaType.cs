/*
 * Enumerates authentication modes; kerberosOnly and kerberosonly are separate members with
 * different values.
 */
namespace Storage.HostBase
{
	public enum EsiaType
	{
		none,
		saml2,
		etd,
		gasu,
		kerberos,
		gos,
		kerberosOnly,
		kerberosonly,
		keycloak,
		esia,
	}
}
