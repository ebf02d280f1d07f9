/*
 * Maps one source user id to a target user id with a MigrationMode; NextUserTaskId stays null when
 * not set.
 */
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages.UserData;

public sealed class UserDataMigrationPair
{
    public long FromUserId { get; set; }

    public long ToUserId { get; set; }

    public MigrationMode Mode { get; set; }

    public long? NextUserTaskId { get; set; }
}
