/*
 * Runs a queued export of project tasks to a file. The handler marks the user task Running. It
 * then builds a query from the request, optionally overridden by a saved custom view, and fetches
 * the tasks. A format-specific strategy renders them to a stream, which is uploaded as a file
 * owned by the task's user and linked to the task. A metrics message is published and the task is
 * marked Completed. On any failure inside the try block, the task is saved as Fail with a
 * shortened error text and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bsa.Msa.Common.Helpers;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Contracts.Views;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Processing.Services.TasksExport.Entities;
using Storage.Server.Services.CustomViews;
using Storage.Server.Services.Files;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Settings;
using Storage.Server.Services.TasksExport;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Handlers.Projects
{
    public sealed class ExportProjectTaskMessageHandler : IMessageHandler<ExportProjectTaskMessage>
    {
        private readonly ITaskRepository _taskRepository;
        private readonly IProjectService _projectService;
        private readonly IFileService _fileService;
        private readonly IUserSettingsService _userSettingsService;
        private readonly IUserService _userService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IProjectTaskExportStrategyFactory _exportFactory;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly ICustomViewService _customViewService;



        public ExportProjectTaskMessageHandler(
            ITaskRepository taskRepository,
            IProjectService projectService,
            IFileService fileService,
            IUserSettingsService userSettingsService,
            IUserService userService,
            IMessageSettingsService messageSettingsService,
            IProjectTaskExportStrategyFactory exportFactory,
            ISingleRmqBus singleRmqBus,
            ICustomViewService customViewService)
        {
            _taskRepository = taskRepository;
            _projectService = projectService;
            _fileService = fileService;
            _userSettingsService = userSettingsService;
            _userService = userService;
            _messageSettingsService = messageSettingsService;
            _exportFactory = exportFactory;
            _singleRmqBus = singleRmqBus;
            _customViewService = customViewService;
        }

        /// <summary>
        /// Runs synchronously from start to finish. The task record is saved at each status change,
        /// so its stored status follows the progress of the export.
        /// </summary>
        public void Handle(ExportProjectTaskMessage message)
        {
            ArgumentNullException.ThrowIfNull(message);

            // The project URL is read before the task is marked Running. If this lookup throws,
            // the task keeps its previous status.
            var projectUrl = _messageSettingsService.GetDefault(
                MessageKeys.ProjectsUrl, 
                MessageKeys.ProjectsDefault);

            var task = message.Task;
            
            // This save sits outside the try block. If it throws, the task is not marked Fail.
            task.Status = UserTaskStatus.Running;
            _taskRepository.Save(task);

            try
            {
                var user = _userService.Get(message.Request.User.Id);
                var timeZone = _userSettingsService.GetTimeZone(user);

                // This is the same object as message.Request. The changes below are therefore also
                // seen by the export strategy, which receives message.Request at the Export call.
                var request = message.Request;
                request.IncludeDescription = true;
                request.NotCheckState = true;
                // When FastAny finds no states, only Active projects are queried. For example, an
                // empty States list becomes [Active].
                request.States = message.Request.States.FastAny() ? message.Request.States : new List<ProjectState> { ProjectState.Active };
                request.IncludeAllAttributes = true;

                // A custom view is applied only when an ID is given and the stored view holds a
                // CustomViewValueEntity. In every other case the request is used as built above.
                if (request.CustomViewId.HasValue)
                {
                    var customView = _customViewService.Get(
                        request.User, 
                        request.CustomViewId.Value);

                    if (customView is { Value: not null })
                    {
                        if (customView.Value is CustomViewValueEntity customViewSettings)
                        {
                            FillFilters(customViewSettings, request);
                        }
                    }
                }

                // Blocking on .Result wraps failures in AggregateException. The stored failure
                // text would then begin "AggregateException: ".
                var projectTasks = _projectService.GetAsync(request).Result;

                // The strategy chosen by ExportFormat also supplies the file name and MIME type
                // used below.
                var exportStrategy = _exportFactory.Get(message.Request.ExportFormat);
                var exportStream = exportStrategy.Export(
                    projectTasks,
                    message.Request,
                    projectUrl, 
                    timeZone);

                var fileName = exportStrategy.GetFileName();
                
                // Size is read from the stream's Length. The file is owned by the task's user,
                // while the user passed to Save is the one fetched from the request.
                var file = new FileEntity
                {
                    AccessModifier = 2,
                    Name = fileName,
                    MimeType = exportStrategy.GetMimeType(),
                    Description = "Exported from projects",
                    Size = exportStream.Length,
                    OwnerId = task.UserId
                };

                // Upload file
                var result = _fileService.Save(new SaveFileServiceRequest
                {
                    SkipSaveLocalStorage = true,
                    Item = file,
                    Stream = exportStream,
                    User = user
                });

                // Uses the ID returned by the file save, so the task can be traced to the file it
                // produced.
                _taskRepository.AddLink(new TaskLinked
                {
                    FileId = result.Id,
                    TaskId = task.Id,
                    UserId = task.UserId
                });
                
                // Published only after the file is saved and linked.
                _singleRmqBus.Publish(new CalcUserMetricsDocumentMessage
                {
                    UserId = task.UserId
                });

                // Completed is saved only after every step succeeds. If this save throws, the
                // catch block tries to save Fail instead.
                task.Status = UserTaskStatus.Completed;
                _taskRepository.Save(task);
            }
            catch (Exception e)
            {
                task.Status = UserTaskStatus.Fail;
                var msg = e.GetType().Name + ": " + e.Message;
                // The stored text is capped at 500 characters. A 620-character message keeps only
                // its first 500.
                task.Message = msg.Length > 500 ? msg.Substring(0, 500) : msg;
                _taskRepository.Save(task);
                // A bare throw keeps the original stack trace and lets the message pipeline see
                // the failure.
                throw;
            }
        }


        /// <summary>
        /// Overwrites request settings with those from the view. IncludeClosed is always replaced,
        /// while sorting, grouping and each filter are replaced only when the view supplies them.
        /// </summary>
        private static void FillFilters(CustomViewValueEntity settings, ExportProjectTasksRequest request)
        {
            if (settings == null) return;


            request.IncludeClosed = settings.IncludeClosed;

            if (settings.Sorting != null)
            {
                request.SortBy = settings.Sorting.SortBy;
                // An order string is read as descending if it contains "desc" in any case. For
                // example, "DESC" gives Desc, while "asc" or null gives Ascending.
                request.SortOrderField = (settings.Sorting.SortByOrder?.ToLowerInvariant()?.Contains("desc") ?? false) ? SortMode.Desc : SortMode.Ascending;
            }

            if (settings.Grouping != null)
            {
                request.GroupBy = settings.Grouping.GroupBy;
                request.GroupOrderField = (settings.Grouping.SortOrder?.ToLowerInvariant()?.Contains("desc") ?? false) ? SortMode.Desc : SortMode.Ascending;

                request.SubGroupBy = settings.Grouping.SubGroupBy;
                request.SubGroupField = (settings.Grouping.SubGroupSortOrder?.ToLowerInvariant()?.Contains("desc") ?? false) ? SortMode.Desc : SortMode.Ascending;
            }

            // A null Filters list is treated as empty. Types are matched case-insensitively and
            // unknown types are skipped. If a type appears twice, the later filter with values
            // wins.
            foreach (var filter in settings.Filters ?? new List<FilterConfig>())
            {
                switch (filter.Type.ToLowerInvariant())
                {
                    case "type":
                        {
                            // A filter with no values leaves the earlier request value in place.
                            if (filter.Values.FastAny())
                            {
                                request.TypeIds = filter.Values;
                            }
                        }
                        break;
                    case "priority":
                        {
                            if (filter.Values.FastAny())
                            {
                                // Priorities are stored as ints, so each value is cast.
                                request.Priorities = filter.Values.Select(x => (int)x).ToList();
                            }
                        }
                        break;
                    case "status":
                        {
                            if (filter.Values.FastAny())
                            {
                                request.Statuses = filter.Values;
                            }
                        }
                        break;
                    case "tag":
                        {
                            if (filter.Values.FastAny())
                            {
                                request.Tags = filter.Values;
                            }
                        }
                        break;
                    case "performer":
                        {
                            if (filter.Values.FastAny())
                            {
                                request.PerformerIds = filter.Values;
                            }
                        }
                        break;
                    case "author":
                        {
                            if (filter.Values.FastAny())
                            {
                                request.AuthorIds = filter.Values;
                            }
                        }
                        break;
                }
            }

            // Keeps only fields with a non-null Value whose Display is true, ordered by Order. For
            // example, A(Order 2), B(Order 1) and C(Display false) give [B, A]. A null
            // DisplayedFields sets Fields to null.
            request.Fields = settings.DisplayedFields?.Where(x => x.Value != null && x.Value.Display).OrderBy(x => x.Value.Order).Select(x => new ProjectTaskFieldName
            {
                Name = x.Key,

            }).ToList();
        }

    }
}
