/*
 * Pairs a reaction type and a target entity, given by id and type, with a count.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Dal.Reactions;

public sealed class UserReactionCounter
{
	public int Count { get; set; }

	public int Type { get; set; }

	public long EntityId { get; set; }

	public EntityTypes EntityType { get; set; }
}
