/*
 * Sharing request: entity ids of one EntityTypes value, the user and role ids that receive an
 * AccessType, the sending User, Recursive and Notify flags, and an ApiContext.
 * GetNotificationUserIds expands this request into recipients.
 */
using Storage.Server.Contracts.CommonServices;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Messages;

public sealed class ShareEntityRequest
{
    public List<long> Ids { get; set; }

    public List<long> UserIds { get; set; }

    public List<long> RoleIds { get; set; }

    public AccessType Type { get; set; }

    public User User { get; set; }

    public EntityTypes EntityType { get; set; }

    public bool Recursive { get; set; }

    public bool Notify { get; set; }

    public ApiContext ApiContext { get; set; }
}
