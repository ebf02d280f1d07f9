namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Перечень возможных статусов проектов
    /// </summary>
    public enum ProjectStatus
    {
        /// <summary>
        /// Проект удален
        /// </summary>
        Deleted = -1,

        /// <summary>
        /// В архиве
        /// </summary>
        InActive = 0,

        /// <summary>
        /// Активен
        /// </summary>
        Active = 1,

        /// <summary>
        /// Ожидает выполнения
        /// </summary>
        BeExecuted = 2,

        /// <summary>
        /// В работе
        /// </summary>
        InProcess = 3,

        /// <summary>
        /// Выполнен
        /// </summary>
        Done = 4,

        /// <summary>
        /// Закрыт
        /// </summary>
        Closed = 5,

        /// <summary>
        /// Кастомный
        /// </summary>
        Custom = 6,

        /// <summary>
        /// Статус "Не начат". Статус подзадач Backlog.
        /// </summary>
        NotStarted = 7
    }
}
