/*
 * Loads the projects a user may see, along with their tasks, sprints and flexible tables, and maps
 * them into response models; this part of the project service covers reads and trash clearing.
 * GetAvailableProjectsAsync produces the visible project set. It returns the cached list if there
 * is one; otherwise it collects the ids the user holds at least Read on, through role or user
 * rights, and caches the resulting list. GetProjectsAsync with a request narrows that set, or
 * checks rights on the ids given and adds their descendants. It then loads tasks and sprints
 * alongside FillProjectsAsync and maps them against the same project container. ClearTrash reuses
 * that query to delete trashed tasks, then sprints, then projects, and finally clears the user's
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.FlexibleTables;
using Storage.Server.Dal.FlexibleTables.Entites;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;
using Project = Storage.Server.Contracts.Projects.Project;

namespace Storage.Server.Services.Impl.Projects
{
    public sealed partial class ProjectService : IProjectService, IDisposable
    {
        /// <summary>
        /// Map <see cref="ProjectTaskActivity"/> to <see cref="ProjectTaskActivityModel"/>
        /// </summary>
        /// <param name="model"><see cref="ProjectTaskActivity"/></param>
        /// <returns><see cref="ProjectTaskActivityModel"/></returns>
        private ProjectTaskActivityModel Map(ProjectTaskActivity model)
        {
            // Json is parsed only when it holds non-whitespace text, into an untyped Newtonsoft
            // object; null, empty or blank text gives null.
            return new ProjectTaskActivityModel
            {
                Id = model.Id,
                AuthorId = model.AuthorId,
                TaskId = model.TaskId,
                ProjectId = model.ProjectId,
                ParentId = model.ParentId,
                Description = model.Description,
                Type = model.Type,
                Json = !string.IsNullOrWhiteSpace(model.Json) ? JsonConvert.DeserializeObject(model.Json) : null,
                HasAttachments = model.HasAttachments,
                FileIds = model.FileIds,
                Timestamp = model.Timestamp,
                Updated = model.Updated
            };
        }

        /// <summary>
        /// The NotFound check runs before the rights check, so a missing task reports NotFound
        /// whatever the caller's rights. Performers are attached before CheckRights runs. The
        /// default access level is Write, not Read.
        /// </summary>
        private ProjectTask GetProjectTask(long taskId, User user, AccessType accessType = AccessType.Write)
        {
            ProjectTask task = _projectTaskRepository.GetById(taskId, user);
            if (task == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Task not found {taskId}");
            }

            task.Performers = _projectTaskRepository.GetPerformersByTaskId(task.Id);
            CheckRights(user, task.ProjectId, accessType);
            return task;
        }

        /// <summary>
        /// Get project by key or id
        /// </summary>
        /// <param name="user">User</param>
        /// <param name="key">Key of project</param>
        /// <returns><see cref="ProjectModel"/></returns>
        public ProjectModel GetProject(User user, string key)
        {
            // Looks up by key through the repository, and a null result becomes a NotFound
            // carrying the key in its message.
            Project project = _projectRepository.Get(key);
            if (project == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, "Project not found " + key);
            }

            return GetProjectModel(user, project);
        }

        /// <summary>
        /// Get project by ID
        /// </summary>
        /// <param name="user">User</param>
        /// <param name="id">ID of project</param>
        /// <returns><see cref="ProjectModel"/></returns>
        public ProjectModel GetProject(User user, long id)
        {
            // A single-element id collection is passed, and FirstOrDefault turns an empty result
            // into null for the NotFound check below.
            Project project = _projectRepository.GetByIds([id]).FirstOrDefault();
            if (project == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Project not found {id}");
            }

            return GetProjectModel(user, project);
        }

        /// <summary>
        /// Unlike the GetProject overloads, this takes no user and makes no rights check or
        /// FillProjectsAsync call. It returns the plain mapped project, plus the Base64 image only
        /// when ImageId is set.
        /// </summary>
        public ProjectModel GetProjectShort(long id)
        {
            Project project = _projectRepository.GetByIds([id]).FirstOrDefault();
            if (project == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Project not found {id}");
            }

            ProjectModel result = MapProjectModel(project);
            if (project.ImageId.HasValue)
            {
                result.ImageBase64 = GetImageBase64(project.ImageId);
            }

            return result;
        }

        private ProjectModel GetProjectModel(User user, Project project)
        {
            // Read rights are checked first. Only direct children from the repository are fetched,
            // and the project itself is appended so FillProjectsAsync gets the whole set with the
            // project as its focus.
            CheckRights(user, project.Id, AccessType.Read);
            List<Project> children = _projectRepository.GetChildren([project.Id]);
            children.Add(project);
            // The first entry of the filled Projects list is returned, or null if the list is
            // empty.
            return FillProjectsAsync(children, user, project).Result.Projects.FirstOrDefault();
        }

        /// <summary>
        /// Get children of projects
        /// </summary>
        /// <param name="projectIds">Parent IDs</param>
        /// <param name="user">User</param>
        /// <param name="accessType">Access type</param>
        /// <returns><see cref="Project"/></returns>
        public List<Project> GetChildren(ICollection<long> projectIds, User user, AccessType accessType)
        {
            // An empty id collection returns an empty list at once, with no rights call and no
            // repository query.
            if (!projectIds.FastAny())
            {
                return new List<Project>(0);
            }

            _projectAccessRightService.HasRights(user, projectIds, accessType);
            return GetRecursiveChildren(projectIds);
        }

        private List<Project> GetRecursiveChildren(ICollection<long> projectIds)
        {
            // Each level fetches the direct children of the previous level's ids, and recursion
            // stops at the first level with none. For A→B→C, a call with [A] gets [B], then [C],
            // then [], and returns [B, C]. The starting projects themselves are not included.
            List<Project> projects = _projectRepository.GetChildren(projectIds);
            if (projects.FastAny())
            {
                List<Project> children = GetRecursiveChildren(projects.Select(x => x.Id).ToList());
                projects.AddRange(children);
            }

            // Distinct relies on Project equality to drop repeats when a project is reached by
            // more than one path.
            return projects.Distinct().ToList();
        }

        /// <summary>
        /// Get projects
        /// </summary>
        /// <param name="user">User</param>
        /// <returns><see cref="ProjectModel"/></returns>
        public async Task<List<ProjectModel>> GetProjectsAsync(User user)
        {
            // GetProjectsLocalAsync is called without states, so only Opened projects are filled
            // here.
            List<Project> projects = await GetProjectsLocalAsync(user).ConfigureAwait(false);
            return (await FillProjectsAsync(projects, user).ConfigureAwait(false)).Projects;
        }

        public async Task ClearTrash(User user)
        {
            // Queries everything in Deleted or Archived state, including closed items, so trashed
            // tasks and sprints come back too.
            ProjectModelResponse projects = await GetProjectsAsync(user, new GetProjectTaskRequest
            {
                States = new List<ProjectState> { ProjectState.Deleted, ProjectState.Archived },
                IncludeClosed = true
            }).ConfigureAwait(false);

            foreach (ProjectTaskModel projectTask in projects.Tasks)
            {
                // HasRights returns the project entity when Delete is allowed and null otherwise,
                // so items without Delete rights are skipped silently. Tasks go first, then
                // sprints, then projects.
                if (_projectAccessRightService.HasRights(user, projectTask.ProjectId, AccessType.Delete) != null)
                {
                    DeleteTask(projectTask.Id, user);
                }
            }

            foreach (SprintModel sprint in projects.Sprints)
            {
                if (_projectAccessRightService.HasRights(user, sprint.ProjectId, AccessType.Delete) != null)
                {
                    DeleteSprint(sprint.Id, user);
                }
            }

            foreach (ProjectModel project in projects.Projects)
            {
                // The entity returned by the rights check is passed on to DeleteProjectLocal, so
                // the project is not loaded a second time.
                Project projectEntity = _projectAccessRightService.HasRights(user, project.Id, AccessType.Delete);
                if (projectEntity != null)
                {
                    DeleteProjectLocal(projectEntity.Id, user, projectEntity);
                }
            }

            // Clears the user's cache after the deletes so the next GetAvailableProjectsAsync
            // reloads and drops the removed projects.
            ClearCache(user);
        }

        /// <summary>
        /// Get projects
        /// </summary>
        /// <param name="user">User</param>
        /// <param name="request">Request</param>
        /// <returns><see cref="ProjectModel"/></returns>
        public async Task<ProjectModelResponse> GetProjectsAsync(User user, GetProjectTaskRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(user);

            // The user is stored on the request because GetFlexibleTablesAsync later reads
            // request.User.Id.
            request.User = user;

            List<Project> projects;
            if (!request.ProjectIds.FastAny())
            {
                projects = await GetAvailableProjectsAsync(user).ConfigureAwait(false);
                // With no ids given, the ids of all available projects are written back into the
                // request, so the sprint, task and table queries are limited to them.
                request.ProjectIds = projects.Select(x => x.Id).ToList();
            }
            else
            {
                foreach (long projectId in request.ProjectIds)
                {
                    // Each explicit id goes through CheckRights with Read before any data is
                    // loaded.
                    CheckRights(user, projectId, AccessType.Read);
                }

                List<Project> children = GetRecursiveChildren(request.ProjectIds);
                // The requested projects are unioned with all their descendants for filling.
                // request.ProjectIds itself keeps only the requested ids, so the task, sprint and
                // table queries use those ids alone.
                projects = GetProjects(request.ProjectIds).Union(children).ToList();
            }

            // The sprint and task loads are started here and awaited only after FillProjectsAsync,
            // so they overlap with project filling.
            Task<List<ProjectTask>> taskAsync = null;
            Task<IEnumerable<ProjectSprint>> sprintAsync = null;
            IEnumerable<FlexibleTable> flexibleTables = null;
            ProjectReturnDataType dateType = request.ReturnDataType;
            if (HasFlag(dateType, ProjectReturnDataType.Sprints))
            {
                sprintAsync = _projectSprintRepository.GetAsync(request);
            }

            if (HasFlag(dateType, ProjectReturnDataType.Tasks))
            {
                taskAsync = GetProjectTaskAsync(request);
            }

            if (HasFlag(dateType, ProjectReturnDataType.FlexibleTables))
            {
                // The table lookup runs right away, so it reads request.States as the caller sent
                // it, before the default states below are set.
                flexibleTables = GetFlexibleTablesAsync(request);
            }


            // hasState records whether the caller sent states. If not, Opened, Planned and Closed
            // become the defaults, used both for filling and for CheckCond.
            bool hasState = true;
            if (request.States == null)
            {
                hasState = false;
                request.States = new List<ProjectState>
                {
                    ProjectState.Opened, ProjectState.Planned, ProjectState.Closed,
                };
            }

            // The container is built even when Projects is not requested, because task and sprint
            // mapping below depend on it.
            ProjectResultContainer projectContainer = await FillProjectsAsync(projects, user, states: request.States, ignoreStates: hasState).ConfigureAwait(false);
            List<ProjectModel> result = projectContainer.Projects;
            List<ProjectModel> projectResults = new List<ProjectModel>(0);
            if (HasFlag(dateType, ProjectReturnDataType.Projects))
            {
                // Only the returned project list is filtered by CheckCond; the container used for
                // mapping keeps every filled project.
                projectResults = result
                    .Where(x => CheckCond(request, x))
                    .ToList();
            }


            // Collections not requested stay empty rather than null.
            var response = new ProjectModelResponse
            {
                Projects = projectResults,
                Sprints = [],
                Tasks = [],
                FlexibleTables = []
            };

            if (taskAsync != null)
            {
                response.Tasks = (await taskAsync.ConfigureAwait(false))
                    .Select(x => x.MapProjectTaskModel(projectContainer))
                    .ToList();
            }

            if (sprintAsync != null)
            {
                response.Sprints = (await sprintAsync.ConfigureAwait(false))
                    .Select(x => MapSprintModel(x, projectContainer))
                    .ToList();
            }

            if (flexibleTables != null)
            {
                response.FlexibleTables = flexibleTables.ToList();
            }

            return response;
        }

        private async Task<List<ProjectTask>> GetProjectTaskAsync(GetProjectTaskRequest request)
        {
            List<ProjectTask> tasks = (await _projectTaskRepository.GetAsync(request).ConfigureAwait(false)).ToList();
            // Performers are looked up only for tasks that have a PerformerId; the rest end up
            // with null Performers.
            List<long> taskIds = tasks.Where(x => x.PerformerId.HasValue).Select(x => x.Id).ToList();
            List<IGrouping<long, ProjectTaskUserPerformer>> performers = _projectTaskRepository
                .GetPerformersByTaskId(taskIds)
                .GroupBy(x => x.TaskId)
                .ToList();

            foreach (ProjectTask task in tasks)
            {
                // Each task takes the performer group whose key matches its id, or null when there
                // is none.
                task.Performers = performers.FirstOrDefault(x => x.Key == task.Id)?.ToList();
            }

            return tasks;
        }

        private List<FlexibleTable> GetFlexibleTablesAsync(GetProjectTaskRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            // The id list is copied; with no ids, an empty list is returned and neither repository
            // is queried.
            List<long> projectIds = request.ProjectIds.ToList();
            if (!projectIds.FastAny())
            {
                return new List<FlexibleTable>(0);
            }

            List<ProjectFlexibleTableLink> links = _projectFlexibleTableLinkRepository.GetByProjectIds(new ProjectFlexibleTableLinkRequest
            {
                ProjectIds = projectIds,
                States = request.States
            }).ToList();

            // Links are filtered by project and state, and several links can point to the same
            // table, so table ids are de-duplicated before the access-checked lookup by user id.
            List<long> flexibleTablesIds = links.Select(x => x.TableId).Distinct().ToList();
            return _flexibleTableRepository.GetWithAccess(flexibleTablesIds, request.User.Id, true);
        }

        private static bool HasFlag(ProjectReturnDataType dataType, ProjectReturnDataType projectReturnDataType)
        {
            // All matches every part. A request of exactly FlexibleTables is excluded from Tasks.
            // Anything else uses the enum's bitwise HasFlag, so Projects|Tasks matches Tasks.
            if (dataType == ProjectReturnDataType.All)
            {
                return true;
            }

            if (dataType == ProjectReturnDataType.FlexibleTables && projectReturnDataType == ProjectReturnDataType.Tasks)
            {
                return false;
            }

            return dataType.HasFlag(projectReturnDataType);
        }

        private static bool CheckCond(GetProjectTaskRequest request, ProjectModel project)
        {
            // Projects without a state pass the state check; those with one must be in
            // request.States.
            if (project.State.HasValue)
            {
                if (!request.States.Contains(project.State.Value))
                {
                    return false;
                }
            }

            // Like matches as a case-insensitive substring of Description, Name or Key. For
            // example, "ab" matches Key "XAB-1". A null or empty Like accepts every project.
            string lower = request.Like?.ToLowerInvariantLocal();
            if (!string.IsNullOrEmpty(lower))
            {
                if ((project.Description != null && project.Description.ToLowerInvariantLocal().Contains(lower))
                    || (project.Name != null && project.Name.ToLowerInvariantLocal().Contains(lower))
                    || (project.Key != null && project.Key.ToLowerInvariantLocal().Contains(lower)))
                {
                    return true;
                }

                return false;
            }

            return true;
        }

        private async Task<List<Project>> GetProjectsLocalAsync(User user, List<ProjectState> states = null, bool ignoreStates = false)
        {
            List<Project> projects = await GetAvailableProjectsAsync(user).ConfigureAwait(false);

            // A null or empty states list defaults to Opened only.
            if (!states.FastAny())
            {
                states =
                [
                    ProjectState.Opened
                ];
            }

            // With ignoreStates, every available project is returned as a new list and the state
            // filter is skipped.
            return ignoreStates ? projects.ToList() : projects.Where(x => states != null && states.Contains(x.State)).ToList();
        }

        private async Task<List<Project>> GetAvailableProjectsAsync(User user)
        {
            List<Project> projectsFromCache = _projectCacheService.GetProjects(user);
            // A cache hit returns the cached list instance directly, without rereading the rights.
            if (projectsFromCache != null)
            {
                return projectsFromCache;
            }

            // The rights are cached separately from the project list, so a miss on the project
            // list can still reuse cached rights.
            AccessRightResponse accessRightResponse = _projectCacheService.GetProjectRights(user);
            if (accessRightResponse == null)
            {
                accessRightResponse = await _accessRightsService.GetRightsAsync(user, EntityTypes.Project).ConfigureAwait(false);
                _projectCacheService.SetProjectRights(user, accessRightResponse);
            }

            var availableProjectIds = new List<long>();
            if (accessRightResponse.RoleAccessRights.FastAny())
            {
                // Any access type at or above Read in enum order counts, and role and user rights
                // are merged. The same id can appear twice.
                availableProjectIds.AddRange(accessRightResponse.RoleAccessRights
                    .Where(x => x.Type >= AccessType.Read)
                    .Select(x => x.EntityId));
            }

            if (accessRightResponse.UserAccessRights.FastAny())
            {
                availableProjectIds.AddRange(accessRightResponse.UserAccessRights
                    .Where(x => x.Type >= AccessType.Read)
                    .Select(x => x.EntityId));
            }

            // The repository receives both the user id and the permitted ids, and its result is
            // cached for this user before being returned.
            List<Project> projects = _projectRepository.GetByUserId(user.Id, availableProjectIds);

            _projectCacheService.SetProjects(user, projects);
            return projects;
        }
    }
}
