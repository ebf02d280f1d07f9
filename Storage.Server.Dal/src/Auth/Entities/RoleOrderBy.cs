namespace Storage.Server.Dal.Auth.Entities
{
    /// <summary>
    /// Тип сортировки ролей
    /// </summary>
    public enum RoleOrderBy
    {
        /// <summary>
        /// Сортировка по имени
        /// </summary>
        Name,

        /// <summary>
        /// Сортировка по типу
        /// </summary>
        Type,
    }
}
