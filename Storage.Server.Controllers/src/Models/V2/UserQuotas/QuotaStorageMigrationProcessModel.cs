/*
 * Summary of one quota storage migration: the quota, the optional source storage and the target
 * storage, the status, the percent done, counts of users, files and errors, and done bytes against
 * total bytes.
 */
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Controllers.Models.V2.UserQuotas;

public sealed class QuotaStorageMigrationProcessModel
{
    public long Id { get; set; }
    public long QuotaId { get; set; }
    public long? SourceStorageId { get; set; }
    public long TargetStorageId { get; set; }
    public UserTaskStatus Status { get; set; }
    public double Percent { get; set; }
    public long UserCount { get; set; }
    public long FileCount { get; set; }
    public long ErrorCount { get; set; }
    public long TotalBytes { get; set; }
    public long DoneBytes { get; set; }
}
