/*
 * Carries a data migration task id, a migration record id and an ApiContext.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Messages.UserData;

public sealed class MigrateUserDataMessage
{
    public long DataMigrationTaskId { get; set; }

    public long MigrationRecordId { get; set; }

    public ApiContext Context { get; set; }
}
