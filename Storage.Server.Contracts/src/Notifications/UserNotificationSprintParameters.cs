using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Notifications;

/// <summary> Параметры уведомления пользователя о спринтах
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class UserNotificationSprintParameters : UserNotificationParametersBase
{
    /// <summary> Наименование
    /// </summary>
    public string? Project { get; set; }
}
