namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Backlog is 0, so an unset sprint type reads as Backlog.
    /// </summary>
    public enum ProjectSprintType
    {
        /// <summary>
        /// Бэклог
        /// </summary>
        Backlog = 0,

        /// <summary>
        /// Спринт
        /// </summary>
        Default = 1,

        /// <summary>
        /// Индивидуальный спринт
        /// </summary>
        Private = 2
    }
}
