namespace Storage.Server.Dal.Auth.Entites
{
    /// <summary>
    /// Тип сортировки ролей
    /// </summary>
    public enum RoleSortField
    {
        /// <summary>
        /// По Id
        /// </summary>
        Id = 0,

        /// <summary>
        /// По имени
        /// </summary>
        Name = 1,

        /// <summary>
        /// По дате создания
        /// </summary>
        DateOfCreate = 2,

        /// <summary>
        /// По дате последнего изменения
        /// </summary>
        ChangeDate = 3,

        /// <summary>
        /// По количеству пользователей в роли
        /// </summary>
        UserCount = 4
    }
}
