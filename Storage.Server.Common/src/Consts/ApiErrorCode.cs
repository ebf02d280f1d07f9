namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of prohibiting policies, mail servers and storage configurations, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public static class ApiErrorCode
    {
        /// <summary>The policy or its parameters are not valid.</summary>
        public const int InvalidProhibitingParams = 51027;

        /// <summary>No mail server is set for the address.</summary>
        public const int NotFoundEmailServer = 54009;

        /// <summary>The mail server integration is not set up.</summary>
        public const int SSHIntegrationNotSetup = 54020;

        /// <summary>
        /// Codes of storage configuration errors.
        /// </summary>
        public enum StorageConfiguration
        {
            /// <summary>No or unknown settings were given.</summary>
            UnknownStorageConfiguration = 56101,

            /// <summary>The settings of the storage are not valid.</summary>
            ValidationError = 56102,

            /// <summary>The storage does not exist.</summary>
            StorageNotFound = 56103,

            /// <summary>The storage holds files.</summary>
            NotEmptyStorage = 56104
        }
    }
}
