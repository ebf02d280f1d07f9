/*
 * Reads LDAP group entries by distinguished name; it extends IDisposable, so callers dispose it
 * after use.
 */
using System;

namespace Storage.Server.Services.LDap;

public interface ILdapGroupReader: IDisposable
{
    LdapGroupReadResult Read(string dn);
    LdapGroupReadResult ReadMember(string dn);
}
