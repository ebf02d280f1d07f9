/*
 * Defines a single operation that saves a received GitHub push webhook.
 */
using Storage.Server.Controllers.Controllers.Projects.Entities;

namespace Storage.Server.Controllers.Services
{
    public interface IProjectWebhookService
    {
        /// <summary>Save Webhook to DB</summary>
        public void Save(GitHubPushWebhook item);
    }
}
