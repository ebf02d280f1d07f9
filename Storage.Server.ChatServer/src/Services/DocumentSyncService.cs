/*
 * Tracks which WebSocket connections have each document open, and relays open, close, change,
 * notification and access-interrupt events among them. Two maps are kept in step: _openDocuments
 * maps a document id to its connections and is guarded by _sync, and _userDocuments maps a
 * connection to its document ids and is guarded by _syncDocs. Each entry point checks access
 * through CheckRights, reads or updates the maps, serializes a WsCommonMessage to UTF-8 JSON, and
 * hands the bytes to Send, which skips the sender and prunes dead connections. Close, change and
 * notification events are also published with this machine's name, and Notify delivers incoming
 * published events locally without publishing them again.
 */
using System.Globalization;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using Storage.Server.ChatServer.Messages;
using Storage.Server.ChatServer.Services.Entities;
using Storage.Server.ChatServer.Web;
using Storage.Server.Common;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;

namespace Storage.Server.ChatServer.Services;

/// <summary>
/// Сервис документов
/// </summary>
public sealed class DocumentSyncService : IDocumentSyncService
{
    /// <summary>
    /// Holds one shared, mutable list per document. The list is read and changed only under _sync,
    /// and CloseDocument and RemoveFromDocument drop the entry once its list empties.
    /// </summary>
    private readonly Dictionary<long, List<WebSocketContainer>> _openDocuments = new(100);
    private readonly IDocumentService _documentService;
    private readonly ILinkService _linkService;
    private readonly IRabbitMqService _rabbitMqService;
    /// <summary>
    /// Stamped on every published message and compared in Notify, so this instance can discard its
    /// own events when they come back.
    /// </summary>
    private readonly string _serverName;
    private readonly ILogger _logger;
    /// <summary>
    /// Синхронность списка
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// Кэш открытых сессий пользователя для очистки редакторских WebSocket-подключений.
    /// </summary>
    private readonly Dictionary<WebSocketContainer, HashSet<long>> _userDocuments = new(100);
    /// <summary>
    /// Guards _userDocuments only. In this file the two locks are never held at the same time,
    /// since each block releases one lock before taking the other.
    /// </summary>
    private readonly object _syncDocs = new();

    /// <summary>
    /// ctor
    /// </summary>
    public DocumentSyncService(
        IDocumentService documentService,
        ILoggerFactory loggerFactory,
        ILinkService linkService,
        IRabbitMqService rabbitMqService)
    {
        _documentService = documentService;
        _linkService = linkService;
        _rabbitMqService = rabbitMqService;
        _logger = loggerFactory.CreateLogger<DocumentSyncService>();
        // The machine name identifies this instance, so two services on one host would share a
        // name.
        _serverName = Environment.MachineName;
    }

    /// <summary>
    /// Отправить сообщение в сокет
    /// </summary>
    public void SendNotify(WebSocketContainer? container, WsDocumentMessage documentMessage)
    {
        if (documentMessage == null)
        {
            throw new ArgumentNullException(nameof(documentMessage));
        }

        if (container == null)
        {
            throw new ArgumentNullException(nameof(container));
        }

        // Writes the sender onto the caller's object, so the caller sees who the message was
        // attributed to.
        documentMessage.FromUser = Map(container);
        var documentId = documentMessage.DocumentId;
        // The returned id can differ from the input. For example, with DocumentId 0 and a LinkUid
        // whose link targets document 42, the lookup below uses 42. A denial throws
        // AccessDeniedException before any map is touched.
        documentId = CheckRights(documentId, documentMessage.LinkUid, container.User, AccessType.Notify);
        var list = new List<WebSocketContainer>(0);
        lock (_sync)
        {
            if (_openDocuments.TryGetValue(documentId, out var keyValue))
            {
                // Takes the live list from the map, not a copy. Later reads of it go through
                // Send's snapshot or MapToList, both under _sync.
                list = keyValue;
            }
        }

        // The count is read outside the lock, so it may already be stale when logged.
        _logger.LogWarning("Send notify {ListCount}", list.Count);

        if (list.FastAny())
        {
            var chatMessageType = WsMessageType.DocumentNotification;
            // Goes to every other connected opener and is also published, because publish defaults
            // to true.
            SendMessageSubscribers(container, documentMessage, list, chatMessageType);
        }
    }

    /// <summary>
    /// Builds the outgoing message with the current user list, delivers it locally, and optionally
    /// publishes it. container is null only on the Notify path, and then the sender is taken from
    /// the incoming message.
    /// </summary>
    private void SendMessageSubscribers(
        WebSocketContainer? container,
        WsDocumentMessage inputMessage,
        List<WebSocketContainer> list,
        WsMessageType chatMessageType,
        bool publish = true)
    {
        var user = container != null ? Map(container) : inputMessage.FromUser;

        var message = new WsDocumentMessage
        {
            LinkUid = inputMessage.LinkUid,
            DocumentId = inputMessage.DocumentId,
            Users = MapToList(list),
            Base64 = inputMessage.Base64,
            Action = inputMessage.Action,
            FromUser = user,
        };
        // Writes the resolved sender back, so inputMessage and the sent message agree on FromUser.
        inputMessage.FromUser = user;
        var bytes = GetBytes(chatMessageType, message);
        // Uses inputMessage.DocumentId, so Send prunes the map entry under the id the message
        // carries.
        Send(container, list, bytes, inputMessage.DocumentId);

        // Notify passes false, so events that came from the bus are never published back onto it.
        if (publish)
        {
            Publish(chatMessageType, message);
        }
    }

    /// <summary>
    /// Only DocumentMessage and Type are set. RequestId, Auth and Error stay null in the JSON.
    /// </summary>
    private static byte[] GetBytes(WsMessageType chatMessageType, WsDocumentMessage message)
    {
        var response = new WsCommonMessage
        {
            DocumentMessage = message,
            Type = chatMessageType,
        };
        var str = JsonConvert.SerializeObject(response);
        var bytes = System.Text.Encoding.UTF8.GetBytes(str);
        return bytes;
    }

    private void Publish(WsMessageType chatMessageType, WsDocumentMessage message)
    {
        // A publish failure is logged and swallowed. Local delivery has already happened by this
        // point, and the caller never sees the error.
        try
        {
            var messageBody = new WssDocumentNotificationMessage
            {
                Server = _serverName,
                Type = chatMessageType,
                DocumentMessage = message,
            };

            _rabbitMqService.Publish(messageBody);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Publish wss notification error: {ExMessage}", e.Message);
        }
    }

    /// <summary>
    /// Открыли документ
    /// </summary>
    public WsDocumentMessage OpenDocument(WebSocketContainer? container, WsDocumentMessage? documentMessage)
    {
        if (documentMessage == null)
        {
            throw new ArgumentNullException(nameof(documentMessage));
        }

        if (container == null)
        {
            throw new ArgumentNullException(nameof(container));
        }

        // The sender is mapped here so the caller's message carries it, even though a new reply
        // object is built below.
        documentMessage.FromUser = Map(container);

        var documentId = documentMessage.DocumentId;
        var user = container.User;
        // Opening requires Read access, whereas Changed and SendNotify require Notify access.
        documentId = CheckRights(documentId, documentMessage.LinkUid, user, AccessType.Read);
        // The connection's document set is updated first, so CloseConnection can later find every
        // document to leave. The HashSet ignores repeated opens.
        lock (_syncDocs)
        {
            if (_userDocuments.TryGetValue(container, out var keyValue))
            {
                keyValue.Add(documentId);
            }
            else
            {
                _userDocuments[container] = new HashSet<long>
                {
                    documentId
                };
            }
        }
        var list = new List<WebSocketContainer>(0);
        lock (_sync)
        {
            // The first opener creates the list. Later openers are added once, so a second open
            // from the same connection adds no duplicate.
            if (!_openDocuments.TryGetValue(documentId, out var keyValue))
            {
                list = new List<WebSocketContainer>
                {
                    container
                };

                _openDocuments.Add(documentId, list);
            }
            else
            { 
                list = keyValue;
                if (!list.Contains(container))
                {
                    list.Add(container);
                }
            }
        }

        _logger.LogWarning("OpenDocument {ListCount};{UserId}", list.Count, container.User?.Id);

        // The reply lists every current opener, including the caller.
        var message = new WsDocumentMessage
        {
            LinkUid = documentMessage.LinkUid,
            DocumentId = documentId,
            Users = MapToList(list),
            FromUser = Map(container)
        };
        
        var bytes = GetBytes(WsMessageType.DocumentOpen, message);
        // Send skips the caller, who receives this message through the return value instead. Open
        // events are delivered only locally and are not published.
        Send(container, list, bytes, documentId);
        return message;
    }

    /// <summary>
    /// Delivers the bytes to every connected entry except container. Any entry that is
    /// disconnected, returns false, or throws is then removed from the document's list.
    /// </summary>
    private void Send(
        WebSocketContainer? container,
        List<WebSocketContainer> list,
        byte[] bytes,
        long documentId)
    {
        var webSocketContainers = new List<WebSocketContainer>();
        List<WebSocketContainer> snapshot;
        // The copy is taken under _sync, so the loop never enumerates a list that another thread
        // is changing.
        lock (_sync)
        {
            snapshot = list.ToList();
        }

        foreach (var item in snapshot)
        {
            var currentUser = item.User;
            var fromUser = container?.User;
            // A dead connection loses its whole _userDocuments entry, so a later CloseConnection
            // for it returns early. It is not added to the kept set, so it is pruned from this
            // document below.
            if (!item.IsConnected)
            {
                _logger.LogWarning("Is not run user:{CurrentUserId};{FromUserLogin};FromUser:{FromUserId};documentId:{DocumentId}", 
                    currentUser?.Id, fromUser?.Login, fromUser?.Id, documentId);
                lock (_syncDocs)
                {
                    _userDocuments.Remove(item);
                }
                continue;
            }

            // When container is null, as on the bus path, every connected entry is a recipient.
            if (container == null || item != container)
            {
                try
                {
                    // A false return or an exception leaves the entry out of webSocketContainers,
                    // which marks it for removal.
                    if (item.Broadcast(bytes))
                    {
                        webSocketContainers.Add(item);    
                    }

                    _logger.LogWarning("Send to {CurrentUserId};{CurrentUserLogin};FromUser:{FromUserId};documentId:{DocumentId}",
                        currentUser?.Id, currentUser?.Login, fromUser?.Id, documentId);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "{CurrentUserLogin};FromUser:{FromUserId};documentId:{DocumentId};Error:{ExMessage}",
                        currentUser?.Login, fromUser?.Id, documentId, e.Message);
                }
            }
            else
            {
                _logger.LogWarning("Do not send self To {CurrentUserId}; {FromUserLogin};FromUser:{FromUserId};documentId:{DocumentId}",
                    currentUser?.Id, fromUser?.Login, fromUser?.Id, documentId);

                // The sender counts as kept even though nothing is sent to it.
                webSocketContainers.Add(item);
            }
        }

        // For example, with three entries, one disconnected and one failing, one entry is kept.
        // The counts then differ (3 versus 1), and the two lost entries are removed. RemoveAll
        // only touches snapshot members, so connections added after the snapshot survive.
        if (webSocketContainers.Count != snapshot.Count)
        {
            _logger.LogWarning("Connection changed from:{ListCount}; to:{ConnectedCount}",
                snapshot.Count, webSocketContainers.Count);
            lock (_sync)
            {
                if (_openDocuments.TryGetValue(documentId, out var current))
                {
                    current.RemoveAll(x => snapshot.Contains(x) && !webSocketContainers.Contains(x));
                }
            }
        }
    }

    /// <summary>
    /// Mapping happens under _sync because the list passed in may be the live one from the map.
    /// </summary>
    private List<UserShortDocumentNotification> MapToList(List<WebSocketContainer> list)
    {
        lock (_sync)
        {
            return list.Select(Map).ToList();
        }
    }

    /// <summary>
    /// An anonymous connection gets Id -1 and a name built from a fixed prefix plus the container
    /// Uid. For a known user, Uid is replaced with the container's Uid, so two connections of the
    /// same user appear as separate entries.
    /// </summary>
    private static UserShortDocumentNotification Map(WebSocketContainer x)
    {
        var user = x.User;
        if (user == null)
        {
            return new UserShortDocumentNotification
            {
                Id = -1,
                Name = "Анонимный " + x.Uid,
                Uid = x.Uid
            };
        }
        
        var ms = MapUser(user);
        ms.Uid = x.Uid;
        return ms;
    }

    /// <summary>
    /// Uid here is the invariant-culture string of Id, which Map then overwrites. The name prefers
    /// the contact's short name and falls back to Name.
    /// </summary>
    private static UserShortDocumentNotification MapUser(User xUser)
    {
        return new UserShortDocumentNotification
        {
            Uid = xUser.Id.ToString(CultureInfo.InvariantCulture),
            Id = xUser.Id,
            Name = xUser.Contact.GetShortName() ?? xUser.Name,
        };
    }
    
    /// <summary>
    /// Проверка прав доступа
    /// </summary>
    private long CheckRights(long documentId, string? documentUid, User? user, AccessType accessType)
    {
        // A link is checked first. An unknown LinkUid is denied at once, even for a user who could
        // pass the user check below.
        if (!string.IsNullOrEmpty(documentUid))
        {
            var link = _linkService.GetLink(documentUid);

            if (link == null)
            {
                throw new AccessDeniedException($"Invalid uid {documentUid}");
            }

            DocumentInfo? document = null;
            // The link's entity id replaces the id only when the id is 0 and the link targets a
            // document.
            if (documentId == 0 && link.EntityType == EntityTypes.Document)
            {
                documentId = link.EntityId;
            }

            // document may be null when no document has that id. It is passed to HasRightDocument
            // as is.
            document = _documentService
                .GetDocuments([documentId])
                .FirstOrDefault();

            // If the link does not grant access, control falls through to the user check below
            // rather than failing here.
            if (_documentService.HasRightDocument(link, document, accessType))
            {
                return documentId;
            }
        }

        // Without a user and without a granting link, access is always denied.
        if (user != null)
        {
            var exist = _documentService
                .HasRightsToDocuments(user, accessType, [documentId])
                .FastAny();

            if (exist)
            {
                return documentId;
            }

            throw new AccessDeniedException($@"User does not have access rights {documentId}");
        }

        throw new AccessDeniedException($@"User does not have access rights {documentId} {documentUid}");
    }

    /// <summary>
    /// Закрыли документ
    /// </summary>
    public void CloseDocument(WebSocketContainer? container, WsDocumentMessage documentMessage)
    {
        if (documentMessage == null)
        {
            throw new ArgumentNullException(nameof(documentMessage));
        }

        if (container == null)
        {
            throw new ArgumentNullException(nameof(container));
        }

        documentMessage.FromUser = Map(container);
        var documentId = documentMessage.DocumentId;
        var user = container.User;
        // Closing requires the same Read access as opening, so the id resolves the same way it did
        // on open.
        documentId = CheckRights(documentId, documentMessage.LinkUid, user, AccessType.Read);
        var list = new List<WebSocketContainer>(0);
        lock (_sync)
        {
            // The entry is dropped once its last connection leaves. list then stays as that empty
            // list, so nothing is sent.
            if (_openDocuments.ContainsKey(documentId))
            {
                list = _openDocuments[documentId];
                list.Remove(container);

                if (!list.FastAny())
                {
                    _openDocuments.Remove(documentId);
                }
            }
        }

        lock (_syncDocs)
        {
            if (_userDocuments.TryGetValue(container, out var keyValue))
            {
                keyValue.Remove(documentId);
            }
        }

        _logger.LogWarning("CloseDocument Count:{ListCount};From:{ContainerUserId}", list.Count, user?.Id);

        // Remaining openers get the updated user list, and the event is also published.
        if (list.FastAny())
        {
            var message = new WsDocumentMessage
            {
                LinkUid = documentMessage.LinkUid,
                DocumentId = documentId,
                Users = MapToList(list),
                FromUser = Map(container)
            };

            var bytes = GetBytes(WsMessageType.DocumentClosed, message);
            Send(container, list, bytes, documentId);
            Publish(WsMessageType.DocumentClosed, message);
        }
    }

    /// <summary>
    /// Document changed
    /// </summary>
    public void Changed(WebSocketContainer? container, WsDocumentMessage message)
    {
        if (container == null)
        {
            throw new ArgumentNullException(nameof(container));
        }

        if (message == null)
        {
            throw new ArgumentNullException(nameof(message));
        }

        message.FromUser = Map(container);
        var documentId = message.DocumentId;
        // The Notify access check also resolves a link to its document id, as in SendNotify.
        documentId = CheckRights(documentId, message.LinkUid, container.User, AccessType.Notify);
        var list = new List<WebSocketContainer>(0);
        lock (_sync)
        {
            if (_openDocuments.TryGetValue(documentId, out var keyValue))
            {
                list = keyValue;
            }
        }

        _logger.LogWarning("Changed {ListCount};{UserId}", list.Count, container.User?.Id);

        if (list.FastAny())
        {
            const WsMessageType chatMessageType = WsMessageType.DocumentChanged;
            // LinkUid, Base64 and Action are copied from the incoming message into the broadcast,
            // and the broadcast is published.
            SendMessageSubscribers(container, message, list, chatMessageType);
        }
    }

    /// <summary>
    /// Connection closed
    /// </summary>
    public void CloseConnection(WebSocketContainer? container)
    {
        if (container == null)
        {
            throw new ArgumentNullException(nameof(container));
        }

        _logger.LogWarning("Closed {ContainerUid};{UserId}", container.Uid, container.User?.Id);
        HashSet<long> documentIds;
        lock (_syncDocs)
        {
            // Remove takes the set out under the lock. A connection that never opened a document,
            // or was already dropped by Send, returns here.
            if (!_userDocuments.Remove(container, out var keyValue))
            {
                return;
            }
            documentIds = keyValue;
        }

        foreach (var documentId in documentIds)
        {
            // Returns a copy of the remaining openers, so the message below is built without
            // holding _sync.
            var chatContainers = RemoveFromDocument(documentId, container);

            if (chatContainers.FastAny())
            {
                // LinkUid is left null in this message, unlike in CloseDocument.
                var messageClosed = new WsDocumentMessage
                {
                    DocumentId = documentId,
                    FromUser = Map(container),
                    Users = MapToList(chatContainers),
                };

                const WsMessageType chatMessageType = WsMessageType.DocumentClosed;
                // Goes to the remaining openers and is published, once per document the connection
                // had open.
                SendMessageSubscribers(container, messageClosed, chatContainers, chatMessageType, true);
            }
        }

    }

    /// <summary>
    /// Removes the connection from one document, deletes the entry once it is empty, and returns a
    /// copy of whoever remains.
    /// </summary>
    private List<WebSocketContainer> RemoveFromDocument(long documentId, WebSocketContainer container)
    {
        lock (_sync)
        {
            if (!_openDocuments.TryGetValue(documentId, out var keyValue))
            {
                return new List<WebSocketContainer>(0);
            }

            keyValue.Remove(container);
            if (keyValue.Count == 0)
            {
                _openDocuments.Remove(documentId);
            }

            return keyValue.ToList();
        }
    }

    /// <inheritdoc />
    public void InterruptAccess(DocumentAccessChangedMessage message)
    {
        if (message == null)
        {
            throw new ArgumentNullException(nameof(message));
        }
            
        var containers = new List<WebSocketContainer>();
        lock (_sync)
        {
            // Picks only the target user's connections. The other openers of the document receive
            // nothing.
            if (_openDocuments.TryGetValue(message.DocumentId, out var keyValue))
            {
                containers = keyValue
                    .Where(x => x.User?.Id == message.UserId)
                    .ToList();
            }
        }

        // The case of no matching connection is logged at information level and is not treated as
        // an error.
        if (!containers.FastAny())
        {
            _logger.LogInformation(
                "Активная редакторская сессия для прерывания не найдена. DocumentId={DocumentId}; UserId={UserId}; CorrelationId={CorrelationId}",
                message.DocumentId,
                message.UserId,
                message.CorrelationId);
            return;
        }

        // Carries the target user, change type and correlation id. FromUser and Users stay unset.
        var messageDocument = new WsDocumentMessage
        {
            DocumentId = message.DocumentId,
            TargetUserId = message.UserId,
            AccessChangeType = message.ChangeType,
            CorrelationId = message.CorrelationId
        };
        var bytes = GetBytes(WsMessageType.DocumentAccessChanged, messageDocument);

        foreach (var container in containers)
        {
            try
            {
                // The return value of Broadcast is ignored, and the containers stay registered in
                // both maps.
                if (container.IsConnected)
                {
                    container.Broadcast(bytes);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(
                    e,
                    "Ошибка отправки события прерывания редакторской сессии. DocumentId={DocumentId}; UserId={UserId}; CorrelationId={CorrelationId}",
                    message.DocumentId,
                    message.UserId,
                    message.CorrelationId);
            }
        }

        _logger.LogInformation(
            "Событие прерывания редакторской сессии отправлено без удаления сессии из реестра. DocumentId={DocumentId}; UserId={UserId}; Connections={Connections}; CorrelationId={CorrelationId}",
            message.DocumentId,
            message.UserId,
            containers.Count,
            message.CorrelationId);
    }

    /// <summary>
    /// Notify from PubSub
    /// </summary>
    public void Notify(WssDocumentNotificationMessage? message)
    {
        // A null message is ignored silently rather than throwing.
        if (message == null)
        {
            return;
        }

        // Skips events this instance published itself, because they were already delivered
        // locally.
        if (message.Server == _serverName)
        {
            return;
        }

        var documentId = message.DocumentMessage.DocumentId;
        var list = new List<WebSocketContainer>(0);
        lock (_sync)
        {
            if (_openDocuments.TryGetValue(documentId, out var keyValue))
            {
                list = keyValue;
            }
        }

        if (list.FastAny())
        {
            // A null container sends to every connected local opener, and false prevents
            // publishing again.
            SendMessageSubscribers(null, message.DocumentMessage, list, message.Type, false);
        }
    }
}
