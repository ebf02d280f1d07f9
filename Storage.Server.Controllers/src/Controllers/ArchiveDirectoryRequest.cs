/*
 * Plain settable data holder pairing a list of document ids with an Id and a DestId.
 */
using System.Collections.Generic;

namespace Storage.Server.Controllers.Controllers
{
    public sealed class ArchiveDirectoryRequest
    {
        public List<long> DocumentIds { get; set; }

        public long Id { get; set; }

        public long DestId { get; set; }
    }
}
