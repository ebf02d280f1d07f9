/*
 * Safe-block responses: a TaskIds list, and per-user UserBlockStatus results.
 */
using System.Collections.Generic;

namespace Storage.Server.Controllers.Models.V2.Profile
{
    public sealed class SafeBlockUsersResponse
    {
        public List<long> TaskIds { get; set; }
    }

    public sealed class SafeBlockUsersStatusResponse
    {
        public List<UserBlockStatus> Results { get; set; }
    }
}
