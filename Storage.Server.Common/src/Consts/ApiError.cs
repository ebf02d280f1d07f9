namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of profiles and mail servers, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public static class ApiError
    {
        /// <summary>The current user has no right to the operation.</summary>
        public const int NoRights = 51006;

        /// <summary>A required value is empty.</summary>
        public const int EmptyParameter = 51012;

        /// <summary>A required field is empty.</summary>
        public const int FieldNull = 51012;

        /// <summary>A field is not valid.</summary>
        public const int FieldError = 51027;

        /// <summary>A user with the login exists.</summary>
        public const int UserAlreadyExistsLogin = 51004;

        /// <summary>A user with the phone number exists.</summary>
        public const int UserAlreadyExistsPhone = 51004;

        /// <summary>The customer does not exist.</summary>
        public const int CustomerIsNotExists = 51015;

        /// <summary>The user does not exist.</summary>
        public const int UserIsNotExists = 51017;

        /// <summary>E-mail is not set up for the users of the customer.</summary>
        public const int NoRelatedUsers = 54001;

        /// <summary>The message could not be sent.</summary>
        public const int NotSendEmail = 54002;

        /// <summary>The user has no e-mail address.</summary>
        public const int NoUserEmail = 54003;

        /// <summary>No mail server is set for the address.</summary>
        public const int NotFoundEmailServer = 54009;

        /// <summary>A user with the e-mail address exists.</summary>
        public const int UserAlreadyExistsEmail = 54015;

        /// <summary>An external mail server serves the same domains.</summary>
        public const int ExternalEmailServerWithSameDomainsAlreadyExists = 54032;

        /// <summary>Only one mail server integration may be set up.</summary>
        public const int SetupOnlySingleEmailIntegration = 55022;
    }
}
