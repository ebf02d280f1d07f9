namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Stored numerically. Custom is 0, so an unset type reads as Custom.
    /// </summary>
    public enum EProjectTaskType
    {
        /// <summary>
        /// Кастомный тип задачи
        /// </summary>
        Custom = 0,

        /// <summary>
        /// Эпик
        /// </summary>
        Epic = 1,

        /// <summary>
        /// Задача спринта
        /// </summary>
        LeadTask = 2,

        /// <summary>
        /// Задача
        /// </summary>
        Task = 3,

        /// <summary>
        /// Ошибка
        /// </summary>
        Bug = 4,

        /// <summary>
        /// Подзадача
        /// </summary>
        SubTask = 5,

        /// <summary>
        /// Вешка
        /// </summary>
        Milestone = 6,

        /// <summary>
        /// No description, like Innovation. Both were appended after Milestone, and new types
        /// should also go at the end.
        /// </summary>
        Improvement = 7,

        Innovation = 8,
    }
}
