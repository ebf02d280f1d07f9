/*
 * Carries a customer id and an optional last action date, null when unset.
 */
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages;

public sealed class ExportUserActionsMessage
{
    public int CustomerId { get; set; }

    public DateTime? LastActionDate { get; set; }
}
