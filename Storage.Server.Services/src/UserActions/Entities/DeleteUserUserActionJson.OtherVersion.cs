/*
 * User action payload pairing a task id with a from-user and a to-user.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class DeleteUserUserActionJson : UserActionJsonBase
{
    public long TaskId { get; set; }
    public User FromUser { get; set; }
    public User ToUser { get; set; }
}
