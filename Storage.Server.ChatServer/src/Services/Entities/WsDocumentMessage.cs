using Storage.Server.Contracts.Messages;

namespace Storage.Server.ChatServer.Services.Entities;

/// <summary>
/// Notification message
/// </summary>
public sealed class WsDocumentMessage
{
    /// <summary>
    /// Link id
    /// </summary>
    public string? LinkUid { get; set; }

    /// <summary>
    /// Document Id
    /// </summary>
    public long DocumentId { get; set; }

    /// <summary>
    /// Document name
    /// </summary>
    public string? Name { get; set; }
    /// <summary>
    /// Document base64 string
    /// </summary>
    public string? Base64 { get; set; }

    /// <summary>
    /// Информация о действии
    /// </summary>
    public object? Action { get; set; }

    /// <summary>
    /// Users
    /// </summary>
    public List<UserShortDocumentNotification> Users { get; set; }

    /// <summary>
    /// Пользователь
    /// </summary>
    public UserShortDocumentNotification FromUser { get; set; } = null!;

    /// <summary>
    /// Пользователь, права которого изменились для события прерывания редакторской сессии.
    /// </summary>
    public long? TargetUserId { get; set; }

    /// <summary>
    /// Операция, вызвавшая прерывание редакторской сессии.
    /// </summary>
    public DocumentAccessChangeType? AccessChangeType { get; set; }

    /// <summary>
    /// Correlation id для связывания бизнес-операции и WebSocket-события.
    /// </summary>
    public string? CorrelationId { get; set; }
}
