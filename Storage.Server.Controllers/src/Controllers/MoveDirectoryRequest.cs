/*
 * Data holder for moving items: a list of ids, with an optional copy rule and an optional target
 * directory id.
 */
using System.Collections.Generic;
using Storage.Server.Common;

namespace Storage.Server.Controllers.Controllers
{
    public sealed class MoveDirectoryRequest
    {
        public CopyRules? Rule { get; set; }

        public List<long> Ids { get; set; }

        public long? ToDirectoryId { get; set; }
    }
}
