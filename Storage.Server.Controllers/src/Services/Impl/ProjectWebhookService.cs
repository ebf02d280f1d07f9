/*
 * Links a GitHub push to a project task and records it as a task activity. Save reads the head
 * commit message and looks for a "board:" line that names the task key. If that key finds no task,
 * it falls back to the first word of the message. When a task is found, it builds a text summary
 * of the commit and its changed file lists, sanitizes it, and stores it together with the commit
 * serialized as JSON.
 */
using System.Text;
using Newtonsoft.Json;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Controllers.Controllers.Projects.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Services;
using static Storage.Server.Common.Extensions.FileMimeType;

namespace Storage.Server.Controllers.Services.Impl;

public sealed class ProjectWebhookService : IProjectWebhookService
{
    private readonly IProjectTaskRepository _projectTaskRepository;
    private readonly IProjectTaskActivityRepository _projectTaskActivityRepository;
    private readonly IXssProtectionService _xssProtectionService;

    public ProjectWebhookService(
        IProjectTaskRepository projectTaskRepository,
        IProjectTaskActivityRepository projectTaskActivityRepository,
        IXssProtectionService xssProtectionService)
    {
        _projectTaskRepository = projectTaskRepository;
        _projectTaskActivityRepository = projectTaskActivityRepository;
        _xssProtectionService = xssProtectionService;
    }

    public void Save(GitHubPushWebhook item)
    {
        var commit = item.HeadCommit;

        // A push whose head commit has no message produces no activity at all.
        if (string.IsNullOrEmpty(commit.Message))
        {
            return;
        }

        var commitMessage = commit.Message.Split(new[] { Environment.NewLine, "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
        var taskUid = string.Empty;

        foreach (var row in commitMessage)
        {
            if (string.IsNullOrEmpty(row))
            {
                continue;
            }

            // Only the text between the first and second colon becomes the value, so "Board:
            // ABC-12" yields "ABC-12". If several board lines appear, the last one wins.
            var keyValue = row.Split(":");

            if (keyValue.Length <= 1)
            {
                continue;
            }

            var key = keyValue[0].ToLowerInvariantLocal();

            if (key == "board")
            {
                taskUid = keyValue[1].TrimStart().TrimEnd();

                continue;
            }
        }

        var projectTask = _projectTaskRepository.GetByKey(taskUid, null);

        // Возможно uid таска указан в message в начале сообщения
        if (projectTask == null)
        {
            // For example, the message "ABC-12 fix login" gives the key "ABC-12" when no board
            // line matched a task.
            var split = commit.Message.Split(" ");

            if (split.Length > 0)
            {
                taskUid = split[0];
            }

            projectTask = _projectTaskRepository.GetByKey(taskUid, null);
        }

        if (projectTask == null)
        {
            return;
        }

        var description = new StringBuilder($"Push{Environment.NewLine}");
        description.AppendLine($"Message:{commit.Message}");
        description.AppendLine($"Id:{commit.Id}");
        description.AppendLine($"Url:{commit.Url}");
        description.AppendLine($"Author:{commit.Author.Name}");
        description.AppendLine($"AuthorEmail:{commit.Author.Email}");
        description.AppendLine();
        
        AppendChanges(commit.Added, description, "Added:");
        AppendChanges(commit.Removed, description, "Removed:");
        AppendChanges(commit.Modified, description, "Modified:");

        // A task with no performer gets AuthorId -1. The description is sanitized before it is
        // stored, while Json keeps the commit unsanitized.
        var activity = new ProjectTaskActivity
        {
            AuthorId = projectTask.PerformerId ?? -1,
            TaskId = projectTask.Id,
            ProjectId = projectTask.ProjectId,
            Type = ProjectTaskActivityType.Webhook,
            Description = _xssProtectionService.Sanitize(description.ToString()),
            Json = JsonConvert.SerializeObject(commit)
        };
        
        _projectTaskActivityRepository.Save(activity);
    }

    /// <summary>
    /// Writes the heading and then one line per path. An empty list adds nothing, not even the
    /// heading, so only sections that have changes appear.
    /// </summary>
    private static void AppendChanges(List<string> headCommitAdded, StringBuilder description, string value)
    {
        if (!headCommitAdded.FastAny())
        {
            return;
        }

        description.AppendLine(value);
        foreach (var added in headCommitAdded)
        {
            description.AppendLine(added);
        }
    }
}
