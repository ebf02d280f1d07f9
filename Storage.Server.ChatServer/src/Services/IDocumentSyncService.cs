using Storage.Server.ChatServer.Messages;
using Storage.Server.ChatServer.Services.Entities;
using Storage.Server.ChatServer.Web;
using Storage.Server.Contracts.Messages;

namespace Storage.Server.ChatServer.Services;

/// <summary>
/// Synchronization
/// </summary>
public interface IDocumentSyncService
{
    /// <summary>
    /// Send notify to the user
    /// </summary>
    void SendNotify(WebSocketContainer? container, WsDocumentMessage documentMessage);

    /// <summary>
    /// Open document
    /// </summary>
    WsDocumentMessage OpenDocument(WebSocketContainer? container, WsDocumentMessage documentMessage);

    /// <summary>
    /// Close document
    /// </summary>
    void CloseDocument(WebSocketContainer? container, WsDocumentMessage documentMessage);

    /// <summary>
    /// Document changed
    /// </summary>
    void Changed(WebSocketContainer? container, WsDocumentMessage message);

    /// <summary>
    /// Connection closed
    /// </summary>
    void CloseConnection(WebSocketContainer? container);

    /// <summary>
    /// Notify from PubSub
    /// </summary>
    void Notify(WssDocumentNotificationMessage? message);

    /// <summary>
    /// Прервать редакторскую сессию пользователя после изменения прав доступа.
    /// Сервис должен только отправить событие подключенным ChatServer-клиентам
    /// и не удалять сессию из реестра: реальную очистку выполняет фронтенд после отмены unsaved-обещания.
    /// </summary>
    void InterruptAccess(DocumentAccessChangedMessage message);
}
