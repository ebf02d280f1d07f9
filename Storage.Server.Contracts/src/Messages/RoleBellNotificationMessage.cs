/*
 * Carries a user id, a role id, an ActionType and an ActionUser object, all with public setters
 * and no checks in the class.
 */
using Storage.Server.Contracts.CommonServices;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages;

public sealed class RoleBellNotificationMessage
{
    public long        UserId     { get; set; }
    public long        RoleId     { get; set; }
    public ActionType  ActionType { get; set; }
    public User        ActionUser { get; set; }
}
