/*
 * Declares async creation of email background tasks, returning the stored task.
 */
using System.Threading.Tasks;
using Storage.Server.Contracts.BackgroundTasks;

namespace Storage.Server.Dal.Emails;

public interface IEmailBackgroundTaskRepository
{
    Task<EmailBackgroundTask> CreateAsync(EmailBackgroundTask task, ISessionContext ctx);
}
