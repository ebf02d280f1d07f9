/*
 * Carries a list of User items, which is null until assigned.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages;

public sealed class ExportUserOtherSystemMessage
{
    public List<User> Items { get; set; }
}
