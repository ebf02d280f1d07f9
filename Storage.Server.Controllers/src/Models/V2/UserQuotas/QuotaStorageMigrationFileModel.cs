/*
 * Progress row for one file in a quota storage migration, linking the task to the file, its
 * optional source storage, its target storage, its status and any error text.
 */
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Controllers.Models.V2.UserQuotas;

public sealed class QuotaStorageMigrationFileModel
{
    public long TaskId { get; set; }
    public long FileId { get; set; }
    public string? Name { get; set; }
    public long Size { get; set; }
    public long? SourceStorageId { get; set; }
    public long TargetStorageId { get; set; }
    public UserTaskStatus Status { get; set; }
    public string? Error { get; set; }
}
