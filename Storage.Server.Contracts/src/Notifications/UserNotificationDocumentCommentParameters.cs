using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Notifications;

/// <summary>
/// Параметры уведомления о комментарии к документу
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public class UserNotificationDocumentCommentParameters : UserNotificationParametersBase
{
    /// <summary>  Комментарий </summary>
    public string? Comment { get; set; }
}
