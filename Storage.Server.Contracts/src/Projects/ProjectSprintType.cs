namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Тип спринта, который определяет его общие параметры и способы обработки.
    /// </summary>
    public enum ProjectSprintType
    {
        /// <summary>
        /// Бэклог - специальный спринт
        /// </summary>
        Backlog = 0,

        /// <summary>
        /// Реальный спринт
        /// </summary>
        Default = 1,

        /// <summary>
        /// Приватный архивный спринт для задач, у которых обработан флаг ClearRemotes
        /// </summary>
        Private = 2
    }
}
