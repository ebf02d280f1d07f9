// Stand-in for the outside library R7.Dialogs.Service (dialogs-service client); see R7.Dialogs.Service.csproj.
namespace R7.Dialogs.Service.Models;

public sealed class ChatModel
{
    public long Id { get; set; }

    public ChatType Type { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    public long OwnerId { get; set; }

    public DateTime CreatedAt { get; set; }

    public int MembersCount { get; set; }

    public MessageModel LastMessage { get; set; }

    public int UnreadCount { get; set; }

    public bool Muted { get; set; }

    public bool Pinned { get; set; }

    public bool Archived { get; set; }

    public string Draft { get; set; }

    public long? UploadFolderId { get; set; }
}

public sealed class MemberModel
{
    public long UserId { get; set; }

    public string Name { get; set; }

    public MemberRole Role { get; set; }

    public DateTime JoinedAt { get; set; }

    public long? LastReadMessageId { get; set; }
}

public sealed class AttachmentModel
{
    public long? DocumentId { get; set; }

    public string Name { get; set; }

    public string MimeType { get; set; }

    public long Size { get; set; }

    public string Url { get; set; }

    public MediaKind Kind { get; set; }
}

public sealed class ReactionModel
{
    public string Emoji { get; set; }

    public int Count { get; set; }

    public List<long> UserIds { get; set; } = new();
}

public sealed class MessageModel
{
    public long Id { get; set; }

    public long ChatId { get; set; }

    public long SenderId { get; set; }

    public string SenderName { get; set; }

    public string Text { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime? EditedAt { get; set; }

    public long? ReplyToId { get; set; }

    public long? TopicId { get; set; }

    public bool IsTopic { get; set; }

    public long? ForwardedFromId { get; set; }

    public bool Pinned { get; set; }

    public bool FromWebhook { get; set; }

    public List<AttachmentModel> Attachments { get; set; } = new();

    public List<ReactionModel> Reactions { get; set; } = new();
}

public sealed class MessagesPage
{
    public List<MessageModel> Items { get; set; } = new();

    public bool HasMore { get; set; }
}

public sealed class ReaderModel
{
    public long UserId { get; set; }

    public string Name { get; set; }
}

public sealed class MediaSummary
{
    public int Files { get; set; }

    public int Photos { get; set; }

    public int Videos { get; set; }

    public int Audio { get; set; }

    public int Links { get; set; }
}

public sealed class MediaItem
{
    public long MessageId { get; set; }

    public long SenderId { get; set; }

    public DateTime CreatedAt { get; set; }

    public AttachmentModel Attachment { get; set; }
}

public enum CallState
{
    Ringing = 0,
    Active = 1,
    Ended = 2,
    Declined = 3
}

public sealed class CallConnection
{
    public long CallId { get; set; }

    public long ChatId { get; set; }

    public string Room { get; set; }

    /// <summary>Token the participant joins the room with.</summary>
    public string Token { get; set; }

    public string Url { get; set; }

    public bool Video { get; set; }

    public string ParticipantName { get; set; }
}

public sealed class CallHistoryItem
{
    public long CallId { get; set; }

    public long ChatId { get; set; }

    public long InitiatorId { get; set; }

    public CallState State { get; set; }

    public bool Video { get; set; }

    public DateTime StartedAt { get; set; }

    public DateTime? EndedAt { get; set; }

    public List<long> ParticipantIds { get; set; } = new();
}

public sealed class GuestLink
{
    public string Code { get; set; }

    public string Url { get; set; }

    public DateTime ExpiresAt { get; set; }
}

public sealed class RecordingModel
{
    public long Id { get; set; }

    public long ChatId { get; set; }

    public long StartedBy { get; set; }

    public DateTime StartedAt { get; set; }

    public DateTime? StoppedAt { get; set; }
}

public sealed class LinkPreview
{
    public string Url { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    public string ImageUrl { get; set; }

    public string SiteName { get; set; }
}

public sealed class WebhookModel
{
    public long Id { get; set; }

    public long ChatId { get; set; }

    public string Name { get; set; }

    public string Url { get; set; }

    /// <summary>Secret part of the incoming address (POST api/v1/dialogs/hooks/{token}).</summary>
    public string Token { get; set; }

    public long CreatedBy { get; set; }

    public DateTime CreatedAt { get; set; }

    public List<BotCommand> Commands { get; set; } = new();
}
