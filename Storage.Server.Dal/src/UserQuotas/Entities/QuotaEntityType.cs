using Storage.Server.Contracts;

namespace Storage.Server.Dal.UserQuotas.Entities;

/// <summary>
/// Kinds of entity a quota is linked to, as QuotaEntityRelations."EntityType" stores them; the same
/// numbers as the EntityTypes that the quota relations repository writes and joins by.
/// </summary>
public enum QuotaEntityType
{
    /// <summary> A user (joined to Users) </summary>
    User = (int)EntityTypes.User,

    /// <summary> A role (joined to Roles) </summary>
    Role = (int)EntityTypes.Role,

    /// <summary> A directory with its own quota (joined to DocumentDirectories) </summary>
    Directory = (int)EntityTypes.Document,

    /// <summary> A room, a shared directory with its own quota (joined to DocumentDirectories) </summary>
    SharedDirectory = (int)EntityTypes.RoomMember
}
