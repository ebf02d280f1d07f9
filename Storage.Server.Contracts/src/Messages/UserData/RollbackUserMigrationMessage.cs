/*
 * Carries only the data migration task id to roll back.
 */
namespace Storage.Server.Contracts.Messages.UserData;

public sealed class RollbackUserMigrationMessage
{
    public long DataMigrationTaskId { get; set; }
}
