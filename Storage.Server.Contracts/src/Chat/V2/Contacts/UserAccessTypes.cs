namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    /// <summary>Основные настройки доступа к данным со стороны других подсистем</summary>
    /// <remarks>Актуально для профиля Star</remarks>
    public enum UserAccessTypes: uint
    {
        /// <summary>
        /// Public is the absence of all bits. Bits 2 to 8 are unassigned. The enum has no [Flags]
        /// attribute, so ToString prints combined values as numbers.
        /// </summary>
        Public = 0,
        /// <summary>
        /// Private and Hidden are independent bits, so both can be set together.
        /// </summary>
        Private = 1 << 0,
        Hidden = 1 << 1,

        /// <summary>Отключено приглашение</summary>
        DisableInvite = 1 << 9,

        /// <summary>Отключено push-уведомления</summary>
        DisablePush = 1 << 10,

        /// <summary>Расширенное логирование push-уведомлений</summary>
        ExtendedPushLog = 1 << 11,

        /// <summary>Access not known (UserExtensions of another version): the same as Public, no flag</summary>
        Unknown = Public,

        /// <summary>Available to everyone, as group contacts are (UserExtensions of another version); a new free bit</summary>
        Available = 1 << 12,
    }
}
