using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Notifications;

/// <summary> Уведомление для выгрузки вместе с пользователем, которому оно адресовано </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class ExportUserNotification : NotificationInfo
{
    /// <summary> Идентификатор пользователя, которому адресовано уведомление </summary>
    public long UserId { get; set; }
}
