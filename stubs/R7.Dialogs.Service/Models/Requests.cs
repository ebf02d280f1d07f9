// Stand-in for the outside library R7.Dialogs.Service (dialogs-service client); see R7.Dialogs.Service.csproj.
namespace R7.Dialogs.Service.Models;

public enum ChatType
{
    Direct = 0,
    Group = 1,
    Channel = 2,
    Saved = 3
}

public enum MemberRole
{
    Member = 0,
    Admin = 1,
    Owner = 2
}

public enum MediaKind
{
    File = 0,
    Photo = 1,
    Video = 2,
    Audio = 3,
    Link = 4
}

public sealed class CreateChatRequest
{
    public ChatType Type { get; set; } = ChatType.Group;

    public string Title { get; set; }

    public string Description { get; set; }

    /// <summary>Other members; the creator is added as owner.</summary>
    public List<long> MemberIds { get; set; } = new();
}

public sealed class UpdateChatRequest
{
    public string Title { get; set; }

    public string Description { get; set; }
}

public sealed class MembersRequest
{
    public List<long> UserIds { get; set; } = new();
}

public sealed class MemberRoleRequest
{
    public MemberRole Role { get; set; }
}

public sealed class MemberSettingsRequest
{
    public bool? Muted { get; set; }

    public bool? Pinned { get; set; }

    public bool? Archived { get; set; }
}

public sealed class ReadRequest
{
    /// <summary>Last message read; null marks the whole chat as read.</summary>
    public long? MessageId { get; set; }
}

public sealed class DeliveredRequest
{
    public long ChatId { get; set; }

    public long MessageId { get; set; }
}

public sealed class MessagesQuery
{
    public long? BeforeId { get; set; }

    public long? AfterId { get; set; }

    public long? TopicId { get; set; }

    public string Search { get; set; }

    public int Limit { get; set; } = 50;
}

public sealed class AttachmentRequest
{
    public long? DocumentId { get; set; }

    public string Name { get; set; }

    public string MimeType { get; set; }

    public long Size { get; set; }

    public string Url { get; set; }
}

public sealed class SendMessageRequest
{
    public string Text { get; set; }

    public long? ReplyToId { get; set; }

    public long? TopicId { get; set; }

    public List<AttachmentRequest> Attachments { get; set; } = new();
}

public sealed class EditMessageRequest
{
    public string Text { get; set; }
}

public sealed class DeleteMessagesRequest
{
    public List<long> MessageIds { get; set; } = new();
}

public sealed class ForwardMessagesRequest
{
    public long ToChatId { get; set; }

    public List<long> MessageIds { get; set; } = new();

    public string Comment { get; set; }
}

public sealed class ReactionRequest
{
    public string Emoji { get; set; }
}

public sealed class DraftRequest
{
    public string Text { get; set; }

    public long? ReplyToId { get; set; }
}

public sealed class MediaQuery
{
    public MediaKind? Kind { get; set; }

    public long? BeforeId { get; set; }

    public int Limit { get; set; } = 50;
}

public sealed class CreateTopicRequest
{
    public string Title { get; set; }
}

public sealed class CallRequest
{
    public bool Video { get; set; }
}

public sealed class CallInviteRequest
{
    public List<long> UserIds { get; set; } = new();
}

public sealed class GuestJoinRequest
{
    public string Name { get; set; }
}

public sealed class BotCommand
{
    public string Command { get; set; }

    public string Description { get; set; }
}

public sealed class WebhookRequest
{
    public string Name { get; set; }

    /// <summary>Address the chat's messages addressed to the bot are posted to; null for an incoming-only hook.</summary>
    public string Url { get; set; }

    public List<BotCommand> Commands { get; set; } = new();
}

public sealed class WebhookMessageRequest
{
    public string Text { get; set; }

    public List<AttachmentRequest> Attachments { get; set; } = new();
}
