/*
 * Contract for acting on a task change, given the activity, the user, and the new and old task.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.Impl.Projects
{
    public interface IProjectNotificationsService
    {
        void Notify(ProjectTaskActivity projectTaskActivity, ProjectTask task, User user, ProjectTask old);
    }
}
