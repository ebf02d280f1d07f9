/*
 * Per-user progress within a quota storage migration task: status, percent, file and error counts,
 * and done bytes against total bytes.
 */
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Controllers.Models.V2.UserQuotas;

public sealed class QuotaStorageMigrationUserModel
{
    public long TaskId { get; set; }
    public long UserId { get; set; }
    public UserTaskStatus Status { get; set; }
    public double Percent { get; set; }
    public long FileCount { get; set; }
    public long ErrorCount { get; set; }
    public long TotalBytes { get; set; }
    public long DoneBytes { get; set; }
}
