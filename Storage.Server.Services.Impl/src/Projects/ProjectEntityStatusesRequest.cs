/*
 * Request holding two id lists, an entity type and an OnlyForCurrent flag. It has no logic, and
 * both lists stay null until assigned.
 */
using System.Collections.Generic;

namespace Storage.Server.Services.Impl.Projects
{
    using Storage.Server.Contracts;

    public sealed class ProjectEntityStatusesRequest
    {
        public List<long> Ids { get; set; }

        public List<long> EntityIds { get; set; }

        public EntityTypes EntityType { get; set; }

        public bool OnlyForCurrent { get; set; }
    }
}
