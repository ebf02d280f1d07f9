/*
 * Turns a user's project and sprint favorite records into DTOs that carry the matching project or
 * sprint, and answers whether a user may view a set of projects or sprints. MapToFavoriteProjects
 * loads the user's active projects once and matches each favorite against that one result.
 * CheckRights turns any exception from the access-right service or the sprint repository into a
 * plain false. For sprints, it checks rights against the project that owns each sprint. A private
 * helper gathers a project and all of its descendants by parent id.
 */
using Storage.Server.Dal.Projects;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Services.Impl.Projects;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;
using Storage.Server.Services.UserFavorites.Dto;
using Storage.Server.Services.UserFavorites.Entities;
using Storage.Server.Services.UserFavorites.Helpers;

namespace Storage.Server.Services.Impl.UserFavorites;

public sealed class UserFavoritesProjectsHelper(
    IProjectService projectService,
    IProjectAccessRightService projectAccessRightService,
    IProjectSprintRepository projectSprintRepository)
    : IUserFavoritesProjectsHelper
{
    /// <summary>
    /// The order of the input is kept in the output, so callers that sort favorites beforehand get
    /// sorted DTOs back.
    /// </summary>
    public ICollection<UserProjectsFavoritesDto> MapToFavoriteProjects(
        Contracts.Models.User user, ICollection<UserFavoriteDataModel> favoriteData)
    {
        // A null or empty input returns a new empty list before any project lookup is made.
        if (favoriteData is null || favoriteData.FastAny() is false)
        {
            return new List<UserProjectsFavoritesDto>(0);
        }

        // One call fetches every active project and sprint visible to the user, with
        // ReturnDataType.All; the call is blocked on with .Result, so the method runs
        // synchronously.
        var favoriteProjects = projectService.GetProjectsAsync(user,
                new Contracts.Projects.GetProjectTaskRequest
                {
                    States =
                    [
                        Contracts.Projects.ProjectState.Active
                    ],
                    ReturnDataType = Contracts.Projects.ProjectReturnDataType.All
                })
            .Result;

        var favoriteDtoes = new List<UserProjectsFavoritesDto>();
        foreach (var favorite in favoriteData)
        {
            // Favorites whose type is neither Project nor Sprint are skipped and add no DTO.
            switch ((EntityTypes)favorite.Type)
            {
                case EntityTypes.Project:
                    favoriteDtoes.Add(new UserProjectsFavoritesDto
                    {
                        Id = favorite.Id,
                        EntityId = favorite.EntityId,
                        Type = favorite.Type,
                        UserId = favorite.UserId,
                        Timestamp = favorite.Timestamp,
                        Project = favoriteProjects.Projects.FirstOrDefault(p => p.Id == favorite.EntityId)
                    });
                    break;
                case EntityTypes.Sprint:
                    favoriteDtoes.Add(new UserProjectsFavoritesDto
                    {
                        Id = favorite.Id,
                        EntityId = favorite.EntityId,
                        Type = favorite.Type,
                        UserId = favorite.UserId,
                        Timestamp = favorite.Timestamp,
                        Sprint = favoriteProjects.Sprints.FirstOrDefault(p => p.Id == favorite.EntityId)
                    });
                    break;
            }
        }

        return favoriteDtoes;
    }

    /// <summary>
    /// Breadth-first walk over ParentId links that starts at projectId; for projects 1, 2 (parent
    /// 1) and 3 (parent 2), a start of 1 yields {1, 2, 3}.
    /// </summary>
    private static HashSet<long> GetProjectWithChildrenIds(
        long projectId,
        List<ProjectModel> projects)
    {
        var result = new HashSet<long> { projectId };
        var queue = new Queue<long>();
        queue.Enqueue(projectId);

        while (queue.Count > 0)
        {
            var currentId = queue.Dequeue();
            // Each dequeued id scans the whole projects list, so the cost grows with the number of
            // descendants times the list length.
            var childIds = projects.Where(x => x.ParentId == currentId).Select(x => x.Id).ToList();
            foreach (var childId in childIds)
            {
                // HashSet.Add returns false for an id that was already collected, so a parent
                // cycle cannot enqueue the same project twice and loop forever.
                if (result.Add(childId))
                {
                    queue.Enqueue(childId);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Returns true for an empty ids array. Any supported type with a thrown exception yields false
    /// instead of an error. An unsupported type throws, because the default case sits outside both
    /// try blocks.
    /// </summary>
    public bool CheckRights(long[] ids, EntityTypes entityType, Contracts.Models.User user)
    {
        var return_ = true;
        switch (entityType)
        {
            case EntityTypes.Project:
                try
                {
                    // Asks the access-right service about View rights once for each project id.
                    var allProjects = ids.Select(projectId =>
                        projectAccessRightService.HasRights(user, projectId, AccessType.View)).ToList();
                    if (allProjects.Count != ids.Length)
                    {
                        return_ = false;
                    }
                }
                catch (Exception)
                {
                    return_ = false;
                }

                break;

            case EntityTypes.Sprint:

                try
                {
                    // Sprints are loaded one at a time as the loop advances, so the first missing
                    // sprint stops further repository lookups.
                    foreach (var sprint in ids.Select(sprintId => projectSprintRepository.GetById(sprintId)))
                    {
                        if (sprint == null)
                        {
                            return_ = false;
                            break;
                        }

                        // Rights for a sprint are checked against its owning project, taken from
                        // sprint.ProjectId.
                        var projectSprint = projectAccessRightService.HasRights(
                            user,
                            sprint.ProjectId,
                            AccessType.View);

                        if (projectSprint == null)
                        {
                            return_ = false;
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    return_ = false;
                }

                break;
            // Reached for Document, Directory and any other type that is not Project or Sprint.
            default:
                throw new ArgumentException("Entity type not supported.");
        }

        return return_;
    }
}
