/*
 * Holds a task id plus source and target User objects, with properties only and no behavior.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class BlockUserUserActionJson : UserActionJsonBase
{
	public long TaskId { get; set; }
	public User FromUser { get; set; }
	public User ToUser { get; set; }
}
