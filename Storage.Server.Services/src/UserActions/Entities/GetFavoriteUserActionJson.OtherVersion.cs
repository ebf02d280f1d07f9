/*
 * Carries only an EntityTypes value; nullable annotations are enabled from the directive on.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Services.UserActions.Entities;
#nullable enable
public sealed class GetFavoriteUserActionJson : UserActionJsonBase
{
	public EntityTypes Type { get; set; }
}
