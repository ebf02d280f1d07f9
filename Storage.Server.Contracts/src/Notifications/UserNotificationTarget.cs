using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Notifications;

/// <summary> Цель уведомления
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public class UserNotificationTarget
{
    /// <summary>  Идентификатор получателя уведомления
    /// </summary>
    public long UserId { get; set; }

    /// <summary>  Источник отображения уведомления в интерфейсе
    /// </summary>
    public NotificationSource ViewSource { get; set; }
}
