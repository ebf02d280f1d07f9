/*
 * Declares the contract for projects and their sprints, tasks, statuses, attributes, attachments,
 * links and activity records, along with export, import, ordering and state changes. Most members
 * take the acting User, while some take only ids or request objects. Save, GetTask, GetProject,
 * Export and GetProjectsAsync are overloaded, so the compile-time type of the argument picks the
 * member. Synchronous and Task-returning members sit side by side, and only the latter can be
 * awaited.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Projects.Entities;

namespace Storage.Server.Services.Projects
{
    public interface IProjectService
    {
        void ClearCache(ICollection<long> userIds);
        List<ProjectTaskType> GetTypesWithHierarchy(ProjectIdsRequest request, User user);
        AccessRightBase GetMaxAccessRights(User user, long projectId);
        string GenerateKey(string name);
        void CheckProjectKey(string key);
        void CopyTasks(CopyTaskRequest request);
        /// <summary>
        /// ChangeSprintState, ChangeTaskState and ChangeProjectState share one signature, so a call
        /// compiles with ids of any entity kind; only the method chosen decides which entity the
        /// ids are taken as.
        /// </summary>
        void ChangeSprintState(ICollection<long> ids, User user, ProjectState state);
        void ChangeTaskState(ICollection<long> ids, User user, ProjectState state);
        void ChangeProjectState(ICollection<long> ids, User user, ProjectState state);
        /// <summary>
        /// The two Export overloads differ only by request type and both return a UserTask, while
        /// ExportImmediately takes the same single-task request type and returns an ExportResult
        /// instead.
        /// </summary>
        UserTask Export(ExportProjectTasksRequest request);
        UserTask Export(ExportProjectTaskRequest request);
        ExportResult ExportImmediately(ExportProjectTaskRequest request);
        UserTask ExportFullProject(GetProjectTaskRequest request);
        UserTask ImportProject(ImportProjectRequest request);
        void UpdateSprintOrder(long id, long newOrder, long? newProjectId, User user);
        void MarkAsRead(User user, long taskId);
        void DeleteAttributeFromTask(long taskId, long attributeId, User user);
        ProjectTaskAttributeValue SaveAttributeValue(ProjectTaskAttributeValue value, User user);
        void DeleteAttribute(long projectId, long attributeId, User user);
        List<ProjectAttributeLink> GetAttLinks(long projectId, User user);
        List<ProjectAttributeLink> GetProjectAttributeLinksByNameType(string attributeName, ProjectAttributeType projectAttributeType);
        ProjectAttributeLink Save(ProjectAttributeLink item, User user);

        /// <summary>
        /// The current model comes first and old second; both are ProjectTaskModel, so swapping
        /// them still compiles.
        /// </summary>
        List<ChangeItem> GetListChanges(ProjectTaskModel model, ProjectTaskModel old);
        List<Contracts.Projects.Project> GetChildren(ICollection<long> projectIds, User user, AccessType accessType);

        void DeleteStatus(long id, long? newId, User user);
        ProjectStatusType ChangeProjectDefaultStatus(long entityId, EntityTypes entityType, long statusId, User user);
        List<ProjectStatusType> GetStatusTypes(ProjectEntityStatusesRequest request, User user);
        List<ProjectStatusType> Save(List<ProjectStatusType> items, User user);

        void SendInvite(Contracts.Entities.LinkDataModel link, string email, User user);
        void ResetUser(ICollection<long> projectIds, long userId, User user);
        void ResetRole(ICollection<long> projectIds, ICollection<long> roles, User user);

        /// <summary>
        /// UpdateProjectOrder takes the parent before the order, while UpdateOrder (like
        /// UpdateSprintOrder) takes the order before the parent; since an int converts to both long
        /// and long?, UpdateProjectOrder(7, 3, 5) means parent 3 and order 5, whereas
        /// UpdateOrder(7, 3, 5) means order 3 and parent 5.
        /// </summary>
        void UpdateProjectOrder(long id, long? newParentId, long newOrder, User user);
        void UpdateOrder(long id, long newOrder, long? newParentId, User user);

        /// <summary>
        /// Hands back the Stream and its FileEntity together as Item1 and Item2 of a Tuple; preview
        /// is false when omitted.
        /// </summary>
        Tuple<System.IO.Stream, FileEntity> GetAttachmentStream(long id, User user, bool preview = false);
        List<ProjectAttachment> GetAttachments(long id, EntityTypes entityTypes, User user);
        ProjectAttachment GetAttachment(long id, User user);
        void DeleteAttachment(long id, User user);
        
        /// <summary>
        /// GetTask looks a task up either by string key or by numeric id; a call giving only the
        /// key or id and the user gets states null and includeClosed true.
        /// </summary>
        ProjectTaskModel GetTask(string key, User user, ICollection<ProjectState> states = null, bool includeClosed = true);
        ProjectTaskModel GetTask(long id, User user, ICollection<ProjectState> states = null, bool includeClosed = true);
        void DeleteSprint(long id, User user);
        Dictionary<long, DateTime?> DeleteActivity(ICollection<long> ids, User user);
        /// <summary>
        /// The optional task argument defaults to null; DeleteTasks takes a batch of ids instead.
        /// </summary>
        void DeleteTask(long id, User user, ProjectTask task = null);
        void DeleteTasks(ICollection<long> ids, User user);
        void DeleteProject(long id, User user);
        void UpdateTaskStatus(long taskId, long? status, User user);

        List<ProjectTaskActivityModel> Get(ProjectTaskActivityRequest request);

        ProjectModel GetProject(User user, string key);
        ProjectModel GetProject(User user, long id);

        ProjectModel GetProjectShort(long id);
        /// <summary>
        /// The user-only GetProjectsAsync yields a list of ProjectModel, while the overload with a
        /// request yields a ProjectModelResponse.
        /// </summary>
        Task<List<ProjectModel>> GetProjectsAsync(User user);

        Task ClearTrash(User user);
        Task<ProjectModelResponse> GetProjectsAsync(User user, GetProjectTaskRequest request);
        ProjectTaskActivityModel Save(ProjectTaskActivity item, User user);
        ProjectModel Save(ProjectModel item, User user);
        SprintModel Save(SprintModel item, User user);
        SprintModel GetSprint(string name, long projectId);
        ProjectAttachment Save(ProjectAttachment item, User user);

        Task<List<ProjectTaskModel>> GetAsync(GetProjectTaskRequest request, bool includePerformers = false);
        List<ProjectCounters> GetCounters(GetProjectTaskRequest request);
        ProjectTaskModel Save(ProjectTaskModel model, User user);
        List<ProjectTaskType> GetTypes(long projectId, User user);
        List<ProjectTaskType> GetDefaultTypes(User user);
        void DeleteTypes(ICollection<long> ids, User user);
        ProjectTaskType[] Save(ProjectTaskType[] types, User user);

        List<Contracts.Projects.Project> GetProjects(ICollection<long> ids);

        ProjectTaskLink SaveLink(ProjectTaskLink item, User user);
        List<ProjectTaskLink> GetLinks(ICollection<long> taskIds, User user);
        void DeleteLinks(long id, User user);

        void SaveTaskPerformers(long taskId, long projectId, ICollection<long> userIds, User user);

        /// <summary>
        /// accessType is AccessType.None when omitted.
        /// </summary>
        bool HasRightToEntity(long id, EntityTypes entityType, User user, AccessType accessType = AccessType.None);
        bool IsStatusOutOfContext(long projectTaskId, long toSpintId, User user);
    }
}
