namespace Storage.Server.Controllers.Controllers.Entities
{
    /// <summary>
    /// Представляет поле, по которому выполняется проверка уникальности пользователя.
    /// </summary>
    public enum ExistField
    {
        /// <summary>
        /// Логин пользователя.
        /// </summary>
        Login,
        /// <summary>
        /// Email пользователя.
        /// </summary>
        Email,
        /// <summary>
        /// Номер телефона пользователя.
        /// </summary>
        Phone,
        /// <summary>
        /// Одновременно логин и email пользователя.
        /// </summary>
        LoginAndEmail,
    }
}
