namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Перечень возможных типов связи задач проекта
    /// </summary>
    public enum ProjectTaskLinkType
    {
        /// <summary>
        /// Относится
        /// </summary>
        Relates = 0,

        /// <summary>
        /// Блокируется задачей
        /// </summary>
        BlockedBy = 1,

        /// <summary>
        /// Блокирует задачу
        /// </summary>
        Blocks = 2,

        /// <summary>
        /// Дублирует
        /// </summary>
        Duplicates = 3,

        /// <summary>
        /// Начало блокирует начало
        /// </summary>
        StartBlocksStart = 4,

        /// <summary>
        /// Окончание блокирует окончание
        /// </summary>
        FinishBlocksFinish = 5,

        /// <summary>
        /// Начало блокируется началом
        /// </summary>
        StartBlockedStart = 6,

        /// <summary>
        /// Окончание блокируется окончанием
        /// </summary>
        FinishBlockedFinish = 7,

        /// <summary>
        /// Начало блокирует окончание
        /// </summary>
        StartBlocksFinish = 8,

        /// <summary>
        /// Окончание блокируется началом
        /// </summary>
        FinishBlockedStart = 9
    }
}
