namespace Storage.Server.Controllers.Models.Customer
{
    /// <summary>
    /// Kinds of customer settings. Values are explicit numbers, so existing members must keep their
    /// numbers; the client/admin notes list who each restriction applies to.
    /// </summary>
    public enum CustomerSettingType
    {
        None = 0,

        /// <summary>
        /// Restrict ip addresses for user
        /// client 
        /// </summary> 
        UserIpType = 1,

        /// <summary>
        /// Restrict ip addresses for admin
        /// client, admin and internal
        /// </summary>
        AdminIpType = 2,

        /// <summary>
        /// Session duration access
        /// client and admin
        /// </summary>
        SessionDurationType = 3,

        /// <summary>
        /// Incorrect attempts count access enter
        /// client
        /// </summary>
        PassEnterCountType = 4,

        /// <summary>
        /// LdapType server settings
        /// </summary>
        LdapType = 5,

        /// <summary>
        /// Smtp settings
        /// </summary>
        Smtp = 6,

        /// <summary>
        /// password security - use complex password, time of symbols
        /// </summary>
        PasswordSecurity = 7,

        /// <summary>
        /// Number 8 has no description; its meaning has to come from the code that uses it.
        /// </summary>
        QuotaRules = 8,

        /// <summary>
        /// Часовой пояс и регион
        /// </summary>
        TimeZoneAndCulture = 9,

        /// <summary>
        /// Внешние ссылки для расшаривания
        /// </summary>
        ExternalLinkRules = 10,

        /// <summary>
        /// можно или нет пользователю заходить в аудиоконференцию
        /// </summary>
        RoomsAccess = 11,

        /// <summary>
        /// Настройки экспорта действий пользователей
        /// </summary>
        ExportUserActionsSettings = 12,

        /// <summary>
        /// Настройки хранилища конфигурации
        /// </summary>
        StorageConfigurationSettings = 13,
        
        /// <summary>
        /// Настройки хранения старых версий файлов
        /// </summary>
        DocVersionsLimit = 14,

        /// <summary>
        /// Структура папок
        /// </summary>
        FolderStructure = 15,

        /// <summary>
        /// Настройка отключения удаления личных, групповых папок, корзины
        /// </summary>
        ClearDirectoriesSettings = 16
    }
}
