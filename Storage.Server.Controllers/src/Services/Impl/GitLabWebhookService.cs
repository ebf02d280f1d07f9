/*
 * Handles GitLab push webhooks by turning the pushed commit into an activity entry on a project
 * task. HandlePush first checks that the payload's repository and ref match the integration. It
 * takes the task key from a "board:" line of the first commit's message, or else from the
 * message's first word. It finds the task within the integration's root project and saves a
 * sanitised text summary with the raw commit as JSON. The result value tells the caller whether
 * the push was ignored, matched no task, or was delivered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Controllers.Controllers.Projects.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Services;
using Storage.Server.Services.Impl.Projects;

namespace Storage.Server.Controllers.Services.Impl;

public sealed class GitLabWebhookService : IGitLabWebhookService
{
    private readonly IProjectTaskRepository _projectTaskRepository;
    private readonly IProjectTaskActivityRepository _projectTaskActivityRepository;
    private readonly IXssProtectionService _xssProtectionService;

    public GitLabWebhookService(
        IProjectTaskRepository projectTaskRepository,
        IProjectTaskActivityRepository projectTaskActivityRepository,
        IXssProtectionService xssProtectionService)
    {
        _projectTaskRepository = projectTaskRepository;
        _projectTaskActivityRepository = projectTaskActivityRepository;
        _xssProtectionService = xssProtectionService;
    }

    /// <summary>
    /// Writes the header and then one line per path, and writes nothing at all when FastAny reports
    /// no entries.
    /// </summary>
    private static void AppendChanges(List<string>? headCommitAdded, StringBuilder description, string value)
    {
        if (headCommitAdded.FastAny())
        {
            description.AppendLine(value);

            foreach (var add in headCommitAdded)
            {
                description.AppendLine(add);
            }
        }
    }

    /// <summary>
    /// The returned key is the stored task's Key on success, the last key tried when no task
    /// matched, and null when no key was found or the push was filtered out.
    /// </summary>
    public (ProjectGitLabDeliveryResult Result, string? TaskKey) HandlePush(
        GitLabPushWebhook payload,
        ProjectGitLabIntegration integration)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(integration);

        if (!GitLabHookFilters.MatchesRepository(integration.RepositoryPath, payload.Project?.PathWithNamespace)
            || !GitLabHookFilters.MatchesBranch(integration.Branches, payload.Ref))
        {
            return (ProjectGitLabDeliveryResult.Ignored, null);
        }

        // Only the first commit in the payload is used; any other commits in the push are not
        // read.
        var headCommit = payload.Commits?.FirstOrDefault();
        if (string.IsNullOrEmpty(headCommit?.Message))
        {
            return (ProjectGitLabDeliveryResult.TaskNotFound, null);
        }

        var mas = headCommit.Message
            .Split(new[] { Environment.NewLine, "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);

        var taskKey = string.Empty;

        // Each line is split at every colon, and a line whose first part lowercases to "board"
        // sets the key. The last such line wins. "Fix\nboard: ABC-12" gives "ABC-12", while
        // "board: A:B" gives only "A".
        foreach (var s in mas)
        {
            if (!string.IsNullOrEmpty(s))
            {
                var master = s.Split(":", StringSplitOptions.None);

                if (master.Length > 1 && master[0].ToLowerInvariantLocal() == "board")
                {
                    taskKey = master[1].TrimStart().TrimEnd();
                }
            }
        }

        var task = FindTask(taskKey, integration.ProjectId);
        if (task == null)
        {
            // Backward compatibility for simple commit messages that only contain the task key at the beginning.
            var messageParts = headCommit.Message.Split(" ", StringSplitOptions.None);
            if (messageParts.Length > 0)
            {
                taskKey = messageParts[0];
            }

            task = FindTask(taskKey, integration.ProjectId);
        }

        if (task == null)
        {
            return (ProjectGitLabDeliveryResult.TaskNotFound, string.IsNullOrEmpty(taskKey) ? null : taskKey);
        }

        var description = new StringBuilder("Push" + Environment.NewLine);
        description.AppendLine($"Message:{headCommit.Message}");
        description.AppendLine($"Id:{headCommit.Id}");
        description.AppendLine($"Url:{headCommit.Url}");
        description.AppendLine($"Author:{headCommit.Author.Name}");
        description.AppendLine($"AuthorEmail:{headCommit.Author.Email}");
        description.AppendLine();

        AppendChanges(headCommit.Added, description, "Added:");
        AppendChanges(headCommit.Removed, description, "Removed:");
        AppendChanges(headCommit.Modified, description, "Modified:");

        // A task with no performer is recorded with author -1. The description is sanitised, but
        // the Json holds the commit exactly as received.
        var projectActivity = new ProjectTaskActivity
        {
            AuthorId = task.PerformerId ?? -1,
            TaskId = task.Id,
            ProjectId = task.ProjectId,
            Type = ProjectTaskActivityType.Webhook,
            Description = _xssProtectionService.Sanitize(description.ToString()),
            Json = JsonConvert.SerializeObject(headCommit)
        };

        _projectTaskActivityRepository.Save(projectActivity);

        return (ProjectGitLabDeliveryResult.Delivered, task.Key);
    }

    /// <summary>
    /// An empty key returns null without touching the repository; other keys are looked up within
    /// the given root project.
    /// </summary>
    private ProjectTask? FindTask(string? key, long rootProjectId)
    {
        return string.IsNullOrEmpty(key) ? null : _projectTaskRepository.GetByKeyInRoot(key, rootProjectId);
    }

    public void HandleMergeRequest(GitLabMergeRequestWebhook payload)
    {
    }

    public void HandleNote(GitLabNoteWebhook payload)
    {
    }
}
