using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Contracts.Entities.Calendar;

/// <summary>
///     Календарь.
/// </summary>
public class Calendar
{
    /// <summary>
    ///     Уникальный идентификатор.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    ///     Наименование вида календаря.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    ///     Краткое наименование вида календаря.
    /// </summary>
    public string ShortName { get; set; }

    /// <summary>
    ///     Идентификатор изображения.
    /// </summary>
    public long? ImageId { get; set; }

    /// <summary>
    ///     Цвет.
    /// </summary>
    public string Color { get; set; }

    /// <summary>
    ///     Цвет фона.
    /// </summary>
    public string BackColor { get; set; }

    /// <summary>
    ///     Идентификатор организации, владеющей календарем.
    /// </summary>
    public int CustomerId { get; set; }

    /// <summary>
    ///     Идентификатор владельца.
    /// </summary>
    public long OwnerId { get; set; }

    /// <summary>
    ///     Тип календаря.
    /// </summary>
    public CalendarType Type { get; set; }

    /// <summary>
    ///     Тип состояния.
    /// </summary>
    public CalendarStatus Status { get; set; }

    /// <summary>
    ///     Уникальный идентификатор.
    /// </summary>
    public string Uid { get; set; }

    /// <summary>
    ///     Номер часового пояса.
    /// </summary>
    public long? TimezoneId { get; set; }

    /// <summary>
    ///     Период показа календаря.
    /// </summary>
    public CalendarViewPeriod ViewPeriod { get; set; }

    /// <summary>
    ///     Дата обновления.
    /// </summary>
    public DateTime? Timestamp { get; set; }

    /// <summary>
    ///     json для изменения серверных настроек календаря.
    /// </summary>
    public string Json { get; set; }

    /// <summary>
    ///     Настройки календаря в виде класса.
    /// </summary>
    public CalendarSettingsContainer SettingsContainer { get; set; }
    
    /// <summary>
    ///  Приватный календарь.
    /// </summary>
    public bool IsPrivate { get; set; }
    
    /// <summary>
    ///     Url внешнего календаря.
    /// </summary>
    public string Url { get; set; }
}
