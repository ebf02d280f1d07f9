/*
 * Decides whether a user may reach a project, either returning the project or throwing
 * ApiException. The single-project HasRights does the core work: it loads the project, lets its
 * owner through, otherwise asks the access rights service, and keeps granted answers in a
 * per-instance cache keyed by user, project and access type. CheckRights and CheckDeepRights wrap
 * it to throw on denial, and HasRightToEntity first maps a sprint to its project. The collection
 * overloads load many projects at once and check the non-owned ones in a single rights call.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Projects;

namespace Storage.Server.Services.Impl.Projects;

public sealed class ProjectAccessRightService(IAccessRightsService accessRightsService, IProjectRepository projectRepository, IProjectSprintRepository projectSprintRepository)
  : IProjectAccessRightService, IDisposable
{
    private readonly IAccessRightsService _accessRightsService = accessRightsService;
    private readonly IProjectRepository _projectRepository = projectRepository;
    private readonly IProjectSprintRepository _projectSprintRepository = projectSprintRepository;
    /// <summary>
    /// Holds Project objects under keys of the form userId_projectId_accessType. Only granted
    /// checks are stored, so a denial is never remembered.
    /// </summary>
    private readonly Cache<string, Project> _projectRightCache = new(30);

    /// <summary>
    /// Uses the batch repository call with a one-element list and returns null when no row matches.
    /// </summary>
    private Project? GetProject(long projectId) {

        List<long> projectIds = [projectId];
        return _projectRepository.GetByIds(projectIds).FirstOrDefault();
    }

    /// <summary>
    /// For a subproject the returned value is the topmost ancestor the loop reached, not the
    /// project with projectId; for any other type it is the requested project itself. Access
    /// defaults to Write here, while CheckRights defaults to Read.
    /// </summary>
    public Project CheckDeepRights(User user, long projectId, AccessType accessType = AccessType.Write)
    {
        // A missing project throws NotFound from HasRights before the AccessDenied below can be
        // reached.
        Project? project = HasRights(user, projectId, accessType);
        if (project == null)
        {
            throw new ApiException(ApiStatusCode.AccessDenied, $"User does not have rights to project {projectId}");
        }

        // For subprojects, the loop walks up through every parent and needs the same access on each
        // one. It stops at the first project with no ParentId. A cycle in the parent chain would
        // never end.
        if (project.Type == ProjectType.SubProject)
        {
            while (project.ParentId != null)
            {
                long parentId = project.ParentId.Value;
                project = HasRights(user, parentId, accessType)
                    ?? throw new ApiException(ApiStatusCode.AccessDenied, $"User does not have rights to project {parentId}");
            }
        }

        return project;
    }

    /// <summary>
    /// bypassCache only skips the lookup, and a granted result is still written back into the
    /// cache.
    /// </summary>
    public Project CheckRights(User user, long projectId, AccessType accessType = AccessType.Read, bool bypassCache = false)
    {
        Project? project = HasRights(user, projectId, accessType, bypassCache);
        if (project == null)
        {
            throw new ApiException(ApiStatusCode.AccessDenied, $"User does not have rights to project {projectId}");
        }

        return project;
    }

    /// <summary>
    /// Only Project and Sprint are handled, and any other entity type yields false. A missing
    /// sprint yields false, but a sprint whose project is missing throws NotFound from HasRights.
    /// </summary>
    public bool HasRightToEntity(long id, EntityTypes entityType, User user, AccessType accessType = AccessType.Read)
    {
        bool foundRights = false;

        switch (entityType)
        {
            case EntityTypes.Project:
                foundRights = HasRights(user, id, accessType) != null;
                break;

            case EntityTypes.Sprint:
                ProjectSprint? projectSprint = _projectSprintRepository.GetById(id);
                if (projectSprint == null)
                {
                    return false;
                }

                foundRights = HasRights(user, projectSprint.ProjectId, accessType) != null;
                break;
        }

        return foundRights;
    }

    public Project? HasRights(User user, long projectId, AccessType accessType, bool bypassCache = false)
    {
        ArgumentNullException.ThrowIfNull(user);

        // Example: user 5 checking project 12 for Write gives the key "5_12_Write", so each access
        // type is cached on its own.
        string cacheKey = $"{user.Id}_{projectId}_{accessType}";
        if (!bypassCache)
        {
            Project? cacheProject = _projectRightCache[cacheKey];
            if (cacheProject != null)
            {
                return cacheProject;
            }
        }

        Project? project;
        project = GetProject(projectId);
        if (project == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Project not found {projectId}");
        }

        // The owner passes without a query to the rights service.
        if (project.OwnerId == user.Id)
        {
            _projectRightCache.SetValue(cacheKey, project, 560);
            return project;
        }

        // Any returned entry counts as a grant. An empty result returns null and is not cached, so
        // a right added later counts on the next call.
        Dictionary<long, AccessRight> rights = _accessRightsService.GetRights([projectId], user, EntityTypes.Project, accessType);
        if (rights.FastAny())
        {
            _projectRightCache.SetValue(cacheKey, project, 30);
            return project;
        }

        return null;
    }

    /// <summary>
    /// With silent set, projects the user cannot reach are dropped from the result. Otherwise the
    /// void overload throws if any loaded, non-owned project lacks rights.
    /// </summary>
    public ICollection<Project> HasRights(User user, ICollection<long> projectIds, AccessType accessType, bool silent = false)
    {
        ArgumentNullException.ThrowIfNull(projectIds);
        ArgumentNullException.ThrowIfNull(user);

        List<Project> founds = new(projectIds.Count);

        if (silent)
        {
            // Ids the repository does not return are left out of the result in both branches.
            List<Project> db = _projectRepository.GetByIds(projectIds);
            List<Project> needsRightsCheck = new(projectIds.Count);
            foreach (Project project in db)
            {
                if (project.OwnerId == user.Id)
                    founds.Add(project);
                else
                    needsRightsCheck.Add(project);
            }
            if (needsRightsCheck.FastAny())
            {
                // Owned projects were already accepted, so only the rest go to the rights service
                // in one batch call.
                long[] projectIdsForRights = needsRightsCheck.Select(x => x.Id).ToArray();
                Dictionary<long, AccessRight> rights = _accessRightsService.GetRights(projectIdsForRights, user, EntityTypes.Project, accessType);
                foreach (Project project in needsRightsCheck)
                {
                    if (rights.ContainsKey(project.Id))
                        founds.Add(project);
                }
            }
        }
        else
        {
            founds = _projectRepository.GetByIds(projectIds);
            HasRights(user, founds, accessType);
        }


        return founds;
    }
    /// <summary>
    /// Returns nothing and only throws. Owned projects are skipped, and the single-project cache is
    /// neither read nor written. A duplicate Id in founds makes Dictionary.Add throw
    /// ArgumentException.
    /// </summary>
    public void HasRights(User user, ICollection<Project> founds, AccessType accessType)
    {
        ArgumentNullException.ThrowIfNull(founds);
        ArgumentNullException.ThrowIfNull(user);

        Dictionary<long, Project> projectIdPerId = [];
        foreach (Project v in founds)
        {
            if (v.OwnerId != user.Id)
            {
                projectIdPerId.Add(v.Id, v);
            }
        }

        if (projectIdPerId.FastAny())
        {
            List<long> projectIds = projectIdPerId.Keys.ToList();
            Dictionary<long, AccessRight> rights = _accessRightsService.GetRights(projectIds, user, EntityTypes.Project, accessType);
            // Example: non-owned ids 4, 7 and 9 with rights returned for 4 and 9 give counts 3 and
            // 2, and the message ends with "projectIds:7".
            if (rights.Count != projectIds.Count)
            {
                IEnumerable<long> missingIds = projectIds.Except(rights.Keys);

                throw new ApiException(ApiStatusCode.NotFound, $"Project does not have access rights {accessType}: projectIds:{string.Join(",", missingIds)}");
            }
        }
    }

    /// <summary>
    /// Releases the rights cache owned by this instance.
    /// </summary>
    public void Dispose()
    {
        _projectRightCache?.Dispose();
    }
}
