namespace Storage.Server.Dal.Auth
{
    /// <summary>
    /// Варианты типов дополнительных действий авторизации
    /// </summary>
    public enum AuthActionType
    {
        /// <summary>
        /// None is 0, the default, and carries no summary unlike the other values.
        /// </summary>
        None = 0,
        /// <summary>
        /// Вход в систему
        /// </summary>
        Auth = 1,
        /// <summary>
        /// Запрос на вход в систему с неверными логином/паролем/TOTP
        /// </summary>
        NotAuth = 2,
        /// <summary>
        /// Выход из системы
        /// </summary>
        Logout = 3,
        /// <summary>
        /// Вход через внешнего поставщика удостоверений (OAuth 2.0; OAuth20Controller другой версии); новое значение.
        /// </summary>
        ExternalIdp = 4,
    }
}
