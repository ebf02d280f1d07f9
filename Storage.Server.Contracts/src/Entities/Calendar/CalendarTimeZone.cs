namespace Storage.Server.Contracts.Entities.Calendar;

/// <summary>
///     Справочник часовых поясов.
/// </summary>
public sealed class CalendarTimeZone
{
    /// <summary>
    ///     Уникальный идентификатор.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    ///     Наименование часового пояса.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    ///     Смещение часового пояса от UTC.
    /// </summary>
    public string UtcOffset { get; set; }

    /// <summary>
    ///     Количество минут часового пояса от UTC.
    /// </summary>
    public int UtcOffsetMinutes { get; set; }

    /// <summary>
    ///     Идентификатор часового пояса.
    /// </summary>
    public string TzIdName { get; set; }

    /// <summary>
    ///     Сокращенное обозначение часового пояса.
    /// </summary>
    public string Abbr { get; set; }

    /// <summary>
    ///     Признак летнего смещения.
    /// </summary>
    public bool HasSummerOffset { get; set; }

    /// <summary>
    ///     Описание часового пояса.
    /// </summary>
    public string ZoneDescription { get; set; }

    /// <summary>
    ///     Версия смещения.
    /// </summary>
    public int Version { get; set; }
}
