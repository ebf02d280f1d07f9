/*
 * Holds a task id with source and target users, the same shape as BlockUserUserActionJson.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class DeleteUserUserActionJson : UserActionJsonBase
{
	public long TaskId { get; set; }
	public User FromUser { get; set; }
	public User ToUser { get; set; }
}
