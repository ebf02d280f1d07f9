using Storage.Server.Contracts;

namespace Storage.Server.Controllers.Controllers.UserAccessExcludes;

/// <summary>
/// Entities of one type to exclude from the current user's access, to check or to restore.
/// </summary>
public sealed class UserAccessExcludesRequest
{
    /// <summary>
    /// Ids of the entities.
    /// </summary>
    public List<long> EntityIds { get; set; }

    /// <summary>
    /// Type shared by the entities.
    /// </summary>
    public EntityTypes EntityTypes { get; set; }
}
