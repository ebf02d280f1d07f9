/*
 * Records one user data migration: the process and batch task ids, the source and target users
 * with their names and emails, the migration mode, the acting user, an optional next task, the
 * total files and bytes, and the start time. EndTime and IsRolledBack are nullable, so both can
 * remain unset.
 */
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Dal.Users.Models;

public sealed class UserDataMigrationModel
{
    public long Id { get; set; }

    public long ProcessTaskId { get; set; }

    public long BatchTaskId { get; set; }

    public long FromUserId { get; set; }

    public string FromUserName { get; set; }

    public string FromUserEmail { get; set; }

    public long ToUserId { get; set; }

    public string ToUserName { get; set; }

    public string ToUserEmail { get; set; }
    
    public MigrationMode MigrationType { get; set; }

    public long ActorUserId { get; set; }

    public long? NextUserTaskId { get; set; }

    public int TotalFiles { get; set; }

    public long TotalBytes { get; set; }

    public DateTime StartTime { get; set; }

    /// <summary>
    /// Окончание обработки
    /// </summary>
    public DateTime? EndTime { get; set; }

    /// <summary>
    /// Откачены ли файлы на предыдущего владельца.
    /// </summary>
    public bool? IsRolledBack { get; set; }
}
