/*
 * Reads projects into models and trees, and saves projects and task activity comments. On the read
 * path, raw projects become a lightweight tree of every project plus a state-filtered dictionary
 * of full models. Sprints, access rights, settings, member lists and flexible tables are then
 * attached, children are linked, and the requested subset is picked. Saving a project checks the
 * name, parent access and key, works out order and root project, and persists it. It then stores
 * types, statuses and settings, copies the parent's rights onto a new child, clears the caller's
 * cache and writes an audit entry. Saving an activity checks write access to the task and
 * authorship before storing it and its attachments.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.AccessRights;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal;
using Storage.Server.Dal.FlexibleTables;
using Storage.Server.Dal.FlexibleTables.Entites;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;
using Storage.Server.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Storage.Server.Services.Impl.Projects
{
	public sealed partial class ProjectService : IProjectService, IDisposable
	{
		/// <summary>
		/// The tree holds every input project, but the dictionary holds only those passing the
		/// state filter, and ignoreStates drops that filter. Which models are returned depends on
		/// returnAll, then root, then parentless projects.
		/// </summary>
		private async Task<ProjectResultContainer> FillProjectsAsync(List<Contracts.Projects.Project> projects, User user, Contracts.Projects.Project root = null, List<ProjectState> states = null, bool returnAll = false, bool ignoreStates = false)
		{
			ProjectResultContainer result = new();
			Dictionary<long, ProjectModel> dict = new Dictionary<long, ProjectModel>(projects.Count);
			Dictionary<long, ProjectModelTree> tree = new Dictionary<long, ProjectModelTree>(projects.Count);

			result.Tree = tree;

			FillProjectDict(projects, user, ignoreStates ? null : states, tree, dict);

			// The sprint query is started before the access rights are awaited, so the two run
			// concurrently. It uses states even when ignoreStates is true.
			var ids = dict.Keys.ToList();
			GetProjectTaskRequest request = new GetProjectTaskRequest() { ProjectIds = ids, States = states, User = user };
			var projectSprints = _projectSprintRepository.GetAsync(request);

			await FillProjectAccessRights(user, ids, dict, tree).ConfigureAwait(false);

			var sprints = await projectSprints.ConfigureAwait(false);

			// Groups for project ids absent from the dictionary are dropped. Each project's
			// sprints are ordered by Id.
			foreach (var sprintGroup in sprints.GroupBy(x => x.ProjectId))
			{
				if (dict.TryGetValue(sprintGroup.Key, out var projectModel))
				{
					projectModel.Sprints = sprintGroup.Select(MapSprintModel).OrderBy(x => x.Id).ToList();
				}
			}

			// Children were appended in dictionary enumeration order by FillProjectAccessRights,
			// so they are re-sorted by Id here.
			foreach (ProjectModel project in dict.Values)
			{
				if (project.Children != null)
				{
					project.Children = project.Children.OrderBy(x => x.Id).ToList();
				}

				// Flexible tables are fetched with one call per project, and the call is
				// synchronous.
				List<FlexibleTable> projectFlexibleTables = GetFlexibleTablesAsync(new GetProjectTaskRequest
				{
					ProjectIds = new List<long> { project.Id },
					User = user,
					States = request.States
				});

				// FlexibleTables is only assigned when at least one table came back.
				if (projectFlexibleTables.FastAny())
				{
					project.FlexibleTables = projectFlexibleTables.ToList();
				}
			}

			//Отдааем полный список проектов
			if (returnAll)
			{
				result.Projects = dict.Values.OrderBy(x => x.Order).ToList();
			}
			//Выбираем конкретный проект
			else if (root != null)
			{
				result.Projects = dict.Values.Where(x => x.Id == root.Id).OrderBy(x => x.Order).ToList();
			}
			//Выбираем корневые проекты
			else
			{
				// Any project whose parent was filtered out had its ParentId nulled earlier, so it
				// counts as a root here. For example, a child of an excluded project 5 is returned
				// alongside the true roots.
				result.Projects = dict.Values.Where(x => x.ParentId == null).OrderBy(x => x.Order).ToList();
			}

			return result;
		}

		/// <summary>
		/// The settings, user-rights and member lookups are all started before the first await so
		/// they overlap. Owning the project takes priority over an explicit right. With neither,
		/// AccessType keeps its mapped value, and the tree item shows that as None.
		/// </summary>
		private async Task FillProjectAccessRights(User user, List<long> projectIds, Dictionary<long, ProjectModel> dict, Dictionary<long, ProjectModelTree> tree)
		{
			var projectSettingsTask = _projectSettingsService.GetAsync(projectIds);
			var userRightsTask = _accessRightsService.GetRightsAsync(projectIds, user, EntityTypes.Project);
			var projectUserIdsTask = _accessRightsService.GetUsersAccessRights(projectIds, EntityTypes.Project);

			var projectsSettingsDict = await projectSettingsTask.ConfigureAwait(false);
			var projectUserIds = await projectUserIdsTask.ConfigureAwait(false);
			var userAccessRightsDict = await userRightsTask.ConfigureAwait(false);

			foreach (ProjectModel project in dict.Values)
			{
				var projectId = project.Id;
				if (project.OwnerId == user.Id)
				{
					project.AccessType = AccessType.Owner;
				}
				else if (userAccessRightsDict.TryGetValue(projectId, out var userRight))
				{
					project.AccessType = userRight.Type;
				}

				if (tree.TryGetValue(project.Id, out var treeItem))
				{
					treeItem.AccessType = project.AccessType ?? AccessType.None;
					// The tree holds filtered-out projects too, so Parent can point to a parent's
					// tree item even when that parent is not in the dictionary.
					if (project.ParentId != null && tree.TryGetValue(project.ParentId.Value, out var parentTreeItem))
					{
						project.Parent = parentTreeItem;
						treeItem.Parent = parentTreeItem;
					}
				}
				if (project.ParentId != null && dict.TryGetValue(project.ParentId.Value, out var parent))
				{
					// This relies on Children being initialised to an empty list by
					// MapProjectModel.
					parent.Children.Add(project);
				}
				else
				{
					// Clearing ParentId for a parent that is not in the dictionary is what lets
					// FillProjectsAsync treat this project as a root.
					project.ParentId = null;
				}

				// The owner is always part of UserIds. When a list comes back from the lookup, it
				// is extended in place rather than copied.
				if (projectUserIds.TryGetValue(projectId, out var userIds))
				{
					project.UserIds = userIds;
					if (!project.UserIds.Contains(project.OwnerId))
					{
						project.UserIds.Add(project.OwnerId);
					}
				}
				else
				{
					project.UserIds = new List<long> { project.OwnerId };
				}
				projectsSettingsDict.TryGetValue(projectId, out var settings);
				// Projects without stored settings get a default settings object, so Settings is
				// never null afterwards.
				project.Settings = settings ?? new ProjectSettingsModel();
			}
		}

		/// <summary>
		/// The first pass builds a tree entry for every project, and a later duplicate id
		/// overwrites the earlier one. The second pass maps only projects whose state is listed (a
		/// null list means all), and TryAdd keeps the first model for a duplicate id.
		/// </summary>
		private void FillProjectDict(List<Contracts.Projects.Project> projects, User user, List<ProjectState> states, Dictionary<long, ProjectModelTree> tree, Dictionary<long, ProjectModel> dict)
		{
			foreach (Contracts.Projects.Project entry in projects)
			{
				ProjectModelTree treeEntry = new ProjectModelTree()
				{
					Id = entry.Id,
					Name = entry.Name,
					ParentId = entry.ParentId
				};
				if (entry.OwnerId == user.Id)
				{
					treeEntry.AccessType = AccessType.Owner;
				}
				tree[entry.Id] = treeEntry;
			}

			foreach (Contracts.Projects.Project entry in projects)
			{
				if (states == null || states.Contains(entry.State))
				{
					ProjectModel projectModel = MapProjectModel(entry);

					if (entry.OwnerId == user.Id)
					{
						projectModel.AccessType = AccessType.Owner;
					}

					if (entry.ImageId.HasValue)
					{
						projectModel.ImageBase64 = GetImageBase64(entry.ImageId);
					}

					dict.TryAdd(projectModel.Id, projectModel);
				}
			}
		}

		/// <summary>
		/// Write access to the task is checked first. A positive Id means an edit: the activity
		/// must exist, the caller must be its author, its task cannot change, and its Type is
		/// forced to CommentChanged. A new activity takes its ProjectId from the task and its
		/// AuthorId from the caller.
		/// </summary>
		public ProjectTaskActivityModel Save(ProjectTaskActivity item, User user)
		{
			ArgumentNullException.ThrowIfNull(item, nameof(item));
			ArgumentNullException.ThrowIfNull(user, nameof(user));

			ProjectTask projectTask = GetProjectTask(item.TaskId, user, Contracts.AccessType.Write);

			if (item.Id > 0)
			{
				ProjectTaskActivity itemWithId = _projectTaskActivityRepository.GetById(item.Id);

				if (itemWithId is null)
				{
					throw new ApiException(ApiStatusCode.NotFound, $"Activity not found {item.Id}");
				}

				if (itemWithId.AuthorId != user.Id)
				{
					throw new ApiException(ApiStatusCode.NotAllow, $"You are not an author of an {itemWithId.Type} {itemWithId.Id}");
				}

				if (itemWithId.TaskId != item.TaskId)
				{
					throw new ApiException(ApiStatusCode.NotAllow, $"Cannot move {itemWithId.Type} {itemWithId.Id} to an another task");
				}

				item.Type = ProjectTaskActivityType.CommentChanged;
			}
			else
			{
				item.ProjectId = projectTask.ProjectId;
				item.AuthorId = user.Id;
			}

			bool errorOnNotFoundOldValue = true;
			SaveTaskActivity(item, projectTask, user, null, errorOnNotFoundOldValue);
			// Touch is applied to the task after the activity is stored.
			_projectTaskRepository.Touch([item.TaskId]);

			// Attachments are linked to item.Id as it stands after SaveTaskActivity, so each file
			// is stored with a separate attachment save.
			if (item.FileIds.FastAny())
			{
				foreach (long fileId in item.FileIds)
				{
					Save(new Contracts.Projects.ProjectAttachment
						{
							EntityId = item.Id,
							EntityType = EntityTypes.ProjectTaskActivity,
							FileId = fileId,
							OwnerId = user.Id
						},
						user);
				}
			}

			var savedComment = Map(item);

			// The update flag comes only from Type. A new item that arrives already typed
			// CommentChanged is also logged as an update.
			bool isUpdate = item.Type == ProjectTaskActivityType.CommentChanged;
			LogMcpTaskAction(user.Id, isUpdate ? "task_update_comment" : "task_add_comment",
				item.TaskId, isUpdate ? "CommentChanged" : "Comment", savedComment.ToString());

			return savedComment;
		}

		/// <summary>
		/// Loads the task without any rights check and throws NotFound if it is missing. Performers
		/// are filled by a second repository call.
		/// </summary>
		private ProjectTask GetTaskWithoutCheckRights(long taskId, User user)
		{
			ProjectTask task = _projectTaskRepository.GetById(taskId, user); 
			if (task is null)
			{
				throw new ApiException(ApiStatusCode.NotFound, $"Task not found {taskId}");
			}

			task.Performers = _projectTaskRepository.GetPerformersByTaskId(task.Id);
			return task;
		}

		/// <summary>
		/// A null sprint State becomes ProjectState.Current. Updated, Timestamp and DeleteUserId
		/// are not carried over.
		/// </summary>
		private static Contracts.Projects.ProjectSprint MapSprintModel(SprintModel x)
		{
			return new Contracts.Projects.ProjectSprint
			{
				AuthorId = x.AuthorId,
				Description = x.Description,
				EndDate = x.EndDate,
				Id = x.Id,
				ProjectId = x.ProjectId,
				Name = x.Name,
				StartDate = x.StartDate,
				Type = x.Type,
				Color = x.Color,
				Flags = x.Flags,
				Status = x.Status,
				IsFavorite = x.IsFavorite,
				State = x.State ?? ProjectState.Current,
				Order = x.Order
			};
		}

		/// <summary>
		/// This single-parameter overload passes no container, so Parent stays unset. It can serve
		/// as a method group in LINQ calls.
		/// </summary>
		private static SprintModel MapSprintModel(Contracts.Projects.ProjectSprint x)
		{
			return MapSprintModel(x, null);
		}

		/// <summary>
		/// When a container with a tree is given, the sprint's Parent is the tree item of its
		/// ProjectId. A missing item leaves Parent null.
		/// </summary>
		private static SprintModel MapSprintModel(Contracts.Projects.ProjectSprint x, ProjectResultContainer container)
		{
			var dto = new SprintModel
			{
				AuthorId = x.AuthorId,
				Description = x.Description,
				EndDate = x.EndDate,
				Id = x.Id,
				ProjectId = x.ProjectId,
				Name = x.Name,
				StartDate = x.StartDate,
				Type = x.Type,
				Flags = x.Flags,
				Color = x.Color,
				Status = x.Status,
				State = x.State,
				Order = x.Order,
				Updated = x.Updated,
				Timestamp = x.Timestamp,
				DeleteUserId = x.DeleteUserId,
				IsFavorite = x.IsFavorite
			};

			if (container?.Tree != null)
			{
				if (container.Tree.TryGetValue(x.ProjectId, out var tree))
				{
					dto.Parent = tree;
				}
			}

			return dto;
		}

		/// <summary>
		/// A null State becomes Current. Updated, DeleteUserId and RootProjectId are not set here,
		/// which is why Save assigns RootProjectId separately.
		/// </summary>
		private static Contracts.Projects.Project MapProjectModel(ProjectModel project)
		{
			return new Contracts.Projects.Project
			{
				Description = project.Description,
				Id = project.Id,
				Name = project.Name,
				Color = project.Color,
				ImageId = project.ImageId,
				Key = project.Key,
				CustomerId = project.CustomerId,
				Type = project.Type,
				OwnerId = project.OwnerId,
				ParentId = project.ParentId,
				TemplateId = project.TemplateId,
				Status = project.Status,
				Timestamp = project.Timestamp,
				Order = project.Order,
				Flags = project.Flags,
				State = project.State ?? ProjectState.Current,
				IconId = project.IconId,
				IsFavorite = project.IsFavorite,
			};
		}

		/// <summary>
		/// Children and Sprints start as empty lists, so later code can add to them without null
		/// checks.
		/// </summary>
		private static ProjectModel MapProjectModel(Contracts.Projects.Project project)
		{
			return new ProjectModel
			{
				Description = project.Description,
				Id = project.Id,
				Name = project.Name,
				Color = project.Color,
				ImageId = project.ImageId,
				Key = project.Key,
				CustomerId = project.CustomerId,
				Type = project.Type,
				OwnerId = project.OwnerId,
				Order = project.Order,
				IconId = project.IconId,
				ParentId = project.ParentId,
				TemplateId = project.TemplateId,
				Status = project.Status,
				Flags = project.Flags,
				Timestamp = project.Timestamp,
				Updated = project.Updated,
				State = project.State,
				DeleteUserId = project.DeleteUserId,
				IsFavorite = project.IsFavorite,
				Children = new List<ProjectModel>(),
				Sprints = new List<SprintModel>(0)
			};
		}

		public ProjectModel Save(ProjectModel item, User user)
		{
			ArgumentNullException.ThrowIfNull(item, nameof(item));
			ArgumentNullException.ThrowIfNull(user, nameof(user));

			if (string.IsNullOrWhiteSpace(item.Name))
			{
				throw new ApiException(ApiStatusCode.BadRequest, "project.Name can not be empty");
			}

			Contracts.Projects.Project projectForCopy = null;
			bool needToCheckProjectStatuses = false;

			// Only access to the parent is checked here. The returned parent is reused to inherit
			// its owner and to copy its rights onto a new child.
			if (item.ParentId.HasValue)
			{
				projectForCopy = CheckRights(user, item.ParentId.Value, AccessType.None);
			}

			bool isNewProject = item.Id == 0;
			bool needRecalculateProjectGraph;

			if (isNewProject)
			{
				// A new child project is owned by the parent's owner, not the caller.
				item.OwnerId = projectForCopy?.OwnerId ?? user.Id;
				if (string.IsNullOrWhiteSpace(item.Key))
				{
					item.Key = GenerateKey(item.Name);
				}
				else
				{
					CheckProjectKey(item);
				}

				// A new top-level project needs no root lookup, since its RootProjectId stays
				// null.
				needRecalculateProjectGraph = item.ParentId.HasValue;
			}
			else
			{
				// Проект с переданным Id должен существовать. Иначе - выкидываем ошибку
				Contracts.Projects.Project projectFromDataBase = _projectRepository.GetByIds([item.Id]).FirstOrDefault();
				if (projectFromDataBase is null)
				{
					throw new ApiException(ApiStatusCode.NotFound, $"Project {item.Id} can not be found");
				}

				// For an existing project this checks the caller's rights on it as well as key
				// uniqueness.
				CheckProjectKey(item, user);

				if (projectFromDataBase.Order != item.Order || projectFromDataBase.ParentId != item.ParentId)
				{
					UpdateProjectOrder(item.Id, item.ParentId, item.Order, user);
				}

				// Statuses down the tree are rechecked only when Flags changed and the parent did
				// not.
				needToCheckProjectStatuses = projectFromDataBase.Flags != item.Flags && projectFromDataBase.ParentId == item.ParentId;

				// The root is recomputed when the project moves to another parent or has no stored
				// root yet.
				needRecalculateProjectGraph = projectFromDataBase.ParentId != item.ParentId ||
					projectFromDataBase.RootProjectId == null;
			}

			// ImageId is cleared whenever CheckImageRights returns true for it.
			if (item.ImageId != null && CheckImageRights(user, item.ImageId))
			{
				item.ImageId = null;
			}

			// CustomerId always comes from the caller, overriding the input.
			item.CustomerId = user.CustomerId;

			Contracts.Projects.Project saved = MapProjectModel(item);

			// An Order of 0 means unset. A new project gets the next order plus one, so 41 gives
			// 42, while an existing project with Id 17 gets Order 17.
			if (saved.Order == 0L)
			{
				if (saved.Id == 0L)
				{
					saved.Order = _projectRepository.GetNextOrder() + 1L;
				}
				else
				{
					saved.Order = saved.Id;
				}
			}

			if (needRecalculateProjectGraph)
			{
				if (saved.ParentId != null)
				{
					// The root is taken from the parent's chain, so a project under a nested
					// parent points at the topmost ancestor.
					Contracts.Projects.Project root = _projectRepository.GetRoot(saved.ParentId.Value);
					saved.RootProjectId = root.Id;
				}
				else
				{
					saved.RootProjectId = null;
				}
			}

			// The repository result replaces saved, and its Id is used for all dependent saves
			// below.
			saved = _projectRepository.Save(saved);

			long savedProjectId = saved.Id;

			if (isNewProject)
			{
				CopyPatternStatuses(item, savedProjectId);
			}

			SaveTypes(item, user, savedProjectId);
			SaveTaskStatuses(item.TaskStatuses, EntityTypes.Project, savedProjectId);

			// A new project checks its in-memory statuses, including copied defaults. An existing
			// one re-reads its statuses from the repository after saving.
			var statusTypes = isNewProject
				? item.TaskStatuses
				: _projectRepository.GetStatusTypes([savedProjectId], false);

			CheckProjectDefaultStatus(statusTypes);

			SaveSettings(item.Settings, savedProjectId);

			if (needToCheckProjectStatuses)
			{
				CheckAndUpdateStatusesDownTree(saved.Id, user);
			}

			// Each right on the parent is re-added to the new project, with the parent's owner
			// passed as the last argument. Kinds other than Role and User are ignored.
			if (projectForCopy is not null && isNewProject)
			{
				List<AccessRight> copyRights = _accessRightsService.GetRights(projectForCopy.Id, EntityTypes.Project);
				if (copyRights.FastAny())
				{
					var ids = new List<long> { saved.Id };
					foreach (AccessRight copyItem in copyRights)
					{
						switch (copyItem.Kind)
						{
							case AccessRightKind.Role: _accessRightsService.AddRoles(ids, new[] { copyItem.PrincipalId }, copyItem.EntityType, copyItem.Type, projectForCopy.OwnerId); break;
							case AccessRightKind.User: _accessRightsService.AddUsers(ids, new[] { copyItem.PrincipalId }, copyItem.EntityType, copyItem.Type, projectForCopy.OwnerId); break; 
						}
					}
				}
			}

			// Only the calling user's project cache is cleared.
			ClearCache(user);

			_mcpAuditService.Log(new Contracts.McpAudit.McpActionLog
			{
				UserId = user.Id,
				ToolName = isNewProject ? "project_create" : "project_update",
				EntityType = EntityTypes.Project,
				EntityId = saved.Id,
				OperationType = isNewProject ? "Create" : "Update",
				Result = $"{saved.Key} {saved.Name}"
			});

			// The return value is mapped from the stored project, so input-only data such as
			// TaskTypes, TaskStatuses and Settings is not echoed back.
			return MapProjectModel(saved);
		}

		private void ClearCache(User user)
		{
			_projectCacheService.Clear(user);
		}

		public void ClearCache(ICollection<long> userIds)
		{
			ArgumentNullException.ThrowIfNull(userIds, nameof(userIds));

			foreach (long sessionId in userIds)
			{
				_projectCacheService.Clear(sessionId);
			}
		}

		/// <summary>
		/// The name is upper-cased and transliterated, and all characters except letters and digits
		/// are stripped. An empty result falls back to "PROJECT" before the helper forms the base
		/// key. If that key is taken, key1 through key100 are tried in turn. After that, the result
		/// is the key plus "-" and a GUID, cut to 8 characters, so "ABCDEF" yields "ABCDEF-"
		/// followed by one hex digit.
		/// </summary>
		public string GenerateKey(string name)
		{
			var transliteration = name?.ToUpperInvariant().Transliteration() ?? "";
			var cleanTranslit = new string(transliteration
				.Where(char.IsLetterOrDigit)
				.ToArray());

			if (string.IsNullOrEmpty(cleanTranslit))
			{
				cleanTranslit = "PROJECT";
			}

			string key = Contracts.Helpers.ProjectStringHelper.GenerateKey(cleanTranslit);

			if (_projectRepository.Get(key) == null)
			{
				return key;
			}

			for (int i = 1; i <= 100; i++)
			{
				string candidate = $"{key}{i}";
				if (_projectRepository.Get(candidate) == null)
				{
					return candidate;
				}
			}

			return $"{key}-{Guid.NewGuid():N}".Substring(0, 8);
		}

		/// <summary>
		/// Fails for any existing project with this key, with no exception made for the project
		/// being edited.
		/// </summary>
		public void CheckProjectKey(string key)
		{
			if (_projectRepository.Get(key) != null)
			{
				throw new ApiException(ApiStatusCode.BadRequest, "Already exists project with same key " + key);
			}
		}

		private Contracts.Projects.Project CheckProjectKey(ProjectModel item, User user)
		{
			Contracts.Projects.Project project = CheckRights(user, item.Id, AccessType.None);
			CheckProjectKey(item);
			return project;
		}

		/// <summary>
		/// A match with the same Id is allowed, so saving a project with its own key passes.
		/// </summary>
		private void CheckProjectKey(ProjectModel item)
		{
			Contracts.Projects.Project exists = _projectRepository.Get(item.Key);

			if (exists == null)
			{
				return;
			}

			if (exists.Id != item.Id)
			{
				throw new ApiException(ApiStatusCode.BadRequest, "Already exists project with same key " + item.Key);
			}
		}

		/// <summary>
		/// If any status already carries a PatternId, the list is treated as ready and left alone.
		/// Otherwise the default project statuses are appended, each with PatternId set to its old
		/// Id, Id reset to 0 so it is stored as new, and EntityId set to the project.
		/// </summary>
		private void CopyPatternStatuses(ProjectModel item, long projectId)
		{
			item.TaskStatuses ??= new List<Contracts.Projects.ProjectStatusType>();
			if (item.TaskStatuses.Any(x => x.PatternId.HasValue))
			{
				//Пришёл список с изменёнными статусами, сами статусы уже готовы к сохранению. 
				return;
			}

			List<Contracts.Projects.ProjectStatusType> defaultStatuses = _projectRepository.GetStatusTypesDefault(EntityTypes.Project);
			foreach (var status in defaultStatuses)
			{
				status.PatternId = status.Id;
				status.Id = 0;
				status.EntityId = projectId;
				item.TaskStatuses.Add(status);
			}
		}

		/// <summary>
		/// Each task type is stamped with the project id, and its image is dropped under the same
		/// rule as the project image, before one batch save.
		/// </summary>
		private void SaveTypes(ProjectModel item, User user, long projectId)
		{
			if (item.TaskTypes.FastAny())
			{
				foreach (Contracts.Projects.ProjectTaskType type in item.TaskTypes)
				{
					if (type.ImageId.HasValue && CheckImageRights(user, type.ImageId))
					{
						type.ImageId = null;
					}

					type.ProjectId = projectId;
				}

				_projectTaskRepository.Save(item.TaskTypes);
			}
		}

		/// <summary>
		/// A null or empty list is a no-op. Otherwise every status is bound to the given entity
		/// type and id before saving.
		/// </summary>
		private void SaveTaskStatuses(List<Contracts.Projects.ProjectStatusType> projectStatusTypes, EntityTypes entityType, long statusTypeEntityId)
		{
			if (projectStatusTypes.FastAny())
			{
				foreach (Contracts.Projects.ProjectStatusType type in projectStatusTypes)
				{
					type.EntityType = entityType;
					type.EntityId = statusTypeEntityId;
				}

				SaveStatusInternal(projectStatusTypes);
			}
		}

		private void SaveStatusInternal(List<Contracts.Projects.ProjectStatusType> projectStatusTypes)
		{
			_projectRepository.Save(projectStatusTypes);
		}
	}
}
