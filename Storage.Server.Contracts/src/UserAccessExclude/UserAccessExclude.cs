/*
 * A user's exclusion record for an entity type and optional entity id, with its timestamp.
 */
using System;

namespace Storage.Server.Contracts.UserAccessExclude
{
  public sealed class UserAccessExclude
  {
    public long Id { get; set; }
    public long UserId { get; set; }
    public long? EntityId { get; set; }
    public EntityTypes EntityType { get; set; }
    public DateTime Timestamp { get; set; }
  }
}
