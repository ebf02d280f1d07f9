using System;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.ChatServer.Contracts;
using Storage.Server.ChatServer.Services.Entities;
using Storage.Server.Contracts.Chat.Entities;

namespace Storage.Server.ChatServer.Services;

/// <summary>
/// TCP chat protocol. Requests are <see cref="ChatRequestMessage"/> JSON: the first one of a
/// connection carries Auth with a token the program issued, later ones carry MessageRequest, which
/// is handed to the connection of the recipient Jid (To). Replies and deliveries are
/// <see cref="CommonChatMessage"/> JSON whose RequestId repeats the request's Id.
/// </summary>
public sealed class MessageProcessingService : IMessageProcessingService
{
    private readonly ITcpClientRegistry _clientRegistry;
    private readonly ILogger _logger;

    public MessageProcessingService(ITcpClientRegistry clientRegistry, ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(loggerFactory);

        _clientRegistry = clientRegistry;
        _logger = loggerFactory.CreateLogger<MessageProcessingService>();
    }

    /// <inheritdoc />
    public ProcessingResponse Process(byte[] bytes, TcpChatClientContainer? from)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        ChatRequestMessage? request;
        try
        {
            // Any trailing zero bytes are trimmed before the text is parsed.
            var text = Encoding.UTF8.GetString(bytes).TrimEnd('\0');
            request = JsonConvert.DeserializeObject<ChatRequestMessage>(text);
            if (from == null && request != null && string.IsNullOrEmpty(request.Auth?.Token))
            {
                // TcpChatClient sends its auth in the reply envelope: {"RequestId", "Type": Auth, "Auth": {"ClientToken"}}.
                var common = JsonConvert.DeserializeObject<CommonChatMessage>(text);
                if (common?.Type == ChatMessageType.Auth && !string.IsNullOrEmpty(common.Auth?.ClientToken))
                {
                    request.Id ??= common.RequestId;
                    request.Auth = new AuthRequestMessage { Id = common.RequestId, Token = common.Auth.ClientToken };
                }
            }
        }
        catch (JsonException e)
        {
            _logger.LogError(e, "{ExMessage}", e.Message);
            request = null;
        }

        if (request == null)
        {
            return Reply(null, ChatMessageType.BadRequest, "Wrong format");
        }

        // Before authentication only an auth request is taken. The token is handed back for the
        // registry to check; the Unauthorized reply is what the server sends if the registry
        // refuses it (on success the server answers Ok itself).
        if (from == null)
        {
            if (string.IsNullOrEmpty(request.Auth?.Token))
            {
                return Reply(request.Id, ChatMessageType.Unauthorized, "Auth token required");
            }

            var result = Reply(request.Id, ChatMessageType.Unauthorized, "Invalid token");
            result.Token = request.Auth.Token;
            return result;
        }

        if (request.MessageRequest != null)
        {
            return Deliver(request.Id, request.MessageRequest, from);
        }

        // A repeated auth on a registered connection is simply confirmed.
        if (request.Auth != null)
        {
            return Reply(request.Id, ChatMessageType.Ok, null);
        }

        return Reply(request.Id, ChatMessageType.BadRequest, "Empty request");
    }

    private ProcessingResponse Deliver(string? requestId, ChatMessageRequest messageRequest, TcpChatClientContainer from)
    {
        if (string.IsNullOrEmpty(messageRequest.To))
        {
            return Reply(requestId, ChatMessageType.BadRequest, "Recipient (To) is required");
        }

        var recipient = _clientRegistry.Get(messageRequest.To);
        if (recipient == null || !recipient.Connected)
        {
            return Reply(requestId, ChatMessageType.NotAccept, "Recipient is not connected");
        }

        // The sender is the authenticated user of the connection, whatever From the client wrote.
        var delivery = new ReceiveChatMessage
        {
            RequestId = requestId,
            Type = ChatMessageType.Receive,
            Message = new ContentChatMessage
            {
                ChatId = messageRequest.ChatId,
                FromJid = from.User.Jid,
                Text = messageRequest.Text,
                Date = DateTime.UtcNow,
                Type = ChatContentType.Text,
                Status = ChatMessageStatus.Default,
                InternalId = requestId ?? Guid.NewGuid().ToString(),
            },
        };

        try
        {
            recipient.Broadcast(GetBytes(delivery));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Delivery to {To} failed: {ExMessage}", messageRequest.To, e.Message);
            return Reply(requestId, ChatMessageType.InternalServerError, "Delivery failed");
        }

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Message {RequestId} of chat {ChatId} from {From} to {To}",
                requestId, messageRequest.ChatId, from.User.Jid, messageRequest.To);
        }

        return Reply(requestId, ChatMessageType.Received, null);
    }

    private static ProcessingResponse Reply(string? requestId, ChatMessageType type, string? error)
    {
        var message = new CommonChatMessage
        {
            RequestId = requestId,
            Type = type,
            Error = error == null ? null : new ErrorChatMessage { Error = error },
        };

        return new ProcessingResponse { Id = requestId, Bytes = GetBytes(message) };
    }

    private static byte[] GetBytes(CommonChatMessage message)
    {
        return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
    }
}
