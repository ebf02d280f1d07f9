/*
 * Delete request with the same shape as the block request: per-user options holding a UserId and a
 * TransferUserId list.
 */
using System.Collections.Generic;

namespace Storage.Server.Controllers.Models.V2.Profile
{
    public sealed class SafeDeleteOptions
    {
        public long UserId { get; set; }
        public List<long> TransferUserId { get; set; }
    }

    public sealed class SafeDeleteUsersRequest
    {
        public List<SafeDeleteOptions> Users { get; set; }
    }
}
