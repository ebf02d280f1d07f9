using System;

namespace Storage.Server.Dal.UserActions.Entities;

/// <summary>
/// Расписание выгрузки действий пользователей
/// </summary>
public sealed class UserActionExportSchedule
{
    /// <summary>
    /// Id записи
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Id арендатора
    /// </summary>
    public int CustomerId { get; set; }

    /// <summary>
    /// Дата последнего выгруженного действия
    /// </summary>
    public DateTime? LastActionDate { get; set; }

    /// <summary>
    /// Статус выгрузки
    /// </summary>
    public ActionExportStatus Status { get; set; }
}
