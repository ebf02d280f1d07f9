using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Notifications;

/// <summary> Базовые параметры уведомления о событии календаря </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public class UserEventNotificationBaseParameters : UserNotificationParametersBase
{
    /// <summary> Название события </summary>
    public string? Title { get; set; }
}
