// Stand-in for the outside library R7.Dialogs.Service (dialogs-service client); see R7.Dialogs.Service.csproj.
using R7.Dialogs.Service.Models;

namespace R7.Dialogs.Service.Services;

/// <summary>
/// The state of the in-process dialogs service: chats with their members, messages, calls,
/// recordings and webhooks. One instance for the program (register as a singleton); every
/// access goes through <see cref="Lock"/>.
/// </summary>
public sealed class DialogsStore
{
    internal readonly object Lock = new();
    internal readonly Dictionary<long, ChatEntry> Chats = new();
    internal readonly Dictionary<long, MessageEntry> Messages = new();
    internal readonly Dictionary<long, CallEntry> Calls = new();
    internal readonly Dictionary<long, RecordingEntry> Recordings = new();
    internal readonly Dictionary<long, WebhookEntry> Webhooks = new();
    internal readonly Dictionary<long, string> UserNames = new();
    private long _lastId;

    internal long NextId() => Interlocked.Increment(ref _lastId);

    internal void Remember(DialogsUser user)
    {
        if (user != null && !string.IsNullOrWhiteSpace(user.Name))
            UserNames[user.Id] = user.Name;
    }

    internal string NameOf(long userId) => UserNames.TryGetValue(userId, out var name) ? name : null;

    /// <summary>The chat, if it exists and the user is one of its members; otherwise 404 or 403.</summary>
    internal ChatEntry ChatOfMember(long chatId, DialogsUser user)
    {
        if (user == null)
            throw DialogsServiceException.Forbidden("Sign-in required");
        if (!Chats.TryGetValue(chatId, out var chat) || chat.Deleted)
            throw DialogsServiceException.NotFound("Chat " + chatId);
        if (!chat.Members.ContainsKey(user.Id))
            throw DialogsServiceException.Forbidden("Not a member of chat " + chatId);
        return chat;
    }

    /// <summary>The message, if it exists in a chat the user is a member of.</summary>
    internal MessageEntry MessageOfMember(long messageId, DialogsUser user, out ChatEntry chat)
    {
        if (!Messages.TryGetValue(messageId, out var message) || message.Deleted)
            throw DialogsServiceException.NotFound("Message " + messageId);
        chat = ChatOfMember(message.ChatId, user);
        return message;
    }

    internal static void RequireAdmin(ChatEntry chat, long userId)
    {
        if (!chat.Members.TryGetValue(userId, out var member) || member.Role == MemberRole.Member)
            throw DialogsServiceException.Forbidden("Only chat owners and admins may do this");
    }

    internal MessageEntry AddMessage(ChatEntry chat, long senderId, string senderName, string text,
        IEnumerable<AttachmentRequest> attachments, long? replyToId = null, long? topicId = null,
        bool isTopic = false, long? forwardedFromId = null, bool fromWebhook = false)
    {
        var message = new MessageEntry
        {
            Id = NextId(),
            ChatId = chat.Id,
            SenderId = senderId,
            SenderName = senderName,
            Text = text,
            CreatedAt = DateTime.UtcNow,
            ReplyToId = replyToId,
            TopicId = topicId,
            IsTopic = isTopic,
            ForwardedFromId = forwardedFromId,
            FromWebhook = fromWebhook,
            Attachments = (attachments ?? Enumerable.Empty<AttachmentRequest>())
                .Where(x => x != null)
                .Select(x => new AttachmentModel
                {
                    DocumentId = x.DocumentId,
                    Name = x.Name,
                    MimeType = x.MimeType,
                    Size = x.Size,
                    Url = x.Url,
                    Kind = KindOf(x)
                })
                .ToList()
        };
        Messages[message.Id] = message;
        chat.LastMessageId = message.Id;
        if (chat.Members.TryGetValue(senderId, out var sender))
            sender.LastReadMessageId = message.Id;
        return message;
    }

    internal static MediaKind KindOf(AttachmentRequest attachment)
    {
        var mime = attachment.MimeType ?? string.Empty;
        if (mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return MediaKind.Photo;
        if (mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase)) return MediaKind.Video;
        if (mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)) return MediaKind.Audio;
        if (attachment.DocumentId == null && !string.IsNullOrWhiteSpace(attachment.Url)) return MediaKind.Link;
        return MediaKind.File;
    }

    internal IEnumerable<MessageEntry> MessagesOf(long chatId) =>
        Messages.Values.Where(x => x.ChatId == chatId && !x.Deleted);

    internal MessageModel Map(MessageEntry message) => new()
    {
        Id = message.Id,
        ChatId = message.ChatId,
        SenderId = message.SenderId,
        SenderName = message.SenderName ?? NameOf(message.SenderId),
        Text = message.Text,
        CreatedAt = message.CreatedAt,
        EditedAt = message.EditedAt,
        ReplyToId = message.ReplyToId,
        TopicId = message.TopicId,
        IsTopic = message.IsTopic,
        ForwardedFromId = message.ForwardedFromId,
        Pinned = message.Pinned,
        FromWebhook = message.FromWebhook,
        Attachments = message.Attachments.ToList(),
        Reactions = message.Reactions
            .Where(x => x.Value.Count > 0)
            .Select(x => new ReactionModel { Emoji = x.Key, Count = x.Value.Count, UserIds = x.Value.OrderBy(id => id).ToList() })
            .ToList()
    };

    internal ChatModel Map(ChatEntry chat, long userId)
    {
        chat.Members.TryGetValue(userId, out var member);
        var lastRead = member?.LastReadMessageId ?? 0;
        MessageEntry last = chat.LastMessageId.HasValue && Messages.TryGetValue(chat.LastMessageId.Value, out var m) && !m.Deleted
            ? m
            : MessagesOf(chat.Id).OrderByDescending(x => x.Id).FirstOrDefault();
        return new ChatModel
        {
            Id = chat.Id,
            Type = chat.Type,
            Title = chat.Title,
            Description = chat.Description,
            OwnerId = chat.OwnerId,
            CreatedAt = chat.CreatedAt,
            MembersCount = chat.Members.Count,
            LastMessage = last == null ? null : Map(last),
            UnreadCount = MessagesOf(chat.Id).Count(x => x.Id > lastRead && x.SenderId != userId),
            Muted = member?.Muted ?? false,
            Pinned = member?.Pinned ?? false,
            Archived = member?.Archived ?? false,
            Draft = member?.Draft,
            UploadFolderId = chat.UploadFolderId
        };
    }
}

internal sealed class ChatEntry
{
    public long Id;
    public ChatType Type;
    public string Title;
    public string Description;
    public long OwnerId;
    public DateTime CreatedAt;
    public bool Deleted;
    public long? LastMessageId;
    public long? UploadFolderId;
    public DateTime? LastTypingAt;
    public long? LastTypingUserId;
    public readonly Dictionary<long, MemberEntry> Members = new();
}

internal sealed class MemberEntry
{
    public long UserId;
    public MemberRole Role;
    public DateTime JoinedAt;
    public long? LastReadMessageId;
    public long? LastDeliveredMessageId;
    public bool Muted;
    public bool Pinned;
    public bool Archived;
    public string Draft;
    public long? DraftReplyToId;
}

internal sealed class MessageEntry
{
    public long Id;
    public long ChatId;
    public long SenderId;
    public string SenderName;
    public string Text;
    public DateTime CreatedAt;
    public DateTime? EditedAt;
    public long? ReplyToId;
    public long? TopicId;
    public bool IsTopic;
    public long? ForwardedFromId;
    public bool Pinned;
    public bool Deleted;
    public bool FromWebhook;
    public List<AttachmentModel> Attachments = new();
    public readonly Dictionary<string, HashSet<long>> Reactions = new(StringComparer.Ordinal);
}

internal sealed class CallEntry
{
    public long Id;
    public long ChatId;
    public long InitiatorId;
    public bool Video;
    public CallState State;
    public DateTime StartedAt;
    public DateTime? EndedAt;
    public readonly HashSet<long> Participants = new();
    public readonly HashSet<long> Invited = new();
    public readonly Dictionary<string, DateTime> GuestCodes = new(StringComparer.Ordinal);
}

internal sealed class RecordingEntry
{
    public long Id;
    public long ChatId;
    public long StartedBy;
    public DateTime StartedAt;
    public DateTime? StoppedAt;
}

internal sealed class WebhookEntry
{
    public long Id;
    public long ChatId;
    public string Name;
    public string Url;
    public string Token;
    public long CreatedBy;
    public DateTime CreatedAt;
    public List<BotCommand> Commands = new();
}
