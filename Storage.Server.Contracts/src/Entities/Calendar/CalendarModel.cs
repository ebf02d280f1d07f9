namespace Storage.Server.Contracts.Entities.Calendar;

/// <summary>
/// Calendar as shown to one user: AccessType and IsHiddenInList describe this user's view.
/// MailboxId is null when the calendar belongs to no mailbox.
/// </summary>
public sealed class CalendarModel
{
    public long Id { get; set; }
    public string Name { get; set; }
    public string ShortName { get; set; }
    public long? ImageId { get; set; }
    public string Color { get; set; }
    public string BackColor { get; set; }

    /// <summary>
    ///     Идетификатор организации
    /// </summary>
    public int CustomerId { get; set; }

    public long OwnerId { get; set; }
    public CalendarType Type { get; set; }
    public CalendarStatus Status { get; set; }
    public AccessType AccessType { get; set; }
    public string Uid { get; set; }

    /// <summary>
    ///     Url внешнего календаря.
    /// </summary>
    public string Url { get; set; }

    public bool IsHiddenInList { get; set; }
    public CalendarViewPeriod ViewPeriod { get; set; }
    public long? TimezoneId { get; set; }

    /// <summary>
    ///     Настройки календаря в виде класса.
    /// </summary>
    public CalendarSettingsContainer SettingsContainer { get; set; }

    /// <summary>
    ///     Если календарь относится к почтовому ящику, то здесь указывается его идентификатор.
    /// </summary>
    public long? MailboxId { get; set; }
}
