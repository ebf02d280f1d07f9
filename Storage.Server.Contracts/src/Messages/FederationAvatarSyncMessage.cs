/*
 * Identifies one avatar by a server id, a user Guid and an avatar key string.
 */
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages;

public sealed class FederationAvatarSyncMessage
{
    public long       ServerId  { get; set; }
    public Guid       UserUid   { get; set; }
    public string     AvatarKey { get; set; }
}
