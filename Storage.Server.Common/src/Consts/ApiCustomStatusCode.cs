namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of saved project filters, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public enum ApiCustomStatusCode
    {
        /// <summary>The saved filter does not exist.</summary>
        SavedFilterNotFound = 51001,

        /// <summary>A saved filter with the name exists.</summary>
        SavedFilterAlreadyExists = 51004,

        /// <summary>The saved filter belongs to another user.</summary>
        SavedFilterForbidden = 51006,

        /// <summary>The filter is not valid.</summary>
        SavedFilterValidationError = 51027
    }
}
