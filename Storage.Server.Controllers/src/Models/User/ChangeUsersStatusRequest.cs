/*
 * One user status to apply to the listed user ids.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Controllers.Models.User;

public sealed class ChangeUsersStatusRequest
{
    public UserStatus Status { get; set; }

    public List<long>? Ids { get; set; }
}
