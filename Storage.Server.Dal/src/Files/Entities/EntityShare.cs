/*
 * Records an owner sharing an entity with a target user id.
 */
namespace Storage.Server.Dal.Files.Entities;

public sealed class EntityShare
{
    public long ToUserId { get; set; }

    public long EntityId { get; set; }

    public long OwnerId { get; set; }

}
