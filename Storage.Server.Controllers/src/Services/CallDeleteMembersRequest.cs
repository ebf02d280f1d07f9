/*
 * Request data naming a group, a call and a list of member strings for a delete-members request.
 */
using System.Collections.Generic;

namespace Storage.Server.Controllers.Services
{
    public sealed class CallDeleteMembersRequest
    {
        public string GroupUid { get; set; }

        public string CallUid { get; set; }
        
        public List<string> Members { get; set; }
    }
}
