namespace Storage.Server.Services.UserActions.Entities
{
    /// <summary>
    /// Ключи для использования в дополнительной информации об действии пользователя
    /// </summary>
    public enum UserActionJsonValueKeys
    {
        /// <summary>
        /// Values are implicit from None at 0 to Version at 36, so inserting a member in the middle
        /// shifts every later key. The session keys are fixed at 39 to 41, which leaves 37 and 38
        /// unused; put new members after 41 or give them explicit values.
        /// </summary>
        None,
        /// <summary>
        /// Активен ли аккаунт (Boolean)
        /// </summary>
        IsEnabled,
        /// <summary>
        /// Кол-во неудачных попыток
        /// </summary>
        PasswordEnterCount,
        /// <summary>
        /// Время действия токена авторизации (мс)
        /// </summary>
        TokenDuration,
        /// <summary>
        /// Список IP адресов
        /// </summary>
        IpList,
        /// <summary>
        /// Логин учетной записи
        /// </summary>
        Login,
        /// <summary>
        /// Хеш пароля
        /// </summary>
        Password,
        /// <summary>
        /// адрес сервера
        /// </summary>
        Server,
        /// <summary>
        /// Порт сервера
        /// </summary>
        Port,
        /// <summary>
        /// Distinguished name (DN) используется для входа или получения доступа
        /// </summary>
        DN,
        /// <summary>
        /// По какому протоколу установлено соединение
        /// </summary>
        UseSsl,
        /// <summary>
        /// Фильтр пользователя
        /// </summary>
        UserFilter,
        /// <summary>
        /// Фильтр аккаунта
        /// </summary>
        AccountFilter,
        /// <summary>
        /// Набор атрибутов каждой группы, по которым происходит синхронизация
        /// </summary>
        GroupDn,
        /// <summary>
        /// Признак синхронизации на лету
        /// </summary>
        GroupEnabled,
        /// <summary>
        /// Фильтр групп
        /// </summary>
        GroupFilter,
        /// <summary>
        /// Следовать рекомендациям (Referral - ссылка в Active Directory) 
        /// </summary>
        ReferralFollowing,
        /// <summary>
        /// LDAP Mapping BirthDate
        /// </summary>
        LdapMappingBirthDate,
        /// <summary>
        /// LDAP Mapping Email
        /// </summary>
        LdapMappingEmail,
        /// <summary>
        /// LDAP Mapping FirstName
        /// </summary>
        LdapMappingFirstName,
        /// <summary>
        /// LDAP Mapping Login
        /// </summary>
        LdapMappingLogin,
        /// <summary>
        /// LDAP Mapping Phone
        /// </summary>
        LdapMappingPhone,
        /// <summary>
        /// LDAP Mapping PrincipalName
        /// </summary>
        LdapMappingPrincipalName,
        /// <summary>
        /// LDAP Mapping SecondName
        /// </summary>
        LdapMappingSecondName,
        /// <summary>
        /// LDAP Mapping City
        /// </summary>
        LdapMappingCity,
        /// <summary>
        /// LDAP Mapping Organization
        /// </summary>
        LdapMappingOrganization,
        /// <summary>
        /// LDAP Mapping Position
        /// </summary>
        LdapMappingPosition,
        /// <summary>
        /// LDAP Mapping IsDeleted
        /// </summary>
        LdapMappingIsDeleted,
        /// <summary>
        /// LDAP Mapping MiddleName
        /// </summary>
        LdapMappingMiddleName,
        /// <summary>
        /// LDAP Mapping TeamNumber
        /// </summary>
        LdapMappingTeamNumber,
        /// <summary>
        /// LDAP Mapping LinkEmail
        /// </summary>
        LdapMappingLinkEmail,
        /// <summary>
        /// LDAP Mapping Uid
        /// </summary>
        LdapGroupMappingUid,
        /// <summary>
        /// LDAP Mapping Name
        /// </summary>
        LdapGroupMappingName,
        /// <summary>
        /// LDAP Mapping Description
        /// </summary>
        LdapGroupMappingDescription,
        /// <summary>
        /// LDAP Mapping Member
        /// </summary>
        LdapGroupMappingMember,
        /// <summary>
        /// Уровень доступа (admin – администратор, user - обычный пользователь)
        /// </summary>
        AccessType,
        /// <summary>
        /// Версия продукта
        /// </summary>
        Version,

        /// <summary>
        /// включена ли ограниченная сессия
        /// </summary>
        UserSessionEnabled = 39,

        /// <summary>
        /// абсолютное время (в секундах) до истечения сессии
        /// </summary>
        UserSessionAbsoluteTimeout = 40,

        /// <summary>
        /// максимально количество одновременных сессии
        /// </summary>
        UserSessionMaxConcurrent = 41,
        /// <summary>
        /// Access given to a document when it is shared (UserActionService of 004); a new value.
        /// </summary>
        DocumentAccess = 42,
        /// <summary>
        /// Recipients of a share (UserActionService of 004); a new value.
        /// </summary>
        Recipients = 43,
        /// <summary>File id (004 DocumentService/DirectoryService of another version); a new value.</summary>
        FileId = 44,
        /// <summary>File version id (004 DocumentService/DirectoryService of another version); a new value.</summary>
        FileVersionId = 45,
        /// <summary>Whether LDAP is switched on for the customer (006 LocalCustomerService, LDAP settings); a new value.</summary>
        IsLdapEnabled = 46,
        /// <summary>Session (token) duration in minutes (006 LocalCustomerService; TokenDuration is in ms); a new value.</summary>
        SessionDuration = 47,
        /// <summary>Whether the limit on wrong password attempts is on (006 LocalCustomerService); a new value.</summary>
        PassEnterIsEnabled = 48,
        /// <summary>Whether the IP address restriction is on (006 LocalCustomerService, user/admin IP lists); a new value.</summary>
        IpIsAllowed = 49
    }
}
