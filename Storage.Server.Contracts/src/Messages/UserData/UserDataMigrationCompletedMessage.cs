/*
 * Carries a data migration task id, a next user task id, an ActorUserId and an ApiContext;
 * NextUserTaskId is a plain long here but nullable in UserDataMigrationPair.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Messages.UserData;

public sealed class UserDataMigrationCompletedMessage
{
    public long DataMigrationTaskId { get; set; }

    public long NextUserTaskId { get; set; }

    public long ActorUserId { get; set; }

    public ApiContext Context { get; set; }
}
