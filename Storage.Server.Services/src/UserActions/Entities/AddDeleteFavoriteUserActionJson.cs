/*
 * Property bag on UserActionJsonBase for favorite changes; the target may be given as EntityId,
 * EntityIds, Names or Entity, and any of these may be unset.
 */
using Newtonsoft.Json;
using Storage.Server.Contracts;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class AddDeleteFavoriteUserActionJson : UserActionJsonBase
{
	public long? EntityId { get; set; }
	public long[] EntityIds { get; set; }
	public string[] Names { get; set; }
	public EntityTypes Type { get; set; }
	public UserActionEntity Entity { get; set; }
}
