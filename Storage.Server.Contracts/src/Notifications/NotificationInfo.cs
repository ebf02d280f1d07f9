using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Notifications;

/// <summary> Уведомление: кто, когда, откуда и с какими параметрами (Json) его отправил </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public class NotificationInfo
{
    /// <summary> Идентификатор сохранённого уведомления (заполняется при сохранении) </summary>
    public long NotificationId { get; set; }

    /// <summary> Дата уведомления </summary>
    public DateTime Date { get; set; }

    /// <summary> Пользователь, от которого уведомление </summary>
    public long? SourceUserId { get; set; }

    /// <summary> Имя пользователя, от которого уведомление </summary>
    public string? SourceUserName { get; set; }

    /// <summary> Источник уведомления </summary>
    public NotificationSource Source { get; set; }

    /// <summary> Тип уведомления </summary>
    public UserNotificationType Type { get; set; }

    /// <summary> Параметры уведомления в JSON (класс параметров зависит от типа) </summary>
    public string? Json { get; set; }
}
