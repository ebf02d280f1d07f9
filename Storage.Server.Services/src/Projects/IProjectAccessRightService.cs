using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.Projects;

/// <summary>
/// Checks a user's read or write rights on projects and on entities that belong to a project.
/// </summary>
public interface IProjectAccessRightService
{
    /// <summary>
    /// Checks the project and, for a group, every parent up the chain; throws AccessDenied otherwise.
    /// </summary>
    Project CheckDeepRights(User user, long projectId, AccessType accessType = AccessType.Write);

    /// <summary>
    /// Returns the project when the user has the access; throws AccessDenied otherwise.
    /// </summary>
    Project CheckRights(User user, long projectId, AccessType accessType = AccessType.Read, bool bypassCache = false);

    /// <summary>
    /// Whether the user has the access to the project, or to the project of the sprint.
    /// </summary>
    bool HasRightToEntity(long id, EntityTypes entityType, User user, AccessType accessType = AccessType.Read);

    /// <summary>
    /// The project when the user has the access, otherwise null.
    /// </summary>
    Project? HasRights(User user, long projectId, AccessType accessType, bool bypassCache = false);

    /// <summary>
    /// The projects of the list that the user has the access to.
    /// </summary>
    ICollection<Project> HasRights(User user, ICollection<long> projectIds, AccessType accessType, bool silent = false);

    /// <summary>
    /// Throws NotFound when a project the user does not own lacks the access.
    /// </summary>
    void HasRights(User user, ICollection<Project> founds, AccessType accessType);
}
