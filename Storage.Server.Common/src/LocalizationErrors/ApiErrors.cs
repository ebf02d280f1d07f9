namespace Storage.Server.Common.LocalizationErrors
{
    /// <summary>
    /// Application error codes sent with an error response (the ErrorCodes of an ApiException);
    /// the client shows its own localized text for each.
    /// </summary>
    public static class ApiErrors
    {
        /// <summary>The current user has no right to the e-mail account.</summary>
        public const int EmailAccessDenied = 51006;

        /// <summary>The user does not exist.</summary>
        public const int UserIsNotExists = 51017;

        /// <summary>Login or password is wrong or empty.</summary>
        public const int InvalidLoginOrPassword = 52001;

        /// <summary>No mail server is set for the address.</summary>
        public const int NotFoundEmailServer = 54009;

        /// <summary>The address does not exist.</summary>
        public const int EmailNotExists = 54011;

        /// <summary>The mail server failed or refused the request.</summary>
        public const int CustomApiError = 54017;

        /// <summary>The mail server integration (SSH) is not set up.</summary>
        public const int NotSetSshIntegration = 54020;

        /// <summary>The address already exists.</summary>
        public const int EmailAlreadyExists = 54021;

        /// <summary>The address is already linked to another user.</summary>
        public const int EmailAlreadyLinked = 54028;

        /// <summary>The password of the address can not be changed.</summary>
        public const int CanNotChangePassword = 54029;
    }
}
