namespace Storage.Server.Dal.Auth.Entites
{
    /// <summary>
    /// Связь роли и пользователя
    /// </summary>
    public sealed class RoleUserRelation
    {
        /// <summary>
        /// Идентификатор пользователя
        /// </summary>
        public long UserId { get; set; }

        /// <summary>
        /// Идентификатор Роли
        /// </summary>
        public long RoleId { get; set; }
    }
}
