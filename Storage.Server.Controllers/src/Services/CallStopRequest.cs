/*
 * Request data for stopping a call: a user id, the group uid and the call's members as User
 * objects.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Controllers.Services
{
    public class CallStopRequest
    {
        public long UserId { get; set; }

        public string GroupUid { get; set; }
        
        public List<User> Members { get; set; }
    }
}
