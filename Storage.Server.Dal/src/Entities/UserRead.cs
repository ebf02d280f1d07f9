/*
 * Read row linking a user to an entity of a numeric Type, with an optional Timestamp.
 */
namespace Storage.Server.Dal.Entities;

public sealed class UserRead
{
    public long Id { get; set; }

    public long EntityId { get; set; }

    public int Type { get; set; }

    public long UserId { get; set; }

    public DateTime? Timestamp { get; set; }
}
