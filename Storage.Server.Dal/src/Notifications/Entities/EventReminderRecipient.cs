using Storage.Server.Contracts;
using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Dal.Notifications.Entities;

/// <summary>
/// Получатель email напоминания
/// </summary>
public sealed class EventReminderRecipient
{
    /// <summary>
    /// Идентификатор записи напоминания
    /// </summary>
    public long ReminderId { get; set; }

    /// <summary>
    /// Идентификатор контакта получателя
    /// </summary>
    public long ContactId { get; set; }
    
    /// <summary>
    /// Адрес электронной почты получателя
    /// </summary>
    public string RecipientEmail { get; set; }

    /// <summary>
    /// Сформирован ли и отправлен ли HTML-отчёт на email конкретного получателя
    /// </summary>
    public EventReminderStatus EmailStatus { get; set; }

    /// <summary>
    /// ID письма со ссылкой на отчёт
    /// </summary>
    public long EmailSendItemId { get; set; }
}
