namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Sign-in failures; the name is sent as the message of the error.
    /// </summary>
    public enum ErrorTypes
    {
        /// <summary>The user does not exist.</summary>
        Auth_UserNotExist = 1,

        /// <summary>The password is wrong.</summary>
        Auth_PasswordIncorrect = 2,

        /// <summary>The user is blocked.</summary>
        Auth_UserIsBlocked = 3,

        /// <summary>The user belongs to another customer.</summary>
        Auth_WrongCustomerId = 4,

        /// <summary>Signing in as the super administrator is not allowed here.</summary>
        Auth_AsSuperAdmin = 5
    }
}
