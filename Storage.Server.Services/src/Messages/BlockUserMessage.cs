/*
 * Describes blocking BlockUserId on behalf of ActorUserId, with an optional transfer user, task
 * and API context.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Services.Messages;

public sealed class BlockUserMessage
{
    public UserTask? Task { get; set; }

    public long ActorUserId { get; set; }

    public long BlockUserId { get; set; }

    public long? TransferUserId { get; set; }

    public ApiContext? Context { get; set; }
}
