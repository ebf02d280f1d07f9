/*
 * Carries a batch task id, a list of UserDataMigrationPair entries, an ActorUserId and an
 * ApiContext for the whole batch.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages.UserData;

public sealed class MigrateUserDataBatchMessage
{
    public long BatchTaskId { get; set; }

    public List<UserDataMigrationPair> Pairs { get; set; }

    public long ActorUserId { get; set; }

    public ApiContext Context { get; set; }
}
