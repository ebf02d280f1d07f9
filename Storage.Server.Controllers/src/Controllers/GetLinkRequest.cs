/*
 * Data holder for a link lookup: a list of ids, plus an entity type and lifetime that are nullable
 * and so may be left out.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Controllers.Controllers
{
    public sealed class GetLinkRequest
    {
        public EntityTypes? EntityType { get; set; }

        public LinkLifeTimeType? LifeTime { get; set; }

        public List<long> Ids { get; set; }
    }
}
