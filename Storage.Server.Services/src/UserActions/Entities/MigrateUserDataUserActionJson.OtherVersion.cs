/*
 * Records a task id, source and target users, the MigrationMode, and totals of files and bytes;
 * TotalFiles is an int, while TotalBytes is a long.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class MigrateUserDataUserActionJson : UserActionJsonBase
{
    public long TaskId { get; set; }
    public User FromUser { get; set; }
    public User ToUser { get; set; }
    public MigrationMode Mode { get; set; }
    public int TotalFiles { get; set; }
    public long TotalBytes { get; set; }
}
