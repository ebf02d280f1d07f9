namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of storage configurations, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public enum StorageApiStatusCode
    {
        /// <summary>No or unknown settings were given.</summary>
        NewStorageConfigurationSettingsNull = 56101,

        /// <summary>The settings of the storage are not valid.</summary>
        ValidateError = 56102,

        /// <summary>The storage does not exist.</summary>
        StorageNotFound = 56103,

        /// <summary>The storage holds files.</summary>
        StorageContainsFiles = 56104
    }
}
