/*
 * Exposes a get-only list of LDAP settings together with a settable active flag.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Storage.Server.Services.LDap
{
    public interface ILdapListSettings
    {
        public List<LdapSettings> List { get; }
        
        public bool IsActive { get; set; }
    }
}
