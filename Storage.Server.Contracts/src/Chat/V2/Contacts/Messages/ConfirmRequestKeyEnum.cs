namespace Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    /// <summary>
    /// Типы подтверждений, ключ от ссылки о сбросе пароля
    /// </summary>
    public enum ConfirmRequestKeyEnum
    {
        /// <summary>
        /// Инвайт-ссылка или ссылка на подтверждение,
        /// при смене пользователем емейла в профиле
        /// </summary>
        Email = 0,

        /// <summary>
        /// Ключ от ссылки о сбросе пароля
        /// </summary>
        ResetPasword = 1,

        /// <summary>
        /// Ключ от ссылки о сбросе пароля
        /// </summary>
        ResetPassword = 1,

        /// <summary>
        /// Ключ от ссылки об отмене изменения ящика
        /// </summary>
        UndoChangeEmail = 2,

        /// <summary>
        /// Ключ от ссылки которую получил пользователь для Потдверждения изменения данных в
        /// профиле, SMS код. При использовании этого ключа происходит отправка SMS проверочного кода
        /// в профиле пользователя, во избежании массовой рассылки SMS
        /// </summary>
        UserData = 3,

        /// <summary>
        /// Ключ от ссылки о сбросе пароля
        /// </summary>
        ResetPaswordByUser = 4,

        /// <summary>
        /// Invite has no summary. It is the next free value after ResetPaswordByUser.
        /// </summary>
        Invite = 5
    }
}
