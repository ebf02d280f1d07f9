/*
 * User action payload tying a task id to a from-user and a to-user.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class BlockUserUserActionJson : UserActionJsonBase
{
    public long TaskId { get; set; }
    public User FromUser { get; set; }
    public User ToUser { get; set; }
}
