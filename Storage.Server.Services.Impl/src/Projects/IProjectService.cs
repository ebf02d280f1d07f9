/*
 * Declares the service contract for projects and the things attached to them: sprints, tasks,
 * activities, attachments, attributes, status types and links. It also covers access checks,
 * ordering, batch state changes, key handling and export or import. Most operations take the
 * acting User as an argument. The interface holds no state and fixes no call order.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Projects.Entities;

namespace Storage.Server.Services.Impl.Projects
{
    public interface IProjectService
    {
        /// <summary>
        /// Returns an AccessRightBase for the user and project id, giving the caller a rights
        /// object rather than a yes or no answer.
        /// </summary>
        AccessRightBase GetMaxAccessRights(User user, long projectId);

        string GenerateKey(string name);

        void CheckProjectKey(string key);

        void CopyTasks(CopyTaskRequest request);

        /// <summary>
        /// The three state changes share one shape. Each takes a list of ids, the acting user and
        /// one target ProjectState for the whole list.
        /// </summary>
        void ChangeSprintState(List<long> ids, User user, ProjectState state);

        void ChangeTaskState(List<long> ids, User user, ProjectState state);

        void ChangeProjectState(List<long> ids, User user, ProjectState state);

        Contracts.UserTasks.UserTask Export(ExportProjectTasksRequest request);

        Contracts.UserTasks.UserTask ExportFullProject(GetProjectTaskRequest request);

        Contracts.UserTasks.UserTask ImportProject(ImportProjectRequest request);

        /// <summary>
        ///     Изменить порядок
        /// </summary>
        void UpdateSprintOrder(long id, long newOrder, User user);

        void MarkAsRead(User user, long taskId);

        void DeleteAttributeFromTask(long task, long attributeId, User user);

        ProjectTaskAttributeValue SaveAttributeValue(ProjectTaskAttributeValue value, User user);

        void DeleteAttribute(long projectId, long attributeId, User user);

        List<ProjectAttributeLink> GetAttLinks(long projectId, User user);

        ProjectAttributeLink Save(ProjectAttributeLink item, User user);

        /// <summary>
        /// The current model comes first and the old one second. Swapping the arguments swaps which
        /// side the comparison treats as the earlier state.
        /// </summary>
        List<ChangeItem> GetListChanges(ProjectTaskModel model, ProjectTaskModel old);

        List<Project> GetChildren(List<long> projectIds, User user, AccessType accessType);

        /// <summary>
        /// newId is nullable, so a caller may delete a status without supplying a second id.
        /// </summary>
        void DeleteStatus(long id, long? newId, User user);

        List<ProjectStatusType> GetStatusTypes(ProjectEntityStatusesRequest request, User user);

        List<ProjectStatusType> Save(List<ProjectStatusType> items, User user);

        void SendInvite(Contracts.Entities.LinkDataModel link, string email, User user);
        
        void ResetUser(List<long> projectIds, long userId, User user);

        void ResetRole(List<long> projectIds, List<long> roles, User user);

        void UpdateProjectOrder(long id, long newOrder, User user);

        /// <summary>
        /// Unlike CheckRights, this method has no default, so every caller must name the AccessType
        /// it needs.
        /// </summary>
        Project HasRights(User user, long projectId, AccessType accessType);

        /// <summary>
        /// When accessType is omitted, the check is made for AccessType.Admin.
        /// </summary>
        Project CheckRights(User user, long projectId, AccessType accessType = AccessType.Admin);

        /// <summary>
        /// Изменить порядок
        /// </summary>
        void UpdateOrder(long id, long newOrder, User user);

        Tuple<System.IO.Stream, FileEntity> GetAttachment(long id, Contracts.Models.User user);

        List<ProjectAttachment> GetAttachments(long id, Contracts.EntityTypes entityTypes, Contracts.Models.User user);

        void DeleteAttachment(long id, Contracts.Models.User user);

        /// <summary>
        /// These overloads find a task by its string key or by its numeric id. GetProject below
        /// follows the same pattern.
        /// </summary>
        ProjectTaskModel GetTask(string key, User user);

        ProjectTaskModel GetTask(long id, User user);

        void DeleteSprint(long id, User user);

        void DeleteActivity(List<long> ids, User user);

        void DeleteTask(long id, User user);

        void DeleteProject(long id, User user);

        /// <summary>
        /// status is nullable, so null is an accepted value for the task's status here.
        /// </summary>
        void UpdateTaskStatus(long taskId, long? status, User user);
        
        List<ProjectTaskActivityModel> Get(ProjectTaskActivityRequest request);

        ProjectModel GetProject(User user, string key);
        ProjectModel GetProject(User user, long id);

        ProjectModel GetProjectShort(long id);

        List<ProjectModel> GetProjects(User user);

        void ClearTrash(User user);

        ProjectModelResponse GetProjects(User user, GetProjectTaskRequest request);

        /// <summary>
        /// Save is overloaded on the argument type. C# picks the overload from the static type, so
        /// a ProjectModel and a SprintModel reach different methods. Each returns its own model
        /// type, except that a ProjectTaskActivity comes back as a ProjectTaskActivityModel.
        /// </summary>
        ProjectTaskActivityModel Save(ProjectTaskActivity item, User user);

        ProjectModel Save(ProjectModel item, User user);

        SprintModel Save(SprintModel item, User user);

        SprintModel GetSprint(string name, long projectId);

        ProjectAttachment Save(ProjectAttachment item, User user);

        List<ProjectTaskModel> Get(GetProjectTaskRequest request);

        List<ProjectCounters> GetCounters(GetProjectTaskRequest request);

        ProjectTaskModel Save(ProjectTaskModel model, User user);

        List<ProjectTaskType> GetTypes(long projectId, User user);
        List<ProjectTaskType> GetDefaultTypes(User user);
        void DeleteTypes(List<long> ids, User user);

        /// <summary>
        /// Types are saved as a batch, with an array in and an array out.
        /// </summary>
        ProjectTaskType[] Save(ProjectTaskType[] types, User user);

        List<Contracts.Projects.Project> GetProjects(List<long> ids);

        ProjectTaskLink SaveLink(ProjectTaskLink item, User user);

        /// <summary>
        /// GetLinks works on a list of task ids, while DeleteLinks takes a single id.
        /// </summary>
        List<ProjectTaskLink> GetLinks(List<long> taskIds, Contracts.Models.User user);

        void DeleteLinks(long id, Contracts.Models.User user);
    }
}
