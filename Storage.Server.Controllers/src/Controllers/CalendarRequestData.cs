using System;
using Storage.Server.Contracts.Entities.Calendar;

namespace Storage.Server.Controllers.Controllers;

/// <summary>
/// Запрос календаря
/// </summary>
public sealed class CalendarRequestData
{
    /// <summary>
    /// Что выбирать
    /// </summary>
    public long[] Ids { get; set; }

    /// <summary>
    /// Начальная дата
    /// </summary>
    public DateTime? StartDate { get; set; }

    /// <summary>
    /// Конечная дата
    /// </summary>
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Выбранный статус
    /// </summary>
    public CalendarStatus? Status { get; set; }
}
