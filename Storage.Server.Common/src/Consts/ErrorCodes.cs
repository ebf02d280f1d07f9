namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of access, files and LDAP, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public static class ErrorCodes
    {
        /// <summary>The file can not be opened through the link.</summary>
        public const int FileIsNotAvailable = 53011;

        /// <summary>The folder does not exist.</summary>
        public const int NotFoundFolder = 57007;

        /// <summary>A prohibiting policy forbids the action.</summary>
        public const int PolicyRestricted = 55036;

        /// <summary>The action is not known for the module.</summary>
        public const int UnknownAction = 51027;

        /// <summary>The LDAP server refused the bind.</summary>
        public const int LDAP_NOT_AUTHENTICATED = 55010;

        /// <summary>The LDAP entry lacks the mapped fields.</summary>
        public const int LDAP_FIELDS_NOT_FOUND = 55034;

        /// <summary>The code or token has expired.</summary>
        public const int TimeIsUp = 52008;

        /// <summary>Login or password is wrong.</summary>
        public const int UserNotFoundOrWrongPassword = 52001;

        /// <summary>Status of the error raised when a user with the same data exists.</summary>
        public const ApiStatusCode UserWithThisDataAlreadyExists = ApiStatusCode.Conflict;
    }
}
