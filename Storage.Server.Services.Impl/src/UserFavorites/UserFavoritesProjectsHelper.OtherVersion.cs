/*
 * Serves project and sprint favourites. MapToFavoriteProjects joins stored favourite rows with the
 * user's active projects and sprints into DTOs, and CheckRights decides whether the user may
 * favourite a set of project or sprint ids. Project rights come straight from the project
 * access-right service; sprint rights are found by loading each sprint and checking its parent
 * project. GetProjectWithChildrenIds walks ParentId links to gather a project and all its
 * descendants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Impl.Projects;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;
using Storage.Server.Services.UserFavorites.Dto;
using Storage.Server.Services.UserFavorites.Entities;
using Storage.Server.Services.UserFavorites.Helpers;

namespace Storage.Server.Services.Impl.UserFavorites;

public sealed class UserFavoritesProjectsHelper : IUserFavoritesProjectsHelper
{
    private readonly IProjectService _projectService;
    private readonly IProjectAccessRightService _projectAccessRightService;
    private readonly IProjectSprintRepository _projectSprintRepository;

    public UserFavoritesProjectsHelper(
        IProjectService projectService,
        IProjectAccessRightService projectAccessRightService, 
        IProjectSprintRepository projectSprintRepository
    )
    {
        _projectService = projectService;
        _projectAccessRightService = projectAccessRightService;
        _projectSprintRepository = projectSprintRepository;
    }
    
    public ICollection<UserProjectsFavoritesDto> MapToFavoriteProjects(User user, ICollection<UserFavoriteDataModel> favoriteData)
    {
        // Null or empty input returns an empty list without calling the project service.
        if (favoriteData == null || !favoriteData.FastAny())
        {
            return new List<UserProjectsFavoritesDto>(0);
        }
        // Blocks on the async call; the request asks for a flat list filtered by the
        // Active state, so a favourite whose project or sprint is absent from that
        // result gets a null Project or Sprint rather than being dropped.
        var projects = _projectService.GetProjectsAsync(user, new GetProjectTaskRequest()
        {
            States = new List<ProjectState> { ProjectState.Active }, 
            ReturnDataType = ProjectReturnDataType.Flat
        }).Result;
        var projectFavorites = new List<UserProjectsFavoritesDto>();
        foreach (var favorite in favoriteData)
        {
            // Rows whose Type is neither Project nor ProjectSprint fall through the switch and are
            // left out of the result.
            switch (favorite.Type)
            {
                case (int)EntityTypes.Project:
                    projectFavorites.Add(new UserProjectsFavoritesDto()
                    {
                        Id = favorite.Id,
                        EntityId = favorite.EntityId,
                        Type = favorite.Type,
                        UserId = favorite.UserId,
                        Timestamp = favorite.Timestamp,
                        Project = projects.Projects.FirstOrDefault(p => p.Id == favorite.EntityId),
                    });
                    break;
                case (int)EntityTypes.ProjectSprint:
                    projectFavorites.Add(new UserProjectsFavoritesDto()
                    {
                        Id = favorite.Id,
                        EntityId = favorite.EntityId,
                        Type = favorite.Type,
                        UserId = favorite.UserId,
                        Timestamp = favorite.Timestamp,
                        Sprint = projects.Sprints.FirstOrDefault(p => p.Id == favorite.EntityId),
                    });
                    break;
            }
        }
        return projectFavorites;
    }
    /// <summary>
    /// Walks breadth-first from projectId over ParentId links, and the result always contains
    /// projectId itself. HashSet.Add returns false for an id already seen, so a cycle or duplicate
    /// entry is not queued twice. For links 1→2 and 2→3 with 4 unrelated, starting at 1 gives {1,
    /// 2, 3}.
    /// </summary>
    private static HashSet<long> GetProjectWithChildrenIds(long projectId, List<ProjectModel> projects)
    {
        HashSet<long> resultIds = [projectId];
        // parent-child relationships
        Queue<long> queue = new();
        queue.Enqueue(projectId);
        while (queue.Count > 0)
        {
            long currentId = queue.Dequeue();
            // Each dequeued id scans the whole list, so the walk costs the number of found ids
            // times the list length.
            var children = projects.Where(x => x.ParentId == currentId).Select(x => x.Id).ToList();
            foreach (long childId in children)
            {
                if (resultIds.Add(childId))
                {
                    queue.Enqueue(childId);
                }
            }
        }
        return resultIds;
    }
    
    /// <summary>
    /// Starts as allowed, so an empty ids array returns true for both supported types. Any
    /// exception from the checks is swallowed and reported as no rights.
    /// </summary>
    public bool CheckRights(long[] ids, EntityTypes entityType, User user)
    {
        bool hasRights = true;
        switch (entityType)
        {
            case EntityTypes.Project:
                {
                    try
                    {
                        // A null HasRights result means no access, so counting non-null results
                        // against the array length denies when any id fails. For ids [5, 7] with
                        // only 5 accessible, the count is 1 against 2, so the result is false.
                        var hasRightsProjects = ids.Select(projectId =>
                            _projectAccessRightService.HasRights(user, projectId))
                            .Where(project => project != null)
                            .ToList();

                        if (hasRightsProjects.Count != ids.Length)
                        {
                            
                            // 1 нет прав -> запрет добавления
                            hasRights = false;
                        }
                        break;
                    }
                    catch (Exception)
                    {
                        hasRights = false;
                    }

                    break;
                }
            case EntityTypes.ProjectSprint:
                {
                    try
                    {
                        // Stops at the first sprint that is missing or whose parent project gives
                        // a null rights result.
                        foreach (var id in ids)
                        {
                            var sprint = _projectSprintRepository.GetById(id);
                            if (sprint == null)
                            {
                                hasRights = false;
                                break;
                            }

                            var result = _projectAccessRightService.HasRights(user, sprint.ProjectId);
                            if (result == null)
                            {
                                // нет доступа - запрет
                                hasRights = false;
                                break;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        hasRights = false;
                    }

                    break;
                }
            default:
                {
                    // Types other than Project and ProjectSprint throw instead of returning false.
                    throw new ArgumentException("Entity type not supported.");
                }
        }
        
        return hasRights;
    }
}
