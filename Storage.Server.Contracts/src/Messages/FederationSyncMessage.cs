/*
 * Carries a task id, a customer id and a Full flag, which defaults to false.
 */
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages;

public sealed class FederationSyncMessage
{
    public long TaskId     { get; set; }
    public int  CustomerId { get; set; }
    public bool Full       { get; set; }
}
