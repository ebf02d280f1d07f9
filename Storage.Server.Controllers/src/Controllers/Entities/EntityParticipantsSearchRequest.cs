/*
 * Search parameters for the participants of one entity. It carries a free-text query, the entity
 * type and id, an owner id, paging by Offset and Size, an optional sort field with a SortMode, and
 * the User making the request.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth.Entities;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class EntityParticipantsSearchRequest
{
    public string Query { get; set; }

    public EntityTypes EntityType { get; set; }

    public long EntityId { get; set; }

    public long OwnerId { get; set; }

    public int Offset { get; set; }

    public int Size { get; set; }

    public UserSortField? SortOrderField { get; set; }

    public SortMode SortOrder { get; set; }

    public Storage.Server.Contracts.Models.User User { get; set; }
}
