/*
 * Carries only the id of the task to cancel.
 */
namespace Storage.Server.Contracts.Messages.UserData;

public sealed class CancelUserDataMigrationMessage
{
    public long TaskId { get; set; }
}
