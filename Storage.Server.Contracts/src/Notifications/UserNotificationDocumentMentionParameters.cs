using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Notifications;

/// <summary>
/// Параметры уведомления об упоминании в документе
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public class UserNotificationDocumentMentionParameters : UserNotificationParametersBase
{
    /// <summary>
    /// Упоминание
    /// </summary>
    public string? Mention { get; set; }
}
