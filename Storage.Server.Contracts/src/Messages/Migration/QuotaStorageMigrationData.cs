/*
 * Migration state: a quota and customer, an optional source storage and a target storage, a Cursor
 * position, an EnumerationComplete flag, and an optional single user id.
 */
namespace Storage.Server.Contracts.Messages.Migration;

public sealed class QuotaStorageMigrationData
{
    public long QuotaId { get; set; }

    public int CustomerId { get; set; }

    public long? SourceStorageId { get; set; }

    public long TargetStorageId { get; set; }

    public long Cursor { get; set; }

    public bool EnumerationComplete { get; set; }

    public long? SingleUserId { get; set; }
}
