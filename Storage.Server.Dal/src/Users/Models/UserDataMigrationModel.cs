using Storage.Server.Contracts.UserTasks;
using System;

namespace Storage.Server.Dal.Users.Models;

/// <summary>
/// Перенос данных между пользователями
/// </summary>
public sealed class UserDataMigrationModel
{
    /// <summary>
    /// Id переноса
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Id задачи процесса
    /// </summary>
    public long ProcessTaskId { get; set; }

    /// <summary>
    /// Id пакетной задачи
    /// </summary>
    public long BatchTaskId { get; set; }

    /// <summary>
    /// Id пользователя-источника
    /// </summary>
    public long FromUserId { get; set; }

    /// <summary>
    /// Имя пользователя-источника
    /// </summary>
    public string FromUserName { get; set; }

    /// <summary>
    /// Email пользователя-источника
    /// </summary>
    public string FromUserEmail { get; set; }

    /// <summary>
    /// Id пользователя-получателя
    /// </summary>
    public long ToUserId { get; set; }

    /// <summary>
    /// Имя пользователя-получателя
    /// </summary>
    public string ToUserName { get; set; }

    /// <summary>
    /// Email пользователя-получателя
    /// </summary>
    public string ToUserEmail { get; set; }

    /// <summary>
    /// Режим переноса
    /// </summary>
    public MigrationMode MigrationType { get; set; }

    /// <summary>
    /// Id пользователя, запустившего перенос
    /// </summary>
    public long ActorUserId { get; set; }

    /// <summary>
    /// Id следующей задачи пользователя
    /// </summary>
    public long? NextUserTaskId { get; set; }

    /// <summary>
    /// Всего файлов
    /// </summary>
    public int TotalFiles { get; set; }

    /// <summary>
    /// Всего байт
    /// </summary>
    public long TotalBytes { get; set; }

    /// <summary>
    /// Время начала
    /// </summary>
    public DateTime StartTime { get; set; }

    /// <summary>
    /// Время окончания
    /// </summary>
    public DateTime? EndTime { get; set; }

    /// <summary>
    /// Признак отката переноса
    /// </summary>
    public bool? IsRolledBack { get; set; }
}
