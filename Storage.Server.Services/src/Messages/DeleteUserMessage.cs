/*
 * Describes deleting DeleteUserId at the request of UserId, with an optional transfer user, task
 * and API context.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Services.Messages;

public class DeleteUserMessage
{
    public UserTask? Task { get; set; }

    public long UserId { get; set; }

    public long DeleteUserId { get; set; }

    public long? TransferUserId { get; set; }

    public ApiContext? Context { get; set; }
}
