/*
 * Saves tasks and their performer lists, exports one task to PDF or Word with its attachments, and
 * works out task keys, inherited task states and default statuses. A task's performers live in
 * their own rows. SavePerformers deletes all of a task's rows and writes them again, and both
 * SaveProjectTask and SaveTaskPerformers go through it. ExportImmediately loads the task and
 * gathers its stored attachments plus those linked from its description through BodyAttachRegex.
 * It hands their streams to the export service, then zips the document with the attachment files
 * when there are any. Dispose releases the task cache.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Bsa.Msa.RabbitMq.Core;
using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Helpers;
using Storage.Server.Common.Models;
using Storage.Server.Contracts;
using Storage.Server.Contracts.AttributeExchange;
using Storage.Server.Contracts.Email;
using Storage.Server.Contracts.Entities.Examples;
using Storage.Server.Contracts.Entities.Files;
using Storage.Server.Contracts.Entities.Projects;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Helpers.DiffEntities;
using Storage.Server.Contracts.Kafka;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.Projects.AttributeExchange;
using Storage.Server.Contracts.Projects.Enums;
using Storage.Server.Contracts.Projects.ms;
using Storage.Server.Contracts.Projects.ms.Attachments;
using Storage.Server.Contracts.Projects.ms.Columns;
using Storage.Server.Contracts.Projects.ms.Comments;
using Storage.Server.Contracts.Projects.ms.Kanban;
using Storage.Server.Contracts.Projects.ms.Filter;
using Storage.Server.Contracts.Projects.ms.Lead;
using Storage.Server.Contracts.Projects.ms.Projects;
using Storage.Server.Contracts.Projects.ms.SavedFilters;
using Storage.Server.Contracts.Projects.ms.Sprint;
using Storage.Server.Contracts.Projects.ms.Tasks;
using Storage.Server.Contracts.Projects.ms.Time;
using Storage.Server.Contracts.Projects.ms.Types;
using Storage.Server.Contracts.Projects.ms.Voting;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Email;
using Storage.Server.Services.Files;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.AttributeExchange;
using Storage.Server.Services.Projects.Entities;
using Storage.Server.Services.Projects.Mappers;
using Storage.Server.Services.Projects.Notifications;
using Microsoft.Extensions.Logging;

namespace Storage.Server.Services.Impl.Projects
{
	public sealed partial class ProjectService : IProjectService, IDisposable
	{
		/// <summary>
		/// Captures the numeric id from attachment download links in a task description. Matching
		/// ignores case.
		/// </summary>
		private static readonly Regex BodyAttachRegex = new Regex(@"/api/v1/Project/Attachment\?id=(\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

		private ProjectTask SaveProjectTask(ProjectTaskModel projectTask, bool isPerformerChanged, bool isNeedToCheckRoot = false)
		{
			// The model is mapped to an entity first, and the root lookup and performer list below
			// work on that entity.
			var task = projectTask.MapProjectTaskModel();

			if (isNeedToCheckRoot)
			{
				// RootProjectId is set from GetRoot of the task's project and stays unchanged if
				// no root is found.
				var parentProject = _projectRepository.GetRoot(task.ProjectId);

				if (parentProject != null)
				{
					task.RootProjectId = parentProject.Id;
				}
			}

			var newProjectTask = _projectTaskRepository.Save(task);

			// Performers are rewritten only when the caller says they changed, so ordinary saves
			// leave the rows alone.
			if (isPerformerChanged)
			{
				var performers = task.Performers?.Select(x => x.UserId).ToList() ?? new List<Int64>();
				if (!performers.FastAny()) performers = [];

				// A single PerformerId is added to the list when missing, e.g. performers [4, 9]
				// with PerformerId 2 give [4, 9, 2], while PerformerId 4 leaves [4, 9].
				if (task.PerformerId.HasValue && performers is not null)
				{
					if (!performers.Contains(task.PerformerId.Value)) performers.Add(task.PerformerId.Value);
				}

				// The project id comes from the saved task, and the task id from the mapped
				// entity.
				SavePerformers(task.Id, newProjectTask.ProjectId, performers, task.RootProjectId);
			}

			return newProjectTask;
		}

		public void SaveTaskPerformers(long taskId, long projectId, ICollection<long> userIds, User user)
		{
			ArgumentNullException.ThrowIfNull(user);

			// Read rights on the project are checked first, then Edit rights on the task through
			// GetProjectTask.
			CheckRights(user, projectId);

			var merge = GetProjectTask(taskId, user, requiredAccessType: AccessType.Edit);

			if (merge == null)
			{
				throw new ApiException(ApiStatusCode.NotFound, $"Task not found {taskId}");
			}

			// An empty list still goes through and clears every performer of the task.
			if (!userIds.FastAny()) userIds = [];

			// A single PerformerId is cleared and saved first, so afterwards the performer rows
			// are the only record of performers.
			if (merge.PerformerId != null)
			{
				merge.PerformerId = null;
				merge = _projectTaskRepository.Save(merge);
			}

			SavePerformers(taskId, projectId, userIds, merge.RootProjectId);

			// The old performers are taken from the task object before its Performers property is
			// reloaded below.
			var oldPerformers  = merge.Performers?.Select(x => x.UserId).ToList();

			var updatedTask = merge;

			updatedTask.Performers = _projectTaskRepository.GetPerformersByTaskId(updatedTask.Id);

			// An Edit activity with a Performers change item is written only when FastIsEqual
			// reports that the old and new lists differ.
			if (!oldPerformers.FastIsEqual(userIds))
			{
				var changesProps = new List<ChangeItem>
				{
					new("Performers")
					{
						OldValue = oldPerformers,
						NewValue = userIds,
					}
				};

				var activity = new ProjectTaskActivity
				{
					AuthorId    = user.Id,
					TaskId      = taskId,
					ProjectId   = projectId,
					Type        = ProjectTaskActivityType.Edit,
					Description = $"Task changed {taskId}",
					Json        = JsonConvert.SerializeObject(new {ChangeItems = changesProps}),
					ChangeItems = changesProps
				};

				SaveTaskActivity(activity, merge, user, saveChangeItems: true);
			}
		}

		private void SavePerformers(long taskId, long projectId, ICollection<long> performerIds, long? rootProjectId)
		{
			// All existing rows are removed first, so performerIds is the complete new set, not an
			// addition. A null set leaves the task with no performers.
			_projectTaskRepository.DeletePerformer(taskId);
			foreach (var x in performerIds ?? new List<long>())
			{
				_projectTaskRepository.SavePerformersByIds(taskId, projectId, x, rootProjectId);
			}
		}

		public ExportResult ExportImmediately(ExportProjectTaskRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);

			var savedAttachments     = new List<ProjectAttachment>();
			var savedAttachmentsDict = new Dictionary<long, ProjectAttachmentContainer>();

			var projectTask = GetProjectTask(request);

			// Description links are parsed first, so an attachment listed both there and on the
			// task is fetched only once.
			Dictionary<long, ProjectAttachment> descAttachments = ParseDescriptionAttachments(projectTask.Description);

			// Attachments are gathered when the task has stored ones or its description links to
			// some.
			if (projectTask.HasAttachments || descAttachments.FastAny())
			{
				// Stored attachments whose ids also appear in the description are dropped and the
				// description's entries are added back, so each id appears once. Null entries are
				// skipped in the loop.
				savedAttachments = GetAttachments(projectTask.Id, EntityTypes.Task, request.User)
							.Where(x => !descAttachments.ContainsKey(x.Id))
							.ToList();

				savedAttachments.AddRange(descAttachments.Values);

				foreach (var attachment in savedAttachments)
				{
					if (attachment is null) continue;

					var attachmentStream = GetAttachmentStream(attachment.Id, request.User);

					// Only attachments that yield both a stream and file info are exported. The
					// others are left out without an error.
					if (attachmentStream is {Item1: not null, Item2: not null})
					{
						savedAttachmentsDict[attachment.Id] = new ProjectAttachmentContainer
															  {
																  Stream     = attachmentStream.Item1,
																  Attachment = attachment,
																  Filename   = attachmentStream.Item2.Name
															  };
					}
				}
			}

			// Any format other than Pdf goes to the Word exporter.
			var message = new ExportProjectTaskToPdfMessage { Request = request, Attachments = savedAttachmentsDict };

			// запрошена в pdf
			ExportResult exportResult = request.ExportFormat == TaskExportFormat.Pdf
											? _projectExportService.ExportPdf(message)
											: _projectExportService.ExportToWord(message);

			// The zip is built whenever any attachment was listed, even if none of their streams
			// opened. In that case it holds only the document.
			if (savedAttachments.FastAny())
			{
				// собираем архив с файлами

				var resultStream = new MemoryStream();

				// leaveOpen true keeps resultStream usable after the archive is disposed, which is
				// when the zip's central directory is written into it.
				using (var zipArchive = new ZipArchive(resultStream, ZipArchiveMode.Create, true))
				{
					// The exported document goes in first, copied from the current position of its
					// stream.
					using (var entryStream = zipArchive.CreateEntry(exportResult.Name).Open())
					{
						exportResult.Stream.CopyTo(entryStream);
					}

					foreach (var pair in savedAttachmentsDict.Values)
					{
						// Each attachment stream is disposed after copying. A failure is logged,
						// and the remaining files still go in.
						try
						{
							using var attachmentAttachmentStream = pair.Stream;

							using (var attachmentEntryStream = zipArchive.CreateEntry(pair.Filename).Open())
							{
								attachmentAttachmentStream.CopyTo(attachmentEntryStream);
							}
						}
						catch (Exception ex)
						{
							_logger.LogError(ex, "{ExMessage}", ex.Message);
						}
					}
				}

				// The stream is rewound so the caller reads the zip from its start.
				resultStream.Position = 0;

				// The result is named after the task key, e.g. ABC-12.zip. The document stream is
				// disposed and replaced by the archive.
				exportResult.Name   = $"{exportResult.ProjectTask.Key}.zip";
				exportResult.Stream.Dispose();
				exportResult.Stream = resultStream;
			}

			return exportResult;
		}

		public bool HasRightToEntity(long id, EntityTypes entityType, User user, AccessType accessType = AccessType.None)
		{
			return _projectAccessRightService.HasRightToEntity(id, entityType, user, accessType);
		}

		private ProjectTask GetProjectTask(ExportProjectTaskRequest request)
		{
			var     id   = request.Id;
			var     user = request.User;
			var     key  = request.Key;
			ProjectTask projectTask = null;

			if (id.HasValue)
			{
				projectTask = _projectTaskRepository.GetById(id.Value, user);
			}

			// When both id and key are given, the key lookup overrides the id. With neither, null
			// is returned.
			if (!string.IsNullOrEmpty(key))
			{
				projectTask = _projectTaskRepository.GetByKey(key, user);
			}

			return projectTask;
		}

		private string GetProjectTaskKey(long taskProjectId)
		{
			var result = string.Empty;

			// Ids below 1 and unknown projects give an empty key.
			if (taskProjectId < 1) return result;

			var project = _projectRepository.GetByIds([taskProjectId]).FirstOrDefault();

			if (project != null)
			{
				// Ищем родительство если оно отличается от текущего
				while (project is not null && project.ParentId.HasValue)
				{
					// Each step loads the parent until a project without a ParentId is reached. A
					// missing link in the chain ends the loop with null.
					project = _projectRepository.GetByIds([project.ParentId.Value]).FirstOrDefault();
				}

				if (project is null)
				{
					throw new ApiException(ApiStatusCode.NotFound, $"Root project not found {taskProjectId}");
				}

				// The key is the root's Key plus the number GetNextId returns for that root, e.g.
				// Key ABC and number 42 give ABC-42. Tasks of all subprojects therefore share the
				// root's numbering.
				var next = _projectRepository.GetNextId(project.Id);

				result = $"{project.Key}-{next}";
			}

			return result;
		}

		private void CheckProjectTaskParent(long? parentId, User user)
		{
			// Tasks nest only one level deep, so a parent that already has a parent is refused.
			if (parentId.HasValue)
			{
				var parentProjTask = GetTaskWithoutCheckRights(parentId.Value, user);

				if (parentProjTask.ParentId.HasValue)
				{
					throw new ApiException(ApiStatusCode.NotAcceptable, $"The parent task {parentId.Value} has already got a parent");
				}
			}
		}

		private ProjectState? CheckAndSetProjectTaskStateByParent(ProjectTask task, User user)
		{
			// Returns the state a task inherits, or null when that state has no mapping. A null
			// task gives null.
			if (task is null) return null;

			ProjectState? result    = null;
			var parentProjectState = ProjectState.None;

			// The source is the parent task if there is one, otherwise the sprint if it has a
			// State.
			if (task.ParentId.HasValue)
			{
				var parentProjTask = _projectTaskRepository.GetById(task.ParentId.Value, user);
				parentProjectState = parentProjTask.State;
			}
			else if (task.SprintId.HasValue)
			{
				var parentSprint = _projectSprintRepository.GetById(task.SprintId.Value);

				if (parentSprint is { State: not null })
				{
					parentProjectState = parentSprint.State.Value;
				}
			}

			// A None state from either source, or having neither source, falls back to the state
			// of the task's project.
			if (parentProjectState == ProjectState.None)
			{
				// Если спринт по каким-то причинам нет
				var parentProject = _projectRepository.GetByIds([task.ProjectId]).FirstOrDefault();

				if (parentProject != null)
				{
					parentProjectState = parentProject.State;
				}
			}

			// Closed and Archived map to Closed, Waiting and Temporarily map to Waiting, and
			// Active maps to Active. Any other state, such as ReadyToDo, gives null.
			if (parentProjectState == ProjectState.Closed || parentProjectState == ProjectState.Archived)
			{
				result = ProjectState.Closed;
			}
			else if (parentProjectState == ProjectState.Waiting || parentProjectState == ProjectState.Temporarily)
			{
				result = ProjectState.Waiting;
			}
			else if (parentProjectState == ProjectState.Active)
			{
				result = ProjectState.Active;
			}

			return result;
		}

		private Dictionary<long, ProjectAttachment> ParseDescriptionAttachments(string desc)
		{
			var result = new Dictionary<long, ProjectAttachment>(0);

			if (!string.IsNullOrWhiteSpace(desc))
			{
				var matches = BodyAttachRegex.Matches(desc);

				foreach (Match match in matches)
				{
					// Each id is looked up once even if it is linked several times. Digit runs too
					// long for a long fail TryParse and are skipped.
					if (long.TryParse(match.Groups[1].Value, out var attachmentId) && !result.ContainsKey(attachmentId))
					{
						// The stored value is whatever GetById returns for that id.
						result.Add(attachmentId, _projectAttachmentRepository.GetById(attachmentId));
					}
				}
			}

			return result;
		}

		private long? GetDefaultStatus(long sprintId)
		{
			var sprintById = _projectSprintRepository.GetById(sprintId);

			if (sprintById is null)
			{
				_logger.LogError("Cannot find sprint: {sprint}", sprintId);

				return null;
			}

			// A sprint with flags uses its own id together with EntityTypes.Projects.
			var itemProjectId = sprintById.Id;
			var entityType    = sprintById.Flags == ProjectFlags.None ? EntityTypes.Project : EntityTypes.Projects;

			// A sprint with ProjectFlags.None takes its default status from the default project of
			// its project, looked up as EntityTypes.Project.
			if (sprintById.Flags == ProjectFlags.None)
			{
				var projectById = FindDefaultProject(sprintById.ProjectId);

				if (projectById is null)
				{
					_logger.LogError("Cannot find project: {ItemProjectId}", sprintById.ProjectId);

					return null;
				}

				itemProjectId = projectById.Id;
			}

			var def = _projectRepository.GetEntityDefaultStatus(entityType, itemProjectId, 2);

			// Every failed lookup here is logged and returns null rather than throwing.
			if (def is null)
			{
				_logger.LogError("Cannot find default status for EntityType={EntityTypes} EntityId={EntityId}", entityType, itemProjectId);
			}

			return def?.Id;
		}

		public void Dispose()
		{
			// The null-conditional call means Dispose does nothing when no cache exists.
			_projectTaskCache?.Dispose();
		}
	}
}
