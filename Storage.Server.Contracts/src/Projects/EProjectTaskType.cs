namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Custom (0) is the default for an unset type.
    /// </summary>
    public enum EProjectTaskType
    {
        /// <summary>
        /// Неспецифицированный тип
        /// </summary>
        Custom = 0,
        /// <summary>
        /// Эпик
        /// </summary>
        Epic = 1,
        /// <summary>
        /// Задача
        /// </summary>
        LeadTask = 2,
        /// <summary>
        /// Обычная задача
        /// </summary>
        Task = 3,
        /// <summary>
        /// Ошибка.
        /// </summary>
        Bug = 4,
        /// <summary>
        /// Подзадача
        /// </summary>
        SubTask = 5,
        /// <summary>
        /// Веха.
        /// </summary>
        Milestone = 6,
        /// <summary>
        /// Является задачей об улучшении.
        /// </summary>
        Improvement = 7,
        /// <summary>
        /// Является задачей об нововведении.
        /// </summary>
        Innovation = 8,
        /// <summary>
        /// Стори-поинт.
        /// </summary>
        StoryPoint = 9,
        /// <summary>
        /// Base type of a project that tasks of a deleted type fall back to (ProjectService, another version); a new value.
        /// </summary>
        Root = 10
    }
}
