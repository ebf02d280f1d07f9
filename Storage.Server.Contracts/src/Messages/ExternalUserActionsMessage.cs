/*
 * Carries a list of ExternalUserAction entries, which is null until a caller assigns it.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages;

public sealed class ExternalUserActionsMessage
{
    public List<ExternalUserAction> Actions { get; set; }
}
