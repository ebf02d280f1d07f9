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
        Unconfirmed = 3,

        // Names of the same statuses used by files of another version.

        /// <summary> Active user (the opposite of Disabled) </summary>
        Normal = Active,

        /// <summary> Active user (set on a newly created user) </summary>
        Enabled = Active,

        /// <summary> Banned user (counted as "StatusBan") </summary>
        Banned = Ban,

        /// <summary> Active user (UserService of another version): the same as Active </summary>
        Ok = Active,

        /// <summary> Sign-in blocked; tokens expire as for Blocked (UserService of another version); a new value </summary>
        BlockedLogin = 4,

        /// <summary> Deleted user (UserInfoController of another version): the same as Deleted </summary>
        Delete = Deleted,

        /// <summary> Not blocked: the same as Active (UserImportApiService of another version) </summary>
        Unlocked = Active
    }
}
