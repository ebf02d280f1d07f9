namespace Storage.Server.Contracts.Chat.V2.Users
{
    /// <summary> Типы пользователя </summary>
    public enum UserType
    {
        /// <summary> Контакт </summary>
        Contact = 0,

        /// <summary> Пользователь </summary>
        User = 1,

        /// <summary> Частный пользователь </summary>
        PrivateUser = 2,

        /// <summary> Защищенный пользователь </summary>
        Protected = 4,

        /// <summary>Импорт из пользователя</summary>
        ImportFromUser = 10,

        /// <summary> Тестовый </summary>
        TestUser = 11,

        /// <summary>LDAP Пользователь</summary>
        LDAP = 20,
        /// <summary>
        /// The numbers are explicit and not contiguous, for example 2, 4, 10, 11, 20. Keep them
        /// fixed when adding members.
        /// </summary>
        SSO = 21,
        MPP = 22
    }
}
