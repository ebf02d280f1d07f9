/*
 * Describes a role to add, with name, Uid, OriginalUid, description, member list, the member field
 * name and Dn.
 */
using System.Collections.Generic;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public sealed class AdminAddRoleToUser
    {
        /// <summary>
        /// Members starts as an empty list, so it is null only when a caller sets it so.
        /// </summary>
        public AdminAddRoleToUser()
        {
         Members = new List<string>();   
        }
        public string Name { get; set; }
        public string Uid { get; set; }
        public string OriginalUid { get; set; } 

        public string Description { get; set; }
        public List<string> Members { get; set; }

        public string UserMemberField { get; set; }

        public string Dn { get; set; }
    }
}
