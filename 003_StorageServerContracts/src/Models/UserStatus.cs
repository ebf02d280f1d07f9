namespace Storage.Server.Contracts.Models
{
    /// <summary>
    /// Negative values are banned or deleted users, and Disabled is the default 0.
    /// </summary>
    public enum UserStatus
    {
        /// <summary> Пользоаветль заблокирован </summary>
        Ban = -2,

        /// <summary> Пользователь удален </summary>
        Deleted = -1,

        /// <summary> Неактивный пользователь </summary>
        Disabled = 0,

        /// <summary> Активный пользователь </summary>
        Active = 1,

        /// <summary>Пользователь приглашен</summary>
        Invited = 2,

        /// <summary> Пользователь заблокирован (то же, что <see cref="Ban"/>) </summary>
        Blocked = Ban,

        /// <summary> Пользователь не подтвердил учётную запись </summary>
        Unconfirmed = 3
    }
}
