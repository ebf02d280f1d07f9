/*
 * Implements the project-service operations for task links, task performers, exporting a task to
 * PDF or Word, and a set of private rights, key and state helpers used by the other partial parts
 * of ProjectService. Link removal and performer changes write to the task repository, then record
 * ProjectTaskActivity entries and an MCP audit entry. Export resolves the task by id or key and
 * checks read rights. It gathers the attachment files, both those listed for the task and those
 * referenced by URL in its description, and hands them to the export service. The result is
 * wrapped in a zip when attachments exist.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Files;
using Storage.Server.Contracts.Entities.Projects;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Files;
using Storage.Server.Services.McpAudit;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Storage.Server.Services.Impl.Projects
{
    public sealed partial class ProjectService : IProjectService, IDisposable
    {
        /// <summary>
        /// Finds attachment URLs embedded in a task description, ignoring case; group 1 holds the
        /// numeric id, so "/api/v1/Project/Attachment?id=42" yields 42.
        /// </summary>
        private static readonly Regex BodyAttachRegex = new Regex(
            @"/api/v1/Project/Attachment\?id=(\d+)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Deletes one task link after confirming the link and both of its end tasks exist and the
        /// user has write rights on the link's project; a missing link or task stops the call with
        /// NotFound before anything is deleted.
        /// </summary>
        public void DeleteLinks(long id, Contracts.Models.User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            var link = _projectTaskRepository.GetLinkById(id);
            if (link == null)
                throw new ApiException(ApiStatusCode.NotFound, $"Link id not found {id}");

            CheckRights(user, link.ProjectId, AccessType.Write);

            var from = _projectTaskRepository.GetById(link.FromId, user);
            if (from == null)
                throw new ApiException(ApiStatusCode.NotFound, $"Task not found {link.FromId}");

            var to = _projectTaskRepository.GetById(link.ToId, user);
            if (to == null)
                throw new ApiException(ApiStatusCode.NotFound, $"Task not found {link.ToId}");

            // The activities are saved only after the delete, so every logged removal refers to a
            // link that is actually gone.
            _projectTaskRepository.DeleteLink(new List<long> { id });

            // One activity is recorded on each end task, so the removal shows in the history of
            // both the source and the target task; both carry the same description and the
            // serialized link.
            var pta = new ProjectTaskActivity
            {
                AuthorId = user.Id,
                TaskId = from.Id,
                ProjectId = from.ProjectId,
                Type = ProjectTaskActivityType.RemoveLink,
                Description = $"Remove link from {from.Id}=>{to.Id}; {link.Type}",
                Json = JsonConvert.SerializeObject(link),
            };
            _projectTaskActivityRepository.Save(pta);

            pta = new ProjectTaskActivity
            {
                AuthorId = user.Id,
                TaskId = to.Id,
                ProjectId = to.ProjectId,
                Type = ProjectTaskActivityType.RemoveLink,
                Description = $"Remove link from {from.Id}=>{to.Id}; {link.Type}",
                Json = JsonConvert.SerializeObject(link),
            };
            _projectTaskActivityRepository.Save(pta);

            // The audit entry is keyed to the source task; pta.Description here is the second
            // activity's text, which matches the first.
            LogMcpTaskAction(user.Id, "task_link_remove", from.Id, "RemoveLink", pta.Description);
        }

        /// <summary>
        /// Returns the links touching the given tasks after a read-level rights check on each
        /// task's project. It also prunes links whose end task is not returned by GetByIds, and
        /// refreshes the HasLinks flag of the surviving end.
        /// </summary>
        public List<ProjectTaskLink> GetLinks(ICollection<long> taskIds, Contracts.Models.User user)
        {
            var tasksIds = _projectTaskRepository.GetByIds(taskIds, user);
            foreach (var t in tasksIds)
            {
                CheckRights(user, t.ProjectId, AccessType.None);
            }

            var res = _projectTaskRepository.GetLinks(taskIds);

            if (res.FastAny())
            {
                // Both ends of every link are collected and deduplicated so all end tasks are
                // loaded in one lookup; a task linked to several others appears once.
                var tsIds = res.Select(x => x.FromId).Distinct().ToList();
                tsIds.AddRange(res.Select(x => x.ToId));

                tsIds = tsIds.Distinct().ToList();

                var ts = _projectTaskRepository.GetByIds(tsIds, user).ToDictionary(x => x.Id);

                foreach (var link in res)
                {
                    bool isFromDelete = false;
                    bool isToDelete = false;

                    // Performers are fetched per link end, one repository call each time, and
                    // attached to the task object placed on the link.
                    if (ts.TryGetValue(link.FromId, out var from))
                    {
                        link.From = from;
                        link.From.Performers = _projectTaskRepository.GetPerformersByTaskId(link.FromId);
                    }
                    else
                    {
                        isFromDelete = true;
                        _projectTaskRepository.DeleteLinkByTaskIds(new List<long> { link.FromId });
                    }

                    if (ts.TryGetValue(link.ToId, out var to))
                    {
                        link.To = to;
                        link.To.Performers = _projectTaskRepository.GetPerformersByTaskId(link.ToId);
                    }
                    else
                    {
                        isToDelete = true;
                        _projectTaskRepository.DeleteLinkByTaskIds(new List<long> { link.ToId });
                    }

                    // When exactly one end was missing, the remaining task is re-queried for links
                    // and saved with HasLinks updated, since deleting may have removed its last
                    // one. When both ends are missing, nothing is saved.
                    if (isFromDelete && !isToDelete)
                    {
                        var links = _projectTaskRepository.GetLinks(new List<long> { link.ToId });

                        link.To.HasLinks = links.FastAny();
                        _projectTaskRepository.Save(link.To);
                    }
                    else if (!isFromDelete && isToDelete)
                    {
                        var links = _projectTaskRepository.GetLinks(new List<long> { link.FromId });

                        link.From.HasLinks = links.FastAny();
                        _projectTaskRepository.Save(link.From);
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// True only when an id is given and the file service grants the user rights to that file;
        /// a null id gives false.
        /// </summary>
        private bool CheckImageRights(Contracts.Models.User user, long? imageId)
        {
            if (imageId.HasValue && _fileService.HasRights(imageId.Value, user))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps the model to an entity, optionally fills RootProjectId from the project's root,
        /// saves it, and, when isPerformerChanged is set, rewrites the performer rows for the task.
        /// </summary>
        private ProjectTask SaveProjectTask(ProjectTaskModel projectTask, bool isPerformerChanged, bool isNeedToCheckRoot = false)
        {
            var item = projectTask.MapProjectTaskModel();

            if (isNeedToCheckRoot)
            {
                var root = _projectRepository.GetRoot(item.ProjectId);
                if (root != null)
                {
                    item.RootProjectId = root.Id;
                }
            }

            var res = _projectTaskRepository.Save(item);

            if (isPerformerChanged)
            {
                // The performer list is taken from the mapped item's Performers, falling back to
                // an empty list. For example, Performers [5, 7] with PerformerId 9 becomes [5, 7,
                // 9], and PerformerId 5 leaves [5, 7].
                var oldPerformerIds = item.Performers?.Select(x => x.UserId).ToList();
                if (!oldPerformerIds.FastAny())
                {
                    oldPerformerIds = new List<long>();
                }

                if (item.PerformerId.HasValue && oldPerformerIds != null && !oldPerformerIds.Contains(item.PerformerId.Value))
                {
                    oldPerformerIds.Add(item.PerformerId.Value);
                }

                // The performer rows use item.Id and the saved result's ProjectId together with
                // the item's RootProjectId.
                SavePerformers(item.Id, res.ProjectId, oldPerformerIds, item.RootProjectId);
            }

            return res;
        }

        /// <summary>
        /// Replaces the whole performer list of a task after a write-rights lookup. It records an
        /// AssignTask activity when the list changes, and always writes an MCP audit entry.
        /// </summary>
        public void SaveTaskPerformers(long taskId, long projectId, ICollection<long> userIds, Contracts.Models.User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            var task = GetProjectTask(taskId, user, AccessType.Write);
            if (task == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Task not found {taskId}");
            }

            // The projectId argument is overridden with the task's own project, so performer rows
            // and the activity use the stored value whatever the caller passed.
            projectId = task.ProjectId;

            // A null or empty list means remove all performers.
            if (!userIds.FastAny())
            {
                userIds = new List<long>();
            }

            List<long> oldPerformerIds;
            List<ChangeItem> changeItems;
            // The single PerformerId field is cleared and saved first, so the task no longer holds
            // a separate performer alongside the new list.
            if (task.PerformerId.HasValue)
            {
                task.PerformerId = null;
                task = _projectTaskRepository.Save(task);
            }

            SavePerformers(taskId, projectId, userIds, task.RootProjectId);
            // The previous ids are read from the task object before Performers is reloaded;
            // reversing these two lines would compare the new list with itself.
            oldPerformerIds = task.Performers?.Select(x => x.UserId).ToList();
            task.Performers = _projectTaskRepository.GetPerformersByTaskId(task.Id);

            changeItems = new List<ChangeItem>(1);
            // AddPerformersChange adds an entry only when the lists differ, so an unchanged
            // assignment writes no activity, though the audit entry below is still written.
            AddPerformersChange(changeItems, oldPerformerIds, userIds);

            if (changeItems.Count > 0)
            {
                var activity = new ProjectTaskActivity
                {
                    AuthorId = user.Id,
                    TaskId = taskId,
                    ProjectId = projectId,
                    Type = ProjectTaskActivityType.AssignTask,
                    Description = $"Task changed {taskId}",
                    Json = JsonConvert.SerializeObject(new { changeItems }),
                    ChangeItems = changeItems
                };

                SaveTaskActivity(activity, task, user, null, true);
            }

            LogMcpTaskAction(user.Id, "task_performer_changed", taskId, "PerformerChanges", JsonConvert.SerializeObject(userIds));
        }

        /// <summary>
        /// Deletes all performer rows of the task and inserts one row per id; a null or empty list
        /// leaves the task with no performers.
        /// </summary>
        private void SavePerformers(long taskId, long projectId, ICollection<long> performerIds, long? rootProjectId)
        {
            _projectTaskRepository.DeletePerformer(taskId);
            foreach (var id in performerIds ?? new List<long>())
            {
                _projectTaskRepository.SavePerformersByIds(taskId, projectId, id, rootProjectId);
            }
        }

        /// <summary>
        /// Builds a PDF or Word export of one task. When the task has attachments, it returns a zip
        /// that holds the export and each attachment file instead.
        /// </summary>
        public ExportResult ExportImmediately(ExportProjectTaskRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            var attachments = new List<ProjectAttachment>();
            var tasksAttachments = new Dictionary<long, ProjectAttachmentContainer>();
            var task = GetProjectTask(request);
            EnsureCanExportTask(task, request.User);
            // Attachments linked in the description are resolved first so they can be merged with
            // the task's own attachment list without duplicates.
            var descAttachments = ParseDescriptionAttachments(task.Description);

            if (task.HasAttachments || descAttachments.FastAny())
            {
                // Task attachments whose id also appears in the description are dropped and the
                // description entries appended, so each id appears once in the list.
                attachments = GetAttachments(task.Id, EntityTypes.ProjectTask, request.User).Where(x => !descAttachments.ContainsKey(x.Id)).ToList();
                attachments.AddRange(descAttachments.Values);

                foreach (var attachment in attachments)
                {
                    // Null entries are skipped, as are files whose stream or file model is
                    // missing. tasksAttachments then holds only files that can actually be copied,
                    // keyed by attachment id.
                    if (attachment != null)
                    {
                        var fileModel = GetAttachmentStream(attachment.Id, request.User);
                        if (fileModel != null
                            && fileModel.Item1 != null
                            && fileModel.Item2 != null)
                        {
                            tasksAttachments[attachment.Id] = new ProjectAttachmentContainer
                            {
                                Stream = fileModel.Item1,
                                Attachment = attachment,
                                Filename = fileModel.Item2.Name
                            };
                        }
                    }
                }
            }

            var msg = new ExportProjectTaskToPdfMessage
            {
                Request = request,
                Attachments = tasksAttachments
            };

            ExportResult exportResult;

            // Any format other than Pdf goes to the Word exporter.
            if (request.ExportFormat == TaskExportFormat.Pdf)
            {
                exportResult = _projectExportService.ExportPdf(msg);
            }
            else
            {
                exportResult = _projectExportService.ExportToWord(msg);
            }

            // The zip is built only when the attachment list is non-empty. It is built even if no
            // attachment stream could be opened, in which case the zip holds just the export.
            if (attachments.FastAny())
            {
                var memoryStream = new MemoryStream();
                // leaveOpen keeps memoryStream usable after the archive is disposed; disposing the
                // archive is what writes the zip's central directory.
                using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, leaveOpen: true))
                {
                    using (var stream = archive.CreateEntry(exportResult.Name).Open())
                    {
                        exportResult.Stream.CopyTo(stream);
                    }

                    foreach (var att in tasksAttachments.Values)
                    {
                        try
                        {
                            // Each attachment stream is disposed once copied. A failure on one
                            // file is logged and the rest are still added, so the zip may lack
                            // some attachments.
                            using var stream = att.Stream;
                            using (var attStream = archive.CreateEntry(att.Filename).Open())
                            {
                                stream.CopyTo(attStream);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "{ExMessage}", ex.Message);
                        }
                    }
                }

                // The stream is rewound so the caller reads the zip from its start. The original
                // export stream is disposed because its contents now live inside the zip, and the
                // name becomes the task key plus ".zip".
                memoryStream.Position = 0;
                exportResult.Name = exportResult.ProjectTask.Key + ".zip";
                exportResult.Stream.Dispose();
                exportResult.Stream = memoryStream;
            }

            return exportResult;
        }

        /// <summary>
        /// Delegates directly to the access-right service; the default AccessType.None asks for the
        /// read level.
        /// </summary>
        public bool HasRightToEntity(long id, EntityTypes entityType, Contracts.Models.User user, AccessType accessType = AccessType.None)
        {
            return _projectAccessRightService.HasRightToEntity(id, entityType, user, accessType);
        }

        /// <summary>
        /// A null user throws ArgumentNullException and a missing task throws NotFound; otherwise
        /// read rights on the task's project are checked.
        /// </summary>
        private void EnsureCanExportTask(ProjectTask task, Contracts.Models.User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            if (task == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, "Task not found");
            }

            CheckRights(user, task.ProjectId, AccessType.None);
        }

        /// <summary>
        /// When both Id and Key are set, the key lookup runs second and its result replaces the id
        /// lookup, even when the key finds nothing. With neither set, null is returned.
        /// </summary>
        private ProjectTask GetProjectTask(ExportProjectTaskRequest request)
        {
            var id = request.Id;
            var user = request.User;
            var key = request.Key;
            ProjectTask task = null;

            if (id.HasValue)
            {
                task = _projectTaskRepository.GetById(id.Value, user);
            }

            if (!string.IsNullOrEmpty(key))
            {
                task = _projectTaskRepository.GetByKey(key, user);
            }

            return task;
        }

        /// <summary>
        /// Builds the key for a new task from the top-level project: the parent chain is walked to
        /// the root, and the root's Key is joined to its next number, for example key "ABC" and
        /// next number 17 give "ABC-17".
        /// </summary>
        private string GetProjectTaskKey(long taskProjectId)
        {
            // Ids below 1 are rejected before any lookup.
            if (taskProjectId < 1)
            {
                throw new ApiException(ApiStatusCode.BadRequest, $"Invalid project id {taskProjectId} for task key");
            }

            var taskKeyPrefix = string.Empty;
            var project = _projectRepository.GetByIds(new List<long> { taskProjectId }).FirstOrDefault();
            if (project != null)
            {
                while (project != null && project.ParentId.HasValue)
                {
                    project = _projectRepository.GetByIds(new List<long> { project.ParentId.Value }).FirstOrDefault();
                }

                // The walk ends with null when some ancestor in the chain cannot be loaded, which
                // is reported as a missing root project.
                if (project == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"Root project not found {taskProjectId}");
                }

                // The next number is fetched before the key is checked, so a root with an empty
                // key reaches this call and only then fails with BadRequest.
                var taskNumber = _projectRepository.GetNextId(project.Id);

                if (string.IsNullOrWhiteSpace(project.Key))
                {
                    throw new ApiException(ApiStatusCode.BadRequest, $"Root project {project.Id} has empty key");
                }

                taskKeyPrefix = project.Key + "-" + taskNumber;
            }

            // Only reachable as empty when the starting project was not found, since every other
            // path either throws or builds a non-empty prefix.
            if (string.IsNullOrWhiteSpace(taskKeyPrefix))
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Project not found {taskProjectId}");
            }

            return taskKeyPrefix;
        }

        /// <summary>
        /// Removed, marked-to-remove, closed and marked-to-close sprints are all reported as not
        /// found, just like a missing one.
        /// </summary>
        private void CheckSprintRights(long sprintId, long projectId, Contracts.Models.User user)
        {
            var sprint = _projectSprintRepository.GetById(sprintId);

            var isSprintDeleted = sprint?.State == ProjectState.IsRemoved ||
                                  sprint?.State == ProjectState.MarkToRemove ||
                                  sprint?.State == ProjectState.Closed ||
                                  sprint?.State == ProjectState.MarkToClose;

            if (sprint == null || isSprintDeleted)
                throw new ApiException(ApiStatusCode.NotFound, $"Sprint not found {sprintId}");
            // Write rights on the sprint's project are checked only when the sprint belongs to a
            // different project than the task.
            if (sprint.ProjectId != projectId)
            {
                CheckRights(user, sprint.ProjectId, AccessType.Write);
            }
        }

        /// <summary>
        /// Requires write rights on the project of the parent task, loaded without the usual rights
        /// check.
        /// </summary>
        private void CheckParentWriteRights(long parentId, Contracts.Models.User user)
        {
            var parent = GetTaskWithoutCheckRights(parentId, user);
            CheckRights(user, parent.ProjectId, AccessType.Write);
        }

        /// <summary>
        /// Allows only one level of nesting: the proposed parent must be readable by the user and
        /// must not itself have a parent, otherwise NotAcceptable is thrown.
        /// </summary>
        private void CheckProjectTaskParent(long? parentId, Contracts.Models.User user)
        {
            if (parentId.HasValue)
            {
                var parent = GetTaskWithoutCheckRights(parentId.Value, user);
                CheckRights(user, parent.ProjectId, AccessType.None);

                if (parent.ParentId.HasValue)
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable, $"The parent task {parentId.Value} has already got a parent");
                }
            }
        }

        /// <summary>
        /// Derives a starting state for a task from its context. The parent task's state is used
        /// first, then the sprint's state when there is no parent, and the project's state when
        /// neither gave a value.
        /// </summary>
        private ProjectState? CheckAndSetProjectTaskStateByParent(ProjectTask task, Contracts.Models.User user)
        {
            if (task == null)
            {
                return null;
            }

            ProjectState? newState = null;
            var state = ProjectState.Undefined;
            if (task.ParentId.HasValue)
            {
                // A parent id takes precedence, so the sprint is not consulted for subtasks; a
                // parent whose state is Undefined still falls back to the project.
                state = _projectTaskRepository.GetById(task.ParentId.Value, user).State;
            }
            else if (task.SprintId.HasValue)
            {
                var sprint = _projectSprintRepository.GetById(task.SprintId.Value);
                if (sprint != null)
                {
                    if (sprint.State.HasValue)
                    {
                        state = sprint.State.Value;
                    }
                }
            }

            if (state == ProjectState.Undefined)
            {
                var prj = _projectRepository.GetByIds(new List<long> { task.ProjectId }).FirstOrDefault();
                if (prj != null)
                {
                    state = prj.State;
                }
            }

            // Approved or Done maps to Done, Start or Active maps to Active, and NoStart stays
            // NoStart. Every other state yields null, meaning no state is imposed.
            if (state == ProjectState.Approved || state == ProjectState.Done)
            {
                newState = ProjectState.Done;
            }
            else if (state == ProjectState.Start || state == ProjectState.Active)
            {
                newState = ProjectState.Active;
            }
            else if (state == ProjectState.NoStart)
            {
                newState = ProjectState.NoStart;
            }

            return newState;
        }

        /// <summary>
        /// Maps each distinct attachment id referenced in the description to the repository's
        /// attachment record. Digit runs too long for a long fail TryParse and are skipped, and an
        /// id repeated in the text is looked up only once.
        /// </summary>
        private Dictionary<long, ProjectAttachment> ParseDescriptionAttachments(string desc)
        {
            var atts = new Dictionary<long, ProjectAttachment>(0);

            if (!string.IsNullOrWhiteSpace(desc))
            {
                foreach (Match match in BodyAttachRegex.Matches(desc))
                {
                    if (long.TryParse(match.Groups[1].Value, out var attId)
                        && !atts.ContainsKey(attId))
                    {
                        atts.Add(attId, _projectAttachmentRepository.GetById(attId));
                    }
                }
            }

            return atts;
        }

        /// <summary>
        /// Finds the default status for tasks in a sprint. A sprint with Default flags uses its
        /// project's default project and the Project entity type. Any other sprint uses its own id
        /// with TaskCustomList. Each lookup failure is logged and null returned.
        /// </summary>
        private long? GetDefaultStatus(long sprintId)
        {
            var item = _projectSprintRepository.GetById(sprintId);

            if (item == null)
            {
                _logger.LogError("Cannot find sprint: {Sprint}", sprintId);
                return null;
            }

            var entityId = item.Id;
            var entityType = item.Flags == ProjectFlags.Default ? EntityTypes.Project : EntityTypes.TaskCustomList;

            if (item.Flags == ProjectFlags.Default)
            {
                var project = FindDefaultProject(item.ProjectId);
                if (project == null)
                {
                    _logger.LogError("Cannot find project: {ItemProjectId}", item.ProjectId);
                    return null;
                }

                entityId = project.Id;
            }

            // The 2 is passed through to the repository as given.
            var status = _projectRepository.GetEntityDefaultStatus(entityType, entityId, 2);
            if (status == null)
            {
                _logger.LogError("Cannot find default status for EntityType={EntityTypes} EntityId={EntityId}", entityType, entityId);
            }

            return status?.Id;
        }

        /// <summary>
        /// Writes an MCP audit record for a task, always tagged with the ProjectTask entity type;
        /// result carries free-form detail such as a description or serialized ids.
        /// </summary>
        private void LogMcpTaskAction(long userId, string toolName, long taskId, string operationType, string result)
        {
            _mcpAuditService.Log(new Contracts.McpAudit.McpActionLog
            {
                UserId = userId,
                ToolName = toolName,
                EntityType = EntityTypes.ProjectTask,
                EntityId = taskId,
                OperationType = operationType,
                Result = result
            });
        }

        /// <summary>
        /// Disposes the task cache when one was created.
        /// </summary>
        public void Dispose()
        {
            _projectTaskCache?.Dispose();
        }
    }
}
