/*
 * Handles an export message by building a nested JSON snapshot of a project, its descendant
 * projects, sprints and tasks, then packs it with the attachment files into a zip archive kept by
 * the file service. Handle marks the user task in progress, creates a uniquely named temp
 * directory, and collects the root project and all descendant project ids. It then loads the tasks
 * and preloads label lookups into ExportData. GetProjectTree recurses through child projects and
 * sprints, and GetSprintTree writes attachment files into the temp directory as it goes.
 * AddReferencedAttachments then adds attachments that only descriptions refer to, and after
 * data.json is written ZipDir archives, stores and links the result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using FileStorage.Core;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Files;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Handlers.Projects;

public sealed class ExportProjectTaskToJsonMessageHandler : IMessageHandler<ExportProjectMessage>
{
    /// <summary>
    /// Saved at the start, on completion and on error, and also used to link the stored archive to
    /// the task.
    /// </summary>
    private readonly ITaskRepository _taskRepository;
    private readonly IProjectService _projectService;
    private readonly IFileService _fileService;
    private readonly IUserSettingsService _userSettingsService;
    private readonly IUserService _userService;
    private readonly ILogger _logger;
    /// <summary>
    /// Used only to publish a metrics message after the archive has been saved.
    /// </summary>
    private readonly ISingleRmqBus _singleRmqBus;
    /// <summary>
    /// Queried in batches by entity for tasks and activities, and by single id for attachments
    /// found in description HTML.
    /// </summary>
    private readonly IProjectAttachmentRepository _projectAttachmentRepository;
    private readonly IProjectLabelRepository _projectLabelRepository;
    private readonly IProjectTaskAttributeRepository _projectTaskAttributeRepository;
    private readonly IProjectFlexibleTableLinkRepository _projectFlexibleTableLinkRepository;

    public ExportProjectTaskToJsonMessageHandler(
        ITaskRepository taskRepository,
        IProjectService projectService,
        IFileService fileService,
        IUserSettingsService userSettingsService,
        IUserService userService,
        ILogger<ExportProjectTaskToJsonMessageHandler> logger,
        ISingleRmqBus singleRmqBus,
        IProjectAttachmentRepository projectAttachmentRepository,
        IProjectLabelRepository projectLabelRepository,
        IProjectTaskAttributeRepository projectTaskAttributeRepository,
        IProjectFlexibleTableLinkRepository projectFlexibleTableLinkRepository)
    {
        _projectAttachmentRepository = projectAttachmentRepository;
        _projectLabelRepository = projectLabelRepository;
        _projectTaskAttributeRepository = projectTaskAttributeRepository;
        _projectFlexibleTableLinkRepository = projectFlexibleTableLinkRepository;
        _taskRepository = taskRepository;
        _projectService = projectService;
        _fileService = fileService;
        _userSettingsService = userSettingsService;
        _userService = userService;
        _logger = logger;
        _singleRmqBus = singleRmqBus;
    }

    /// <summary>
    /// Mutates the message's task and request in place. On any exception the task is saved with
    /// Error status and the exception is rethrown, and the finally block removes the temp directory
    /// in both cases.
    /// </summary>
    public void Handle(ExportProjectMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        var task = message.Task;
        // Persisting InProgress before any work lets the status change be seen while the export
        // runs.
        task.Status = UserTaskStatus.InProgress;
        _taskRepository.Save(task);

        // A GUID name keeps concurrent exports out of each other's directories, and the archive
        // path rootDir + ".zip" is derived from the same name.
        var root = Guid.NewGuid().ToString();
        var rootDir = Path.Combine(TempFileHelpers.GetTempDir(), root);
        Directory.CreateDirectory(rootDir);


        try
        {
            #region prepare data

            var user = _userService.Get(task.OwnerId);
            var timeZone = _userSettingsService.GetTimeZone(user);

            var request = message.Request;
            // Descriptions are forced on because AddReferencedAttachments scans their HTML, and
            // all attributes are forced on so none are left out of the export.
            request.IncludeDescription = true;
            request.IncludeAllAttributes = true;
            // Only the first id in the request becomes the export root; the request's id list is
            // replaced below.
            var project = _projectService.GetProject(user, request.ProjectIds.FirstOrDefault());
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("Begin ExportProject {ProjectId} to {TaskId}", project.Id, task.Id);

            var projectIds = new List<long> { project.Id };
            // Descendant ids are appended in pre-order: root 1 with children 2 (which has child 3)
            // and 4 gives [1, 2, 3, 4].
            GetProjectIds(ref projectIds, project);

            request.ProjectIds = projectIds;

            // Blocks on the async query because Handle itself is synchronous.
            var resultItems = _projectService.GetAsync(request, true).Result;
            // Links for every exported task are fetched in one call and filtered per task by
            // FromId in GetSprintTree.
            var tasksLinks = _projectService.GetLinks(resultItems.Select(t => t.Id).ToList(), user);

            // Labels for all projects and tasks are loaded once here instead of per project or per
            // task.
            var data = CreateExportData(projectIds, resultItems);

            var projectTree = GetProjectTree(project, resultItems, tasksLinks, user, rootDir, data);

            // Must run after the whole tree is built, since it walks the finished tree and needs
            // the ids of every attachment already exported.
            AddReferencedAttachments(projectTree, projectIds, rootDir);

            // data.json sits beside the attachment files so the archive contains both.
            var json = JsonSerializer.Serialize(projectTree);
            var dataFile = Path.Combine(rootDir, "data.json");
            File.WriteAllText(dataFile, json);

            // The "s" format gives a sortable UTC timestamp; this name is what the stored file is
            // called, not the temp archive path.
            var zipFileName = $"{project.Name}_{DateTime.UtcNow:s}.export";


            #endregion

            ZipDir(user, task, zipFileName, rootDir);

            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("End ExportProject {ProjectId} to {TaskId}", project.Id, task.Id);

            // Completed is set only after the archive has been stored and linked.
            task.Status = UserTaskStatus.Completed;

            _taskRepository.Save(task);
        }
        catch (Exception)
        {
            task.Status = UserTaskStatus.Error;

            _taskRepository.Save(task);

            throw;
        }
        finally
        {
            #region clean up

            // delete tmp folder
            Directory.Delete(rootDir, true);
            // delete archive
            var archiveFileName = rootDir + ".zip";
            // The archive is also deleted here because ZipDir may throw before reaching its own
            // clean-up.
            if (File.Exists(archiveFileName))
            {
                File.Delete(archiveFileName);
            }

            #endregion
        }
    }

    /// <summary>
    /// Recursively turns a project into a ProjectTree; ts carries the status list inherited from
    /// the parent. A root project (no Parent) loads its task types and its own statuses, a project
    /// whose Flags equal UseCustomStatus loads its own statuses, and any other project keeps the
    /// inherited list, which is then passed on to its children and sprints.
    /// </summary>
    private ProjectTree GetProjectTree(ProjectModel project, List<ProjectTaskModel> tasks, List<ProjectTaskLink> taskLinks, User user, string rootPath, ExportData data, List<ProjectStatusType> ts = null)
    {
        var projectStatuses = ts;
        var tree = new ProjectTree { OldId = project.Id, Project = project };

        // if main
        if (project.Parent == null)
        {
            var projectTypes = _projectService.GetTypes(project.Id, user);
            tree.Types = projectTypes.Select(t => new TaskType { OldId = t.Id, Type = t }).ToList();

            projectStatuses = _projectService.GetStatusTypes(new ProjectEntityStatusesRequest
            {
                EntityIds = new List<long> { project.Id },
                EntityType = EntityTypes.Project
            }, user);

            tree.IsMain = true;
        }

        // An equality test, so this branch runs only when Flags is exactly UseCustomStatus.
        if (project.Flags == ProjectFlags.UseCustomStatus)
        {
            projectStatuses = _projectService.GetStatusTypes(new ProjectEntityStatusesRequest
            {
                EntityIds = new List<long> { project.Id },
                EntityType = EntityTypes.Project
            }, user);
        }

        // The list is null only for a non-root project without custom statuses that inherited
        // none.
        if (projectStatuses != null)
            tree.Statuses = projectStatuses.Select(s => new TaskStatus { OldId = s.Id, Status = s }).ToList();

        tree.Labels = data.GetLabels(project.Id);
        tree.Attributes = GetAttributeLinks(project.Id);
        tree.FlexibleTables = _projectFlexibleTableLinkRepository.GetByProjectId(project.Id).ToList();

        // Children receive projectStatuses, so a child without custom statuses reuses this
        // project's list.
        if (project.Children.FastAny())
        {
            var childs = new List<ProjectTree>();
            foreach (var childProject in project.Children)
            {
                var child = GetProjectTree(childProject, tasks, taskLinks, user, rootPath, data, projectStatuses);
                childs.Add(child);
            }
            tree.Childs = childs;
        }

        // Sprints receive the same status list, which GetSprintTree replaces only for sprints with
        // custom statuses.
        if (project.Sprints != null)
        {
            var sprints = new List<SprintTree>();

            foreach (var item in project.Sprints)
            {
                var sprint = GetSprintTree(item, tasks, taskLinks, user, projectStatuses, rootPath, data);
                sprints.Add(sprint);
            }
            tree.Sprints = sprints;
        }

        // Cleared only after the recursion above has read them; otherwise the serialized Project
        // would repeat data already in Childs and Sprints, and the Parent back-reference would
        // form a cycle that JsonSerializer rejects by default.
        project.Sprints = null;
        project.Children = null;
        project.Parent = null;

        return tree;
    }

    /// <summary>
    /// Builds one sprint's task tree. Tasks are flattened into taskTree first, then linked to their
    /// parents, and only root tasks (no parent in this sprint) are kept on the sprint; children stay
    /// reachable through Childs.
    /// </summary>
    private SprintTree GetSprintTree(SprintModel sprint, List<ProjectTaskModel> tasks, List<ProjectTaskLink> taskLinks, User user, List<ProjectStatusType> TaskStatuses, string rootPath, ExportData data)
    {
        // Starts from the project's status list and is replaced only when the sprint's Flags equal
        // UseCustomStatus.
        var sprintStatuses = TaskStatuses;
        var sprintTree = new SprintTree { OldId = sprint.Id, Sprint = sprint };
        if (sprint.Flags == ProjectFlags.UseCustomStatus)
        {
            sprintStatuses = _projectService.GetStatusTypes(new ProjectEntityStatusesRequest
            {
                EntityIds = new List<long> { sprint.Id },
                EntityType = EntityTypes.Sprint
            }, user);

        }
        sprintTree.Statuses = sprintStatuses.Select(s => new TaskStatus { OldId = s.Id, Status = s }).ToList();

        // Picks this sprint's tasks out of the full task list by both project id and sprint id.
        var tasksBySprint = tasks.Where(t => t.ProjectId == sprint.ProjectId && t.SprintId == sprint.Id).ToList();
        if (tasksBySprint.FastAny())
        {
            // One attachment query per sprint; the lookup yields an empty sequence for tasks
            // without attachments.
            var taskAttachments = _projectAttachmentRepository.GetByEntity(tasksBySprint.Select(t => t.Id).ToList(), EntityTypes.ProjectTask).ToLookup(a => a.EntityId);

            var taskTree = new List<TaskTree>();
            foreach (var task in tasksBySprint)
            {
                task.Attachments = taskAttachments[task.Id].ToList();
                task.HasAttachments = task.Attachments.Count > 0;
                // Drops File-type attributes from the exported task; a null attribute list stays
                // null.
                task.Attributes = task.Attributes?.Where(a => a.Type != ProjectAttributeType.File).ToList();

                SaveFileByAttachments(task.Attachments, rootPath);

                // Only links whose source is this task are kept.
                if (task.HasLinks)
                    task.Links = taskLinks.Where(l => l.FromId == task.Id).ToList();

                // Only comment activities are exported, fetched with one query per task.
                var activities = _projectService.Get(
                    new ProjectTaskActivityRequest
                    {
                        TaskId = task.Id,
                        Types = new List<int>
                        {
                            (int) ProjectTaskActivityType.Comment
                        },
                        User = user
                    }).ToList();

                FillActivityAttachments(activities, rootPath); // save files

                taskTree.Add(new TaskTree
                {
                    OldId = task.Id,
                    Task = task,
                    ParentId = task.ParentId,
                    HasChilds = task.HasChildren,
                    HasAttachments = task.HasAttachments,
                    HasLinks = task.HasLinks,
                    Activities = activities,
                    LabelIds = data.GetTaskLabelIds(task.Id)
                });
            }

            // Children are linked in a second pass so a child is found whatever its position in
            // the list. Example: task 10 (no parent, HasChilds) and task 11 (ParentId 10) give
            // 10.Childs = [11], and only task 10 remains a root.
            foreach (var task in taskTree)
            {
                if (task.HasChilds)
                {
                    var childs = taskTree.Where(t => t.ParentId == task.OldId).ToList();
                    task.Childs = childs;
                }
            }
            // A task whose ParentId points at a task outside this sprint has no parent in this
            // list, so it is kept as a root task, with its parent cleared for the import.
            sprintTree.Tasks = taskTree.Where(t => !t.ParentId.HasValue || taskTree.All(p => p.OldId != t.ParentId)).ToList();
            sprintTree.Tasks.ForEach(t => t.Task.ParentId = null);

        }


        return sprintTree;
    }

    /// <summary>
    /// Null repository results become empty lists. Labels are keyed by project id, and TaskLabels
    /// maps each task id to its label ids; a lookup returns an empty sequence for an absent key.
    /// </summary>
    private ExportData CreateExportData(
        ICollection<long> projectIds,
        ICollection<ProjectTaskModel> tasks
    )
    {
        var projectLabels = _projectLabelRepository.GetByProject(projectIds) ?? [];
        var taskLabels = _projectLabelRepository.GetLinksByIds(
                tasks.Select(t => t.Id).ToList(),
                EntityTypes.ProjectTask)
            ?? [];

        return new ExportData
        {
            Labels = projectLabels.ToLookup(l => l.ProjectId),
            TaskLabels = taskLabels.ToLookup(l => l.EntityId, l => l.LabelId)
        };
    }

    /// <summary>
    /// Loads the option values of each attribute with one query per attribute and clears ValuesJson
    /// once Values has been filled.
    /// </summary>
    private List<ProjectAttributeLink> GetAttributeLinks(long projectId)
    {
        var attrs = _projectTaskAttributeRepository.Get(projectId, null) ?? [];

        foreach (var attr in attrs)
        {
            attr.Values = _projectTaskAttributeRepository.GetOptions(
                projectId,
                attr.AttributeId);

            attr.ValuesJson = null;
        }

        return attrs;
    }

    private void FillActivityAttachments(List<ProjectTaskActivityModel> activities, string rootPath)
    {
        // Returns early so no query is made with an empty id list.
        if (activities.Count == 0)
            return;

        var attachmentsLookup = _projectAttachmentRepository
            .GetByEntity(activities.Select(a => a.Id).ToList(), EntityTypes.ProjectTaskActivity)
            .ToLookup(a => a.EntityId);

        foreach (var activity in activities)
        {
            activity.Attachments = attachmentsLookup[activity.Id].ToList();
            activity.HasAttachments = activity.Attachments.Count > 0;
            SaveFileByAttachments(activity.Attachments, rootPath);
        }
    }

    /// <summary>
    /// Collects the ids of every attachment already exported into one shared set, which
    /// GetMissingAttachments extends as it adds attachments. An attachment referenced from several
    /// descriptions is therefore attached only to the first task or activity visited. Only
    /// attachments from the exported projects are added.
    /// </summary>
    private void AddReferencedAttachments(
        ProjectTree projectTree,
        ICollection<long> projectIds,
        string rootPath)
    {
        var tasks = GetTasks(projectTree);
        var exportedIds = new HashSet<long>(
            tasks
                .SelectMany(t => (t.Task.Attachments ?? [])
                    .Concat(t.Activities
                        .SelectMany(a => a.Attachments ?? [])))
                .Select(a => a.Id));
        var allowedProjectIds = new HashSet<long>(projectIds);

        foreach (var taskTree in tasks)
        {
            var missingAttachments = GetMissingAttachments(taskTree.Task.Description, exportedIds, allowedProjectIds, rootPath);

            if (missingAttachments.Count > 0)
            {
                taskTree.Task.Attachments = (taskTree.Task.Attachments ?? []).Concat(missingAttachments).ToList();
                taskTree.Task.HasAttachments = true;
                taskTree.HasAttachments = true;
            }

            foreach (var activity in taskTree.Activities)
            {
                missingAttachments = GetMissingAttachments(activity.Description, exportedIds, allowedProjectIds, rootPath);

                if (missingAttachments.Count > 0)
                {
                    activity.Attachments = (activity.Attachments ?? []).Concat(missingAttachments).ToList();
                    activity.HasAttachments = true;
                }
            }
        }
    }

    /// <summary>
    /// Returns the attachments whose ids appear in the HTML and that were not yet exported, exist
    /// and belong to an exported project. Example: ids 5 and 7 in the HTML, 5 already exported and
    /// 7 in project 99, which is outside the export, give an empty list.
    /// </summary>
    private List<ProjectAttachment> GetMissingAttachments(string html, HashSet<long> exportedIds, HashSet<long> allowedProjectIds, string rootPath)
    {
        var missingAttachments = new List<ProjectAttachment>();

        foreach (var id in ProjectAttachmentLinks.GetIds(html))
        {
            if (exportedIds.Contains(id))
                continue;

            var attachment = _projectAttachmentRepository.GetById(id);

            if (attachment is null || !allowedProjectIds.Contains(attachment.ProjectId))
                continue;

            exportedIds.Add(id);
            missingAttachments.Add(attachment);
        }

        // The files are written here, so the returned attachments already have their files in the
        // export directory.
        SaveFileByAttachments(missingAttachments, rootPath);

        return missingAttachments;
    }

    /// <summary>
    /// Flattens the tree: tasks of child projects come first, then this project's sprint tasks,
    /// each task followed by its descendants.
    /// </summary>
    private static List<TaskTree> GetTasks(ProjectTree projectTree)
    {
        var tasks = new List<TaskTree>();

        foreach (var child in projectTree.Childs)
            tasks.AddRange(GetTasks(child));

        foreach (var sprint in projectTree.Sprints)
            AddTasks(sprint.Tasks, tasks);

        return tasks;
    }

    /// <summary>
    /// Pre-order: each task is added before its Childs are visited.
    /// </summary>
    private static void AddTasks(List<TaskTree> tasks, List<TaskTree> result)
    {
        foreach (var task in tasks)
        {
            result.Add(task);
            AddTasks(task.Childs, result);
        }
    }

    /// <summary>
    /// Adds each child id before descending into that child, recursing only when the child has
    /// children.
    /// </summary>
    private static void GetProjectIds(ref List<long> ids, ProjectModel project)
    {
        foreach (var child in project.Children)
        {
            ids.Add(child.Id);
            if (child.Children.FastAny())
                GetProjectIds(ref ids, child);
        }
    }

    /// <summary>
    /// Writes each attachment's content to a file named by the SHA-1 hash of its FileId, so
    /// attachments sharing a FileId are written once. A missing stream or any exception is logged
    /// and only that attachment is skipped, so its metadata stays in the JSON without a file.
    /// </summary>
    private void SaveFileByAttachments(List<ProjectAttachment> attachments, string rootPath)
    {
        foreach (var a in attachments)
        {
            try
            {
                var filename = Path.Combine(rootPath, StringHelper.GetSha1Hash($"{a.FileId}"));

                if (File.Exists(filename))
                    continue;

                using var stream = _fileService.GetStream(a.FileId);
                if (stream is null)
                {
                    _logger.LogError(
                        "File {FileId} of attachment '{AttachmentName}' is not found in storage, skipped in export",
                        a.FileId,
                        a.Name);
                    continue;
                }

                // CreateNew throws if the file appeared after the Exists check; the catch below
                // logs it.
                using var localStream = new FileStream(filename, FileMode.CreateNew);
                stream.CopyTo(localStream);
                // Flush(true) also flushes the operating system's buffers to disk before the
                // stream is closed.
                localStream.Flush(true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Not save file {FileId} of attachment '{AttachmentName}' in root path", a.FileId, a.Name);
            }
        }
    }

    /// <summary>
    /// Zips rootPath into a sibling file rootPath + ".zip", stores it through the file service
    /// under fileName, links the stored file to the user task and then publishes a metrics message
    /// for the user.
    /// </summary>
    private void ZipDir(User user, UserTask messageTask, string fileName, string rootPath)
    {
        // Placed next to the directory rather than inside it, so the archive does not include
        // itself.
        var zipDir = rootPath + ".zip";

        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation("Start zip directory {RootPath} to {ArchiveFileName}", rootPath, zipDir);

        // CreateFromDirectory throws if the destination already exists; the GUID-based name makes
        // that unlikely.
        System.IO.Compression.ZipFile.CreateFromDirectory(rootPath, zipDir);
        using (var localStream = new FileStream(zipDir, FileMode.Open))
        {
            var file = new FileEntity
            {
                AccessModifier = 1,
                MimeType = "application/zip",
                Name = fileName,
                Size = localStream.Length,
                OwnerId = user.Id
            };

            // Size is taken from the open archive stream, which is passed on as the content to
            // store.
            var result = _fileService.Save(
                new Storage.Server.Services.Files.SaveFileServiceRequest
                {
                    SkipSaveLocalStorage = true,
                    Item = file,
                    Stream = localStream,
                    User = user
                });

            // The link uses the stored file's id with the task's UserId, while the file itself is
            // owned by the user loaded from OwnerId.
            _taskRepository.AddLink(new TaskLinked { FileId = result.Id, TaskId = messageTask.Id, UserId = messageTask.UserId });
        }

        // Published only after the file has been saved and linked.
        _singleRmqBus.Publish(new CalcUserMetricsDocumentMessage { UserId = user.Id });

        // clean
        if (File.Exists(zipDir))
            File.Delete(zipDir);
    }
}
