using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Notifications;

/// <summary> Параметры уведомления о действии с ролью </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public class UserNotificationRoleActionParameters : UserNotificationParametersBase
{
    /// <summary>  Заказчик
    /// </summary>
    public string? CustomerName { get; set; }
}
