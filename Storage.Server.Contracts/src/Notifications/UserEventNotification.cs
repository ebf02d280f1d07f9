using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Notifications;

/// <summary> Напоминание пользователя о событии календаря, как оно хранится в "UserEventNotifications" </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class UserEventNotification
{
    /// <summary> Идентификатор напоминания; 0 у ещё не сохранённого </summary>
    public long Id { get; set; }

    /// <summary> Идентификатор события </summary>
    public long EventId { get; set; }

    /// <summary> Владелец напоминания </summary>
    public long OwnerId { get; set; }

    /// <summary> Режим работы с напоминанием </summary>
    public UserEventNotificationType Type { get; set; }

    /// <summary> Измерение интервала напоминания </summary>
    public UserEventNotificationIntervalType IntervalType { get; set; }

    /// <summary> Количество единиц интервала до начала события </summary>
    public int IntervalCount { get; set; }

    /// <summary> Уведомление в колокольчике, созданное по напоминанию </summary>
    public long? BellNotificationId { get; set; }

    /// <summary> Почтовое уведомление, созданное по напоминанию </summary>
    public long? MailNotificationId { get; set; }

    /// <summary> Когда напомнить </summary>
    public DateTime? NotifyAt { get; set; }

    /// <summary> Источник напоминания </summary>
    public UserEventNotificationSource Source { get; set; }

    /// <summary> Дата последнего изменения </summary>
    public DateTime? LastModificationDate { get; set; }

    /// <summary> Состояние отправки </summary>
    public UserEventNotificationStatus Status { get; set; }

    /// <summary> Интервал до начала события на целый день </summary>
    public TimeSpan? AllDayInterval { get; set; }

    /// <summary> Порядок напоминаний </summary>
    public int Order { get; set; }
}
