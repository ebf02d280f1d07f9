namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of user profile operations, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public static class ApiStatusCodeSpecials
    {
        /// <summary>A required value is empty.</summary>
        public const int EmptyValue = 51012;

        /// <summary>The current user has no right to the operation.</summary>
        public const int RightAccessDenied = 51006;

        /// <summary>The customer does not exist.</summary>
        public const int CustomerIsANotExists = 51015;

        /// <summary>The user does not exist.</summary>
        public const int UserIsANotExists = 51017;

        /// <summary>The login is empty.</summary>
        public const int EmptyOrWhiteSpaceLogin = 51020;

        /// <summary>No customer was chosen.</summary>
        public const int NotSelectCustomer = 51021;

        /// <summary>The password breaks the password rules.</summary>
        public const int PasswordValidationFailed = 52006;

        /// <summary>The e-mail address is not valid.</summary>
        public const int InvalidEmail = 54016;

        /// <summary>No e-mail address was given.</summary>
        public const int InputEmptyEmail = 54003;

        /// <summary>E-mail is not set up for the customer.</summary>
        public const int NotConfiguredCustomersEmail = 54001;

        /// <summary>No mail server is set for the address.</summary>
        public const int NotFoundEmailServer = 54009;

        /// <summary>The e-mail address exists.</summary>
        public const int EmailExists = 54015;

        /// <summary>The e-mail address is used by another user.</summary>
        public const int EmailAlreadyUsed = 54015;

        /// <summary>The mail server could not create the address.</summary>
        public const int UnableCreateEmail = 54017;

        /// <summary>The mail server integration is not set up.</summary>
        public const int SetupEmailSshIntegration = 54020;

        /// <summary>The user may not have an address on the mail server.</summary>
        public const int EmailNoPermission = 54025;

        /// <summary>The login is used by another user.</summary>
        public const int LoginAlreadyUsed = 51004;

        /// <summary>The phone number is used by another user.</summary>
        public const int PhoneAlreadyUsed = 51004;

        /// <summary>The method is only available in an on-premises installation.</summary>
        public const int IsNotPackInstanceMethod = 55005;

        /// <summary>The quota does not exist.</summary>
        public const int NotFoundQuota = 57004;

        /// <summary>The objects belong to different customers.</summary>
        public const int NoEqualsCustomers = 57011;
    }
}
