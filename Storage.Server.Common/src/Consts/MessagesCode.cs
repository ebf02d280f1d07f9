namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of folders, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public enum MessagesCode
    {
        /// <summary>The current user has no right to the operation.</summary>
        NoRights = 51006,

        /// <summary>None of the objects was found.</summary>
        NotFoundAll = 51019
    }
}
