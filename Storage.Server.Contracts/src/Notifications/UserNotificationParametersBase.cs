using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Notifications;

/// <summary>
/// Базовые параметры уведомления пользователя
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public class UserNotificationParametersBase
{
    /// <summary>
    /// Тема
    /// </summary>
    public string? Subject { get; set; }

    /// <summary>
    ///  Идентификатор темы
    /// </summary>
    public long? SubjectId { get; set; }
}
