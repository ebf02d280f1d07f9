namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of registration, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public enum ApiKnowErrorCode
    {
        /// <summary>An unexpected state.</summary>
        UnknownError = 51013,

        /// <summary>A required value is empty.</summary>
        EmptyParameter = 51012,

        /// <summary>No customer was given.</summary>
        EmptyCustomer = 51014,

        /// <summary>The customer name is empty.</summary>
        EmptyCustomerName = 51018,

        /// <summary>The customer does not exist.</summary>
        CustomerIsNotExists = 51015,

        /// <summary>A user with this login exists.</summary>
        UserIsExists = 51004,

        /// <summary>The login is empty.</summary>
        EmptyOrWhiteSpaceLogin = 51020,

        /// <summary>The object is disabled.</summary>
        ObjectIsNotActive = 51033,

        /// <summary>Registration of customers is switched off.</summary>
        NotConfiguredCanRegisterCustomer = 51026,

        /// <summary>The password breaks the password rules.</summary>
        InvalidPassword = 52006,

        /// <summary>The password of the customer owner breaks the password rules.</summary>
        InvalidCustomerPassword = 52010,

        /// <summary>No e-mail address was given.</summary>
        InputEmptyEmail = 54003,

        /// <summary>The e-mail address is not valid.</summary>
        InvalidEmail = 54016,

        /// <summary>No mail server is set for the address.</summary>
        NotFoundEmailServer = 54009,

        /// <summary>The mail server integration is not set up.</summary>
        EmailPasswordEmpty = 54020,

        /// <summary>The quota does not exist.</summary>
        NotFoundQuota = 57004,

        /// <summary>The objects belong to different customers.</summary>
        NoEqualsCustomers = 57011
    }
}
