/*
 * Block request in which each SafeBlockOptions names a UserId and a list of TransferUserId values.
 */
using System.Collections.Generic;

namespace Storage.Server.Controllers.Models.V2.Profile
{
    public sealed class SafeBlockOptions
    {
        public long UserId { get; set; }
        public List<long> TransferUserId { get; set; }
    }

    public sealed class SafeBlockUsersRequest
    {
        public List<SafeBlockOptions> Users { get; set; }
    }
}
