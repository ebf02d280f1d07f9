using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Notifications;

/// <summary> Информация об уведомлении  </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class UserNotificationInfo : NotificationInfo
{
    /// <summary> Идентификатор  </summary>
    public long Id { get; set; }

    /// <summary> Идентификатор пользователя. </summary>
    public long UserId { get; set; }

    /// <summary> Статус уведомления </summary>
    public NotificationState State { get; set; }
}
