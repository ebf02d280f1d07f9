namespace Storage.Server.Dal.Auth.Entites
{
    /// <summary>
    /// Информация о роли 
    /// </summary>
    public sealed class RoleInfo
    {
        /// <summary>
        /// Идентификатор Роли
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Имя роли
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// Дата создания 
        /// </summary>
        public DateTime DateOfCreate { get; set; }

        /// <summary>
        /// Дата последнего изменения
        /// </summary>
        public DateTime? ChangeDate { get; set; }

        /// <summary>
        /// Количество пользователей
        /// </summary>
        public int UserCount { get; set; }
    }
}
