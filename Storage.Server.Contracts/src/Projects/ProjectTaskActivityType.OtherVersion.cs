namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Перечень возможных типов событий активности задач проекта
    /// </summary>
    public enum ProjectTaskActivityType
    {
        /// <summary>
        /// Комментарий
        /// </summary>
        Comment = 1,

        /// <summary>
        /// Хронология
        /// </summary>
        History = 2,

        /// <summary>
        /// Изменение статуса задачи
        /// </summary>
        ChangeStatus = 3,

        /// <summary>
        /// Изменение задачи
        /// </summary>
        ChangeTask = 4,

        /// <summary>
        /// Добавление файлов
        /// </summary>
        UploadAttachments = 5,

        /// <summary>
        /// Удаление файлов
        /// </summary>
        DeleteAttachments = 6,

        /// <summary>
        /// Добавление задачи
        /// </summary>
        AddTask = 7,

        /// <summary>
        /// Назначение задачи
        /// </summary>
        AssignTask = 8,

        /// <summary>
        /// Добавление связи
        /// </summary>
        AddLink = 9,

        /// <summary>
        /// Удаление связи
        /// </summary>
        RemoveLink = 10,

        /// <summary>
        /// Комментирование комментариев
        /// </summary>
        CommentChanged = 11,

        /// <summary>
        /// Клонирование задачи
        /// </summary>
        TaskCloned = 12,

        /// <summary>
        /// Создание подзадачи
        /// </summary>
        SubtaskAdd = 13,

        /// <summary>
        /// Удаление подзадачи
        /// </summary>
        SubtaskDeleted = 14,

        /// <summary>
        /// Добавление тега
        /// </summary>
        TagAdded = 15,

        /// <summary>
        /// Удаление тега
        /// </summary>
        TagDeleted = 16,

        /// <summary>
        /// Запись срабатывания вебхука
        /// </summary>
        Webhook = 17
    }
}
