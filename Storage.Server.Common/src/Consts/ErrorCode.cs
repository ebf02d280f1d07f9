namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of users, profiles, quotas, menu tiles and module access, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public static class ErrorCode
    {
        /// <summary>The current user has no right to the operation.</summary>
        public const int NoRights = 51006;

        /// <summary>The current user has no right to the object.</summary>
        public const int AccessDenied = 51006;

        /// <summary>The object does not exist.</summary>
        public const int NotFound = 51001;

        /// <summary>The object does not exist.</summary>
        public const int ObjectNotFound = 51001;

        /// <summary>A required value is empty.</summary>
        public const int EmptyParameter = 51012;

        /// <summary>The tile id is empty.</summary>
        public const int TailIdMustBeFilled = 51012;

        /// <summary>The user does not exist.</summary>
        public const int UserIsNotExists = 51017;

        /// <summary>The login is empty.</summary>
        public const int EmptyOrWhiteSpaceLogin = 51020;

        /// <summary>No customer was chosen.</summary>
        public const int SelectCustomer = 51021;

        /// <summary>A value is not valid.</summary>
        public const int Validation = 51027;

        /// <summary>Users can not delete or block themselves.</summary>
        public const int CurrentUserRemovalOrStatusChange = 51031;

        /// <summary>The super administrator can not be deleted or blocked.</summary>
        public const int SuperAdminRemovalOrStatusChange = 51032;

        /// <summary>The name holds characters that are not allowed.</summary>
        public const int NameContainsInvalidCharacters = 51034;

        /// <summary>The password breaks the password rules.</summary>
        public const int InvalidPassword = 52006;

        /// <summary>E-mail is not set up for the customer.</summary>
        public const int NotConfiguredCustomersEmail = 54001;

        /// <summary>No e-mail address was given.</summary>
        public const int InputEmptyEmail = 54003;

        /// <summary>No mail server is set for the address.</summary>
        public const int NotFoundEmailServer = 54009;

        /// <summary>The e-mail address exists.</summary>
        public const int EmailExist = 54015;

        /// <summary>The e-mail address is not valid.</summary>
        public const int InvalidEmail = 54016;

        /// <summary>The mail server integration is not set up.</summary>
        public const int SetupEmailSshIntegration = 54020;

        /// <summary>The mail server could not create the address.</summary>
        public const int CantCreateEmail = 54030;

        /// <summary>The domain of the address is not served.</summary>
        public const int EmailDomainNotExist = 54031;

        /// <summary>The method is only available in an on-premises installation.</summary>
        public const int NoPackInstance = 55005;

        /// <summary>The role does not exist.</summary>
        public const int RoleNotFound = 56001;

        /// <summary>The quota size is zero.</summary>
        public const int ZeroQuotaSize = 57001;

        /// <summary>The quota does not exist.</summary>
        public const int NotFoundQuota = 57004;

        /// <summary>The objects belong to different customers.</summary>
        public const int NoEqualsCustomers = 57011;

        /// <summary>The quota name is empty.</summary>
        public const int EmptyQuotaName = 57013;

        /// <summary>The quota name is too long.</summary>
        public const int LongQuotaName = 57014;
    }
}
