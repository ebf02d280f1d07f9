/*
 * Request data for starting a call: the group uid, a type string, the user and the target jid
 * strings.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Controllers.Services
{
    public class CallStartRequest
    {
        public string GroupUid { get; set; }

        public string Type { get; set; }

        public User User { get; set; }

        public List<string> JidsTo { get; set; }
    }
}
