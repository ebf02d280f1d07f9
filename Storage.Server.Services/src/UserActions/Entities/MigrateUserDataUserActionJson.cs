/*
 * Payload for moving data between users, covering the task, both users, the mode, a file count and
 * a byte total.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Перенос данных с одного пользователя на другого
/// </summary>
public sealed class MigrateUserDataUserActionJson : UserActionJsonBase
{
    public long TaskId { get; set; }
    public User FromUser { get; set; }
    public User ToUser { get; set; }
    public MigrationMode Mode { get; set; }
    /// <summary>
    /// TotalBytes is a long, so it can hold totals beyond the int range used by TotalFiles.
    /// </summary>
    public int TotalFiles { get; set; }
    public long TotalBytes { get; set; }
}
