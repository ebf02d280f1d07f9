/*
 * Pairs a group id with the id of one member entity.
 */
namespace Storage.Server.Contracts.Entities;

public sealed class GroupRelation
{
    public long GroupId { get; set; }
    public long EntityId { get; set; }
}
