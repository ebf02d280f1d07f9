namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of roles, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public enum ApiPermissionErrorCode
    {
        /// <summary>The current user has no right to the operation.</summary>
        NoRights = 51006
    }
}
