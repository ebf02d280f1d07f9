/*
 * Link list filter with an optional entity type, an optional lifetime type and an optional list of
 * ids.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using System.Collections.Generic;

namespace Storage.Server.Controllers.Models.Links;

public sealed class GetLinksListRequest
{
    public EntityTypes? EntityType { get; set; }

    public LinkLifeTimeType? LifeTime { get; set; }

    public List<long>? Ids { get; set; }
}
