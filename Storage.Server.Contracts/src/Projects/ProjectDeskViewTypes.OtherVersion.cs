namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Перечень возможных типов отображения задач
    /// </summary>
    public enum ProjectDeskViewTypes
    {
        /// <summary>
        /// Канбан
        /// </summary>
        Kanban = 1,

        /// <summary>
        /// Список
        /// </summary>
        List = 2,

        /// <summary>
        /// Appended after List; do not reuse 0, which is not a view.
        /// </summary>
        Timeline = 3
    }
}
