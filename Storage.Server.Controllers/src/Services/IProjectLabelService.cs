using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Models.ProjectLabels;
using Storage.Server.Controllers.Models.ProjectLabels.Requests;
using System.Collections.Generic;

namespace Storage.Server.Controllers.Services
{
    /// <summary>
    /// Contract for project task labels. The upsert call both creates labels and updates existing
    /// ones, and the delete call either removes labels or archives them.
    /// </summary>
    public interface IProjectLabelService
    {
        /// <summary>Создает или обновляет лейблы в проекте</summary>
        /// <param name="request">Тело запроса</param>
        /// <param name="user">Пользователь</param>
        List<ProjectLabelModel> UpsertLabels(CreateOrUpdateLabelsRequest request, User user);

        /// <summary>Линкует или отвязывает лейблы к проектной задаче</summary>
        /// <param name="request">Тело запроса</param>
        /// <param name="user">Пользователь</param>
        List<ProjectTaskLabelLinkModel> UpdateLinkLabelsOnProjectTask(UpdateLinkLabelsOnProjectTaskRequest request, User user);

        /// <summary>Удаляет или архивирует лейблы в проекте</summary>
        /// <param name="request">Тело запроса</param>
        /// <param name="user">Пользователь</param>
        void DeleteProjectLabels(DeleteProjectLabelsRequest request, User user);

        /// <summary>Получает лейблы по id проекта</summary>
        /// <param name="request">Тело запроса</param>
        /// <param name="user">Пользователь</param>
        List<ProjectLabelModel> GetLabelsByProjectIds(GetLabelsByProjectIdsRequest request, User user);

        /// <summary>Получает лейблы по id проектных задач</summary>
        /// <param name="request">Тело запроса</param>
        /// <param name="user">Пользователь</param>
        List<TaskLinkedLabelsModel> GetLabelsByTaskIds(GetLabelsByTaskIdsRequest request, User user);
    }
}
