/*
 * Rewrites project task descriptions so that links of the form /api/v1/files/stream?id=N point to
 * a project attachment's URL instead. It pages through matching tasks in batches. For each task it
 * collects the linked file ids, creates any missing attachments from the file info, and replaces
 * each link whose file has an attachment with that attachment's Url. The description is saved only
 * when the repository accepts it against the original text. Tasks that report failure are retried
 * for up to three more rounds after paging ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Files;

namespace Storage.Server.Processing.Commands
{
    public sealed class FixProjectTaskInlineFilesCommand : ICommand
    {
        /// <summary>
        /// Group 1 captures the digits; for example, "/API/v1/files/stream?id=42" matches
        /// case-insensitively and yields 42.
        /// </summary>
        private static readonly Regex FileStreamRegex = new Regex(@"/api/v1/files/stream\?id=(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly ILogger<FixProjectTaskInlineFilesCommand> _logger;
        private readonly IProjectTaskRepository _projectTaskRepository;
        private readonly IProjectAttachmentRepository _projectAttachmentRepository;
        private readonly IFileService _fileService;
        private readonly int _batchSize;
        private readonly int _retryCount;

        public FixProjectTaskInlineFilesCommand(
            ILoggerFactory loggerFactory,
            IProjectTaskRepository projectTaskRepository,
            IProjectAttachmentRepository projectAttachmentRepository,
            IFileService fileService,
            ISettings settings)
        {
            _logger = loggerFactory.CreateLogger<FixProjectTaskInlineFilesCommand>();
            _projectTaskRepository = projectTaskRepository;
            _projectAttachmentRepository = projectAttachmentRepository;
            _fileService = fileService;
            // The batch size comes from the "batchSize" settings attribute, falling back to 200.
            _batchSize = MessageHandlerSettingsHelper.GetAttIntValue(settings, "batchSize", 200);
            _retryCount = 3;
        }

        public void Dispose()
        {
        }

        public void Execute()
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Start FixProjectTaskInlineFilesCommand");
            }

            long lastId = 0;
            var tasks = new List<ProjectTask>();
            var notProcessed = new HashSet<ProjectTask>();

            do
            {
                tasks = _projectTaskRepository.GetBatchWithFileStreamLinks(lastId, _batchSize);
                if (!tasks.FastAny())
                {
                    _logger.LogInformation("Все задачи обработаны");
                    break;
                }

                // The id of each batch's last task is passed back as lastId, so the next call
                // continues after it.
                lastId = tasks.Last().Id;
                
                foreach (var task in tasks)
                {
                    var processed = ProcessTask(task);
                    if (!processed)
                    {
                        notProcessed.Add(task);
                    }
                }
            } while (tasks.Count == _batchSize);

            var retryIterations = 0;
            // The post-increment compares the old value, so rounds run while it is 0, 1 and 2.
            // That allows at most three retry rounds, and each round retries only the tasks that
            // failed in the round before.
            while (notProcessed.FastAny() && retryIterations++ != _retryCount)
            {
                var retryList = notProcessed;
                // A fresh set receives this round's failures, while the loop iterates over the
                // previous set.
                notProcessed = new HashSet<ProjectTask>();
                foreach (var task in retryList)
                {
                    var processed = ProcessTask(task);
                    if (!processed)
                    {
                        notProcessed.Add(task);
                    }
                }
            }

            _logger.LogInformation("End FixProjectTaskInlineFilesCommand");
        }

        /// <summary>
        /// Returns false when there is no link match, when no link could be replaced, or when the
        /// update touched no rows. Returns true when no valid id was found or the update succeeded.
        /// </summary>
        private bool ProcessTask(ProjectTask task)
        {
            var description = task.Description;
            var matches = FileStreamRegex.Matches(description);
            if (!matches.FastAny())
            {
                return false;
            }

            var fileIds = new HashSet<long>(matches.Count);
            foreach (Match match in matches)
            {
                if (!match.Success || match.Groups.Count < 2)
                {
                    continue;
                }

                // Non-numeric, overflowing or non-positive ids are ignored, and the set merges
                // repeated links to the same file.
                if (long.TryParse(match.Groups[1].Value, out var fileId) && fileId > 0)
                {
                    fileIds.Add(fileId);
                }
            }

            if (!fileIds.FastAny())
            {
                return true;
            }

            var attachments = _projectAttachmentRepository.GetByEntity(new List<long> { task.Id }, EntityTypes.ProjectTask);
            // ToDictionary throws if two existing attachments share a FileId. That exception is
            // not caught here, so it ends Execute.
            var attachmentsMap = attachments.ToDictionary(x => x.FileId);

            foreach (var fileId in fileIds)
            {
                if (!attachmentsMap.ContainsKey(fileId))
                {
                    var created = CreateOrGetAttachment(task, fileId);
                    // Only attachments saved with a positive Id are mapped. Links to missing files
                    // stay unchanged in the description.
                    if (created != null && created.Id > 0)
                    {
                        attachmentsMap[fileId] = created;
                    }
                }
            }

            var wasChanged = false;
            // Each match is parsed again in the same way, and only links whose id has a mapped
            // attachment are replaced. wasChanged records whether any replacement happened.
            var updatedDescription = FileStreamRegex.Replace(description, match =>
            {
                if (!match.Success || match.Groups.Count < 2)
                {
                    return match.Value;
                }

                if (!long.TryParse(match.Groups[1].Value, out var fileId) || fileId <= 0)
                {
                    return match.Value;
                }

                if (!attachmentsMap.TryGetValue(fileId, out var attachment))
                {
                    return match.Value;
                }

                wasChanged = true;
                return attachment.Url;
            });

            if (!wasChanged)
            {
                return false;
            }

            // Both the new and the original description are passed. Zero updated rows is logged as
            // a concurrent change, and the task counts as failed so it is retried.
            var updatedRows = _projectTaskRepository.UpdateDescription(task.Id, updatedDescription, true, description);
            if (updatedRows == 0)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("TaskId={TaskId}, ProjectId={TaskProjectId} не обновлён из-за конкурентного изменения", task.Id, task.ProjectId);
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Despite the name, this always builds a new attachment with Id 0 and a null Timestamp
        /// from the file info and returns what Save returns. It returns null when the file is not
        /// found.
        /// </summary>
        private ProjectAttachment CreateOrGetAttachment(ProjectTask task, long fileId)
        {
            var file = _fileService.GetFileInfo(fileId);
            if (file == null)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("FileId={FileId} не найден для TaskId={TaskId}, ProjectId={TaskProjectId}", fileId, task.Id, task.ProjectId);
                }

                return null;
            }

            var attachment = new ProjectAttachment
            {
                Id = 0,
                FileId = fileId,
                OwnerId = file.OwnerId,
                MimeType = file.MimeType,
                Size = file.Size,
                EntityId = task.Id,
                EntityType = EntityTypes.ProjectTask,
                Name = file.Name,
                Type = ProjectAttachmentType.Default,
                ProjectId = task.ProjectId,
                Timestamp = null
            };

            return _projectAttachmentRepository.Save(attachment);
        }
    }
}
