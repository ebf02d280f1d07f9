/*
 * Carries only a task id, as a long.
 */
namespace Storage.Server.Contracts.Messages.Migration;

public sealed class MigrateQuotaStorageMessage
{
    public long TaskId { get; set; }
}
