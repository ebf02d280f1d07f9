namespace Storage.Server.Dal.FlexibleTables.Entites
{
    /// <summary>
    /// Статус гибкой таблицы
    /// </summary>
    public enum FlexibleTableStatus
    {
        /// <summary>
        /// Не активная
        /// </summary>
        Inactive = -1,

        /// <summary>
        /// Неопределенный
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Активная
        /// </summary>
        Active = 1,

        /// <summary>
        /// Удаленная
        /// </summary>
        Deleted = 2
    }
}
