/*
 * Marks an entity type, with an optional entity id, as hidden for one user, with a timestamp.
 */
using System;

namespace Storage.Server.Contracts.UserHiddenEntity
{
  public sealed class UserHiddenEntitiy
  {
    public long Id { get; set; }
    public long UserId { get; set; }
    public long? EntityId { get; set; }
    public EntityTypes EntityType { get; set; }
    public DateTime Timestamp { get; set; }
  }
}
