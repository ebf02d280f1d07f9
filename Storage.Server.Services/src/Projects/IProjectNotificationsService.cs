/*
 * Contract with a single Notify call that takes a task activity, the task, the acting user and an
 * old task.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.Projects;

public interface IProjectNotificationsService
{
    void Notify(ProjectTaskActivity projectTaskActivity, ProjectTask task, User user, ProjectTask old);
}
