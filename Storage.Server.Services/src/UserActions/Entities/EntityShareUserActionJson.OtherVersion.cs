/*
 * Three UserActionEntity lists for roles, users and entities; none is initialized, so each may be
 * null.
 */
using System.Collections.Generic;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class EntityShareUserActionJson : UserActionJsonBase
{
	public List<UserActionEntity> Roles { get; set; }
	public List<UserActionEntity> Users { get; set; }
	public List<UserActionEntity> Entities { get; set; }
}
