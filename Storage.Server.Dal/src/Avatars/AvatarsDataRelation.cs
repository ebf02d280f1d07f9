using Storage.Server.Contracts.Chat.V2.Users;

namespace Storage.Server.Dal.Avatars;

/// <summary>
/// Link of a stored avatar picture to an entity ("ChatAvatarRelations").
/// </summary>
public sealed class AvatarsDataRelation
{
    public long AvatarId { get; set; }

    public long EntityId { get; set; }

    public AvatarType Type { get; set; }
}
