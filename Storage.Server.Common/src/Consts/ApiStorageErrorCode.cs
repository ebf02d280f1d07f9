namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of storage configurations, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public enum ApiStorageErrorCode
    {
        /// <summary>The storage type is not known.</summary>
        StorageServer_UnknownConfigType = 56101,

        /// <summary>The settings of the storage are not valid.</summary>
        StorageServer_ConfigValidationFailed = 56102,

        /// <summary>The storage does not exist.</summary>
        StorageServer_StorageNotFound = 56103,

        /// <summary>The storage holds files and can not be changed or deleted.</summary>
        StorageServer_ChangeConfigWithFiles = 56104,

        /// <summary>No settings were given.</summary>
        StorageServer_EmptyConfigCallback = 56105
    }
}
