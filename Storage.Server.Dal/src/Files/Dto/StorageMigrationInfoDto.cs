/*
 * Captures a storage migration's progress. Task id, status and percent are copied from the
 * UserTask at construction, while the success and error counts and the failed file ids come from
 * the caller. A null task throws, and the failed-id collection is stored by reference.
 */
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Dal.Files.Dto;

public sealed class StorageMigrationInfoDto
{
    public StorageMigrationInfoDto(UserTask task,
        long storageId,
        int successCount,
        int errorCount,
        ICollection<long> failedFilesIds)
    {
        ArgumentNullException.ThrowIfNull(task);

        TaskId = task.Id;
        StorageId = storageId;
        SuccessCount = successCount;
        ErrorCount = errorCount;
        FailedFilesIds = failedFilesIds;
        Status = task.Status;
        Percent = task.Percent;
    }

    public long TaskId { get; init; }

    public long StorageId { get; init; }

    public UserTaskStatus Status { get; init; }

    public int SuccessCount { get; init; }

    public int ErrorCount { get; init; }

    public ICollection<long> FailedFilesIds { get; init; }

    public double Percent { get; init; }
}
