using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Notifications;

/// <summary> Параметры уведомления об изменении доступа к документу или папке  </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public class UserNotificationAccessParameters : UserNotificationParametersBase
{
    /// <summary> Тип события </summary>
    public AccessType AccessType { get; set; }

    /// <summary>  модель данных для уведомления верхнего уровня (например Объект для задачи) </summary>
    public AccessType[]? ModelAccessTypes { get; set; }
}
