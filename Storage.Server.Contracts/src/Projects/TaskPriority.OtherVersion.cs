namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Перечень возможных приоритетов задач проекта
    /// </summary>
    public enum TaskPriority
    {
        /// <summary>
        /// Наивысший приоритет
        /// </summary>
        Highest = 1,

        /// <summary>
        /// Высокий приоритет
        /// </summary>
        High = 2,

        /// <summary>
        /// Обычный приоритет
        /// </summary>
        Medium = 3,

        /// <summary>
        /// Низкий приоритет
        /// </summary>
        Low = 4,

        /// <summary>
        /// Самый низкий приоритет
        /// </summary>
        Lowest = 5
    }
}
