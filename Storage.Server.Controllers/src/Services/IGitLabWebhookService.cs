using Storage.Server.Contracts.Projects;
using Storage.Server.Controllers.Controllers.Projects.Entities;

namespace Storage.Server.Controllers.Services;

/// <summary>
/// Доставка входящих GitLab-webhook-событий интеграций проекта.
/// </summary>
public interface IGitLabWebhookService
{
  /// <summary>
  /// Ответ — tuple (Result, Text): результат доставки и текстовый итог.
  /// </summary>
  (ProjectGitLabDeliveryResult Result, string TaskKey) HandlePush(
    GitLabPushWebhook payload,
    ProjectGitLabIntegration integration);

  void HandleMergeRequest(GitLabMergeRequestWebhook payload);

  void HandleNote(GitLabNoteWebhook payload);
}
