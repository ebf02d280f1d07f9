using Storage.Server.Contracts.Chat.V2.Users;

namespace Storage.Server.Dal.Avatars;

/// <summary>
/// An avatar picture to store in "ChatAvatars".
/// </summary>
public sealed class AvatarsData
{
    public long EntityId { get; set; }

    public AvatarType Type { get; set; }

    public string FileName { get; set; }

    public string ExternalId { get; set; }

    public string MimeType { get; set; }

    public long FileSize { get; set; }

    public string Json { get; set; }
}
