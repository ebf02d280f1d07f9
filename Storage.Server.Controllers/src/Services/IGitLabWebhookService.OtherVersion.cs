namespace Storage.Server.Controllers.Services
{
    using Storage.Server.Controllers.Controllers.Projects.Entities;

    /// <summary>
    /// Обрабатывает webhook-события GitLab.
    /// </summary>
    public interface IGitLabWebhookService
    {
        /// <summary>
        /// Обрабатывает webhook push.
        /// </summary>
        /// <param name="payload">Событие push.</param>
        void HandlePush(GitLabPushWebhook payload);

        /// <summary>
        /// Обрабатывает webhook merge request.
        /// </summary>
        /// <param name="payload">Событие merge request.</param>
        void HandleMergeRequest(GitLabMergeRequestWebhook payload);

        /// <summary>
        /// Обрабатывает webhook note.
        /// </summary>
        /// <param name="payload">Событие note.</param>
        void HandleNote(GitLabNoteWebhook payload);
    }
}
