namespace Storage.Server.Contracts.Chat.V2.Users
{
    /// <summary>
    /// Тип аватара 
    /// </summary>
    public enum AvatarType
    {
        /// <summary>Иконка контакта</summary>
        Contact = 0,

        /// <summary>Иконка пользователя</summary>
        User = 1,

        /// <summary>Иконка комнаты/отдела</summary>
        Room = 2,

        /// <summary>Иконка пользователя-администратора, сохраняемая вместе с иконкой контакта (UserProfileService другой версии); новое значение</summary>
        AdminUser = 3
    }
}
