using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;

namespace Storage.Server.Services.AccessRights;

public interface IAccessRightsService
{
    /// <summary>
    /// Unlike the other HasRights overloads, this one takes all its inputs in one request object
    /// and returns a list of ids.
    /// </summary>
    List<long> HasRights(CheckRightsRequest request);
    /// <summary>
    /// accessType defaults to null, which leaves the access type unspecified.
    /// </summary>
    List<long> GetRightIds(User user, EntityTypes types, AccessType? accessType = null);

    /// <summary>
    /// Returns a map of entity id -> all user ids that have (any) access rights on that entity.
    /// </summary>
    Task<Dictionary<long, List<long>>> GetUsersAccessRights(ICollection<long> entityIds, EntityTypes types);

    List<AccessRight> GetRights(long entityId, EntityTypes types);
    AccessRightResponse GetShared(User user, EntityTypes types);

    Task<AccessRightResponse> GetRightsAsync(User user, EntityTypes types);

    /// <summary>
    /// context defaults to null, so callers outside a session may omit it; the result is keyed by
    /// entity id.
    /// </summary>
    Task<Dictionary<long, AccessRight>> GetRightsAsync(
        List<long> ids,
        User user,
        EntityTypes types,
        ISessionContext context = null);

    Dictionary<long, AccessRight> GetRights(ICollection<long> ids, User user, EntityTypes types, AccessType type);

    bool HasRights(long id, User user, EntityTypes types, AccessType type);

    List<long> HasRights(ICollection<long> ids, User user, EntityTypes types, AccessType type);

    /// <summary>
    /// Should be triggered when add a new task that already have comments, linked files, tasks and etc...
    /// </summary>
    void AddRoles(ICollection<long> ids, ICollection<long> roleIds,
        EntityTypes entityType, AccessType accessType, long? ownerId = null);

    /// <summary>
    /// Should be triggered when add a new task that already have comments, linked files, tasks and etc...
    /// </summary>
    void AddUsers(ICollection<long> ids, ICollection<long> userIds,
        EntityTypes entityType, AccessType accessType, long? ownerId = null);

    /// <summary>
    /// Granting takes an access type and the acting user; revoking takes neither.
    /// </summary>
    void GrantRoleAccessToEntity(ICollection<long> roleIds, EntityTypes entityType, long entityId, AccessType accessType, User user);
    void RevokeRoleAccessToEntity(ICollection<long> roleIds, EntityTypes entityType, long entityId);

    void GrantUserAccessToEntity(ICollection<long> userIds, EntityTypes entityType, long entityId, AccessType accessType, User user);
    void RevokeUserAccessToEntity(ICollection<long> userIds, EntityTypes entityType, long entityId);

    bool DeleteEntityAccessRights(EntityTypes entityType, ICollection<long> entityIds);

    void ClearCache();
}
